using TowBill.Services;

namespace TowBill.Models;

public sealed class VehicleCase
{
    public long Id { get; set; }
    public string CaseNumber { get; set; } = "";
    public CaseStatus Status { get; set; }
    public HoldReason HoldReason { get; set; }
    public PayType PayType { get; set; }

    public string Vin { get; set; } = "";
    public string Year { get; set; } = "";
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string Color { get; set; } = "";
    public string LotSpot { get; set; } = "";

    public DateTime TowDate { get; set; }
    public DateTime StorageStartDate { get; set; }
    public string TowLocation { get; set; } = "";
    public string Agency { get; set; } = "";
    public string PoliceReportNumber { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public string OwnerPhone { get; set; } = "";
    public string InsuranceClaimNumber { get; set; } = "";

    public decimal TruckHours { get; set; } = 1;
    public decimal DriverHours { get; set; } = 1;
    public bool SecondTruck { get; set; }
    public bool SecondDriver { get; set; }
    public bool AfterHours { get; set; }
    public bool ApplyAdminFee { get; set; }
    public bool ApplyFuelSurcharge { get; set; }
    public bool ApplyGateFee { get; set; }
    public decimal Discount { get; set; }
    public string Notes { get; set; } = "";

    public bool DocTitleReceived { get; set; }
    public bool DocPlatesReceived { get; set; }
    public bool DocInsuranceReceived { get; set; }
    public bool DocIdReceived { get; set; }
    public string ReleaseOverrideReason { get; set; } = "";

    public DateTime? AbandonedFlaggedUtc { get; set; }
    public DateTime? ReleasedUtc { get; set; }
    public DateTime? PickedUpUtc { get; set; }
    public DateTime? DisposedUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }

    /// <summary>
    /// Filled in by the repository: the sum of payments, the fee total under the current settings
    /// and whether the case is past the abandoned limit.
    /// </summary>
    public decimal PaidTotal { get; set; }
    public decimal ChargesTotal { get; set; }
    public bool IsAbandonedFlagged { get; set; }

    /// <summary>"Year Make Model" from the parts that are set, or "(no vehicle)".</summary>
    public string VehicleLabel
    {
        get
        {
            var label = string.Join(" ", new[] { Year, Make, Model }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim()));
            return label.Length == 0 ? "(no vehicle)" : label;
        }
    }

    /// <summary>
    /// Whole days from the tow date to today, or to the day storage stopped (pickup or scrap).
    /// </summary>
    public int DaysOnLot
    {
        get
        {
            var end = FeeCalculator.ResolveStorageEndDate(this) ?? DateTime.Today;
            return Math.Max(0, (end - TowDate.Date).Days);
        }
    }

    /// <summary>Charges less paid, never below zero.</summary>
    public decimal Balance => Math.Max(0, ChargesTotal - PaidTotal);
}
