/*
 * Models one named fee amount and a breakdown that groups those lines with a subtotal, discount,
 * total, and total and billable storage days.
 */
namespace TowBill.Models;

public sealed class FeeLine
{
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
}

public sealed class FeeBreakdown
{
    public List<FeeLine> Lines { get; set; } = new();
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public int StorageDays { get; set; }
    public int BillableStorageDays { get; set; }
}
