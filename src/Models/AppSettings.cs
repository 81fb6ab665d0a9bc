/*
 * Holds the business's contact details, truck and driver rates, flat fees, free storage days,
 * release document requirements, abandonment settings and a folder path, each with a default so a
 * new instance works before any values are loaded.
 */
namespace TowBill.Models;

public sealed class AppSettings
{
    public string BusinessName { get; set; } = "Your Tow Company";
    public string BusinessAddress { get; set; } = "";
    public string BusinessZip { get; set; } = "";
    public string BusinessPhone { get; set; } = "";
    public string LastSeededAgencyZip { get; set; } = "";

    public decimal TruckRate { get; set; } = 150m;
    public decimal DriverRate { get; set; } = 75m;

    public decimal SecondTruckFee { get; set; } = 100m;
    public decimal SecondDriverFee { get; set; } = 75m;
    public decimal StorageRate { get; set; } = 45m;
    public decimal AdminFee { get; set; } = 50m;
    public decimal FuelSurcharge { get; set; } = 25m;
    public decimal GateFee { get; set; } = 35m;
    public decimal AfterHoursFee { get; set; } = 75m;

    public int FreeStorageDaysCustomer { get; set; } = 1;
    /// <summary>
    /// No initializer, so this starts at 0, unlike the customer allowance of 1.
    /// </summary>
    public int FreeStorageDaysInsurance { get; set; }

    public bool RequireTitle { get; set; } = true;
    /// <summary>
    /// Only titles and IDs are required by default. Plates and insurance are not.
    /// </summary>
    public bool RequirePlates { get; set; } = false;
    public bool RequireId { get; set; } = true;
    public bool RequireInsurance { get; set; } = false;

    public int AbandonedDays { get; set; } = 30;
    public bool HighlightAbandonedOnBoard { get; set; } = true;

    public string ImpoundTrackerFolder { get; set; } = "";
}
