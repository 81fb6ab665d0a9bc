/*
 * Checks FeeCalculator against an explicit as-of date, CaseWorkflow.CanRelease against the
 * required-document settings, and the lookup pick lists in a fresh store. Towed gives one truck
 * hour and one driver hour, so those fee lines each equal one hourly rate.
 */
using TowBill.Models;
using TowBill.Services;

namespace TowBill.Tests;

/// <summary>The fee, release and pick-list rules the case screen and the board rest on.</summary>
public class RulesTests
{
    private static VehicleCase Towed(DateTime day, PayType pay = PayType.CustomerPay) => new()
    {
        TowDate = day,
        StorageStartDate = day,
        TruckHours = 1,
        DriverHours = 1,
        PayType = pay,
    };

    [Fact]
    public void FreeStorageDaysFollowThePayType()
    {
        var s = new AppSettings { FreeStorageDaysCustomer = 1, FreeStorageDaysInsurance = 0 };
        var asOf = new DateTime(2026, 3, 10);

        var customer = FeeCalculator.Calculate(Towed(asOf.AddDays(-2)), s, asOf);
        var insurance = FeeCalculator.Calculate(Towed(asOf.AddDays(-2), PayType.InsurancePay), s, asOf);

        // Towed on the 8th and counted to the 10th inclusive gives 3 days. Less the one free
        // customer day, that leaves 2 billable.
        Assert.Equal(3, customer.StorageDays);
        Assert.Equal(2, customer.BillableStorageDays);
        Assert.Equal(3, insurance.BillableStorageDays);
        // No fee flags are set, so the total is only the two hourly lines plus three billable
        // days.
        Assert.Equal(s.TruckRate + s.DriverRate + 3 * s.StorageRate, insurance.Total);
    }

    [Fact]
    public void StorageStopsAtPickupAndSecondTruckAndDiscountApply()
    {
        var s = new AppSettings { FreeStorageDaysCustomer = 0 };
        var c = Towed(new DateTime(2026, 3, 1));
        c.Status = CaseStatus.PickedUp;
        c.PickedUpUtc = new DateTime(2026, 3, 5, 12, 0, 0, DateTimeKind.Unspecified);
        c.SecondTruck = true;
        c.TruckHours = 2;

        var fees = FeeCalculator.Calculate(c, s, new DateTime(2026, 4, 30));

        // Storage runs from the 1st to the pickup on the 5th, inclusive, making 5 days even though
        // the as-of date is weeks later.
        Assert.Equal(5, fees.StorageDays);
        Assert.Equal(4, c.DaysOnLot);
        // The second-truck fee is added to the truck rate for each of the 2 hours.
        Assert.Equal(2 * (s.TruckRate + s.SecondTruckFee), fees.Lines[0].Amount);

        c.Discount = 100000m;
        // A discount larger than the fees leaves a total of zero, not a negative one.
        Assert.Equal(0m, FeeCalculator.Calculate(c, s).Total);
    }

    [Fact]
    public void ReleaseNeedsTheRequiredDocumentsOrAnOverrideReason()
    {
        var s = new AppSettings { RequireTitle = true, RequireId = true, RequirePlates = false, RequireInsurance = false };
        var c = Towed(DateTime.Today);
        c.DocIdReceived = true;

        var (ok, message) = CaseWorkflow.CanRelease(c, s);
        Assert.False(ok);
        Assert.Contains("Missing required documents: Title.", message);

        // Any override reason lets the release pass with the title still missing.
        c.ReleaseOverrideReason = "Title mailed by owner's bank";
        Assert.True(CaseWorkflow.CanRelease(c, s).ok);
    }

    [Fact]
    public void PickListsDropDuplicatesAndModelsGoByMake()
    {
        var app = TestApp.Fresh();

        app.Lookups.AddModel(" FORD ", " Ranger ");
        app.Lookups.Add("color", "Black");

        // The padded, upper-case make and model were trimmed and matched without regard to case.
        // The other three models come with a fresh store, and the list is alphabetical.
        Assert.Equal(new[] { "Escape", "Explorer", "F-150", "Ranger" }, app.Lookups.GetModelsForMake("ford"));
        // Exactly one entry equals Black after the add. The next line also expects it first.
        Assert.Single(app.Lookups.Get("color"), "Black");
        Assert.Equal("Black", app.Lookups.Get("color")[0]);
    }
}
