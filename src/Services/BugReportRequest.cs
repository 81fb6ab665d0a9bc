namespace TowBill.Services;

public sealed class BugReportRequest
{
    public string Summary { get; set; } = "";
    public string Details { get; set; } = "";
    public string ReplyEmail { get; set; } = "";
}
