namespace TowBill.Models;

public sealed class Payment
{
    public long Id { get; set; }
    public long CaseId { get; set; }
    public DateTime PaidAtUtc { get; set; }
    public decimal Amount { get; set; }
    public string Method { get; set; } = "";
    public string Note { get; set; } = "";
}
