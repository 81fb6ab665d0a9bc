namespace TowBill;

public static class SupportConfig
{
    // Bug reports (Formspree).
    public const string BugReportEndpoint = "https://formspree.io/f/YOUR_FORM_ID";
}
