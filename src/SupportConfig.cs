/*
 * The bug-report endpoint is read from TOWBILL_BUG_REPORT_URL, with a built-in fallback when it is
 * unset.
 */
namespace TowBill;

public static class SupportConfig
{
    // Bug reports (Formspree).
    public static string BugReportEndpoint => Environment.GetEnvironmentVariable("TOWBILL_BUG_REPORT_URL") ?? "https://formspree.io/f/YOUR_FORM_ID";
}
