/*
 * Prices a case from the settings. Truck time, driver time, optional flat fees and per-day storage
 * beyond a free allowance each become a rounded line, and a discount is then subtracted. Storage
 * runs from the start date through the pickup or scrap day, or through asOf (today by default)
 * while the vehicle is still held.
 */
using TowBill.Models;

namespace TowBill.Services;

public static class FeeCalculator
{
    /// <param name="asOf">Date to price storage through (local calendar day). Defaults to today.</param>
    public static FeeBreakdown Calculate(VehicleCase c, AppSettings s, DateTime? asOf = null)
    {
        var today = (asOf ?? DateTime.Today).Date;
        // A pickup or scrap end date overrides asOf, so a picked-up case prices the same on any
        // later day.
        var storageEnd = ResolveStorageEndDate(c) ?? today;

        var start = c.StorageStartDate.Date;
        // A start after the end is pulled back to the end, giving one day rather than a negative
        // count.
        if (start > storageEnd) start = storageEnd;

        // Days count inclusively: start and end on the same day is 1 day, and two days apart is 3.
        var storageDays = Math.Max(0, (storageEnd - start).Days + 1);
        // Any pay type other than CustomerPay uses the insurance free-day count. With 5 storage
        // days and 2 free, 3 are billable.
        var free = c.PayType == PayType.CustomerPay ? s.FreeStorageDaysCustomer : s.FreeStorageDaysInsurance;
        var billableStorageDays = Math.Max(0, storageDays - free);

        var lines = new List<FeeLine>();

        // The second-truck fee is added to the hourly rate. TruckRate 100, SecondTruckFee 50 and
        // 1.5 hours give 150 × 1.5 = 225.
        var truckRate = s.TruckRate + (c.SecondTruck ? s.SecondTruckFee : 0m);
        var truckAmount = Round(truckRate * c.TruckHours);
        lines.Add(new FeeLine
        {
            Description = c.SecondTruck
                ? $"Truck ({c.TruckHours:0.#} hr @ {s.TruckRate:C} + second truck {s.SecondTruckFee:C})"
                : $"Truck ({c.TruckHours:0.#} hr @ {s.TruckRate:C})",
            Amount = truckAmount,
        });

        var driverRate = s.DriverRate + (c.SecondDriver ? s.SecondDriverFee : 0m);
        var driverAmount = Round(driverRate * c.DriverHours);
        lines.Add(new FeeLine
        {
            Description = c.SecondDriver
                ? $"Driver / personnel ({c.DriverHours:0.#} hr @ {s.DriverRate:C} + second driver {s.SecondDriverFee:C})"
                : $"Driver / personnel ({c.DriverHours:0.#} hr @ {s.DriverRate:C})",
            Amount = driverAmount,
        });

        // A flat fee appears only when the case flag is set and the configured amount is above
        // zero.
        if (c.AfterHours && s.AfterHoursFee > 0)
            lines.Add(new FeeLine { Description = "After hours", Amount = Round(s.AfterHoursFee) });
        if (c.ApplyAdminFee && s.AdminFee > 0)
            lines.Add(new FeeLine { Description = "Admin fee", Amount = Round(s.AdminFee) });
        if (c.ApplyFuelSurcharge && s.FuelSurcharge > 0)
            lines.Add(new FeeLine { Description = "Fuel surcharge", Amount = Round(s.FuelSurcharge) });
        if (c.ApplyGateFee && s.GateFee > 0)
            lines.Add(new FeeLine { Description = "Gate fee", Amount = Round(s.GateFee) });

        var storageAmount = Round(s.StorageRate * billableStorageDays);
        lines.Add(new FeeLine
        {
            Description = billableStorageDays == 0
                ? $"Storage ({storageDays} day(s), {free} free — no billable days)"
                : $"Storage ({billableStorageDays} billable day(s) @ {s.StorageRate:C}/day)",
            Amount = storageAmount,
        });

        // The subtotal sums lines that are already rounded. Discount and total are both clamped at
        // zero, so an oversized discount gives a 0 total.
        var subtotal = lines.Sum(l => l.Amount);
        var discount = Math.Max(0m, Round(c.Discount));
        var total = Math.Max(0m, subtotal - discount);

        return new FeeBreakdown
        {
            Lines = lines,
            Subtotal = subtotal,
            Discount = discount,
            Total = total,
            StorageDays = storageDays,
            BillableStorageDays = billableStorageDays,
        };
    }

    /// <summary>Storage stops at whichever comes first: pickup or scrap.</summary>
    public static DateTime? ResolveStorageEndDate(VehicleCase c)
    {
        DateTime? end = null;
        // Each timestamp counts only under its matching status, so a picked-up case that also has
        // a disposal time still ends at pickup.
        if (c.Status == CaseStatus.PickedUp && c.PickedUpUtc.HasValue)
            end = MinDate(end, ToLocalDate(c.PickedUpUtc.Value));
        if (c.Status == CaseStatus.Disposed && c.DisposedUtc.HasValue)
            end = MinDate(end, ToLocalDate(c.DisposedUtc.Value));
        return end;
    }

    private static DateTime ToLocalDate(DateTime utcOrUnspecified) =>
        (utcOrUnspecified.Kind == DateTimeKind.Utc ? utcOrUnspecified.ToLocalTime() : utcOrUnspecified).Date;

    private static DateTime MinDate(DateTime? current, DateTime candidate) =>
        current is null || candidate < current.Value ? candidate : current.Value;

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero, so 2.345 becomes 2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
