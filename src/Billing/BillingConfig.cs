/*
 * Holds billing settings: the service address (environment override), trial and offline-grace
 * lengths, owner emails and monthly prices.
 */
namespace TowBill.Billing;

public static class BillingConfig
{
    public static string ApiBaseUrl => Environment.GetEnvironmentVariable("TOWBILL_BILLING_URL") ?? "https://billing-api.example";

    public const int TrialDays = 7;
    public const int OfflineGraceHours = 48;

    public static readonly string[] OwnerEmails = { "owner@mail.example" };

    public static readonly decimal BasePriceMonthly = 49m;
    public static readonly decimal ExtraSeatPriceMonthly = 19m;
}
