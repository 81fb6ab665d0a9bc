namespace TowBill.Models;

public sealed class ActivityEntry
{
    public long Id { get; set; }
    public long CaseId { get; set; }
    public DateTime AtUtc { get; set; }
    public string Message { get; set; } = "";
}
