/*
 * Flags a case as abandoned only while the vehicle is still held and its days on lot strictly
 * exceed AbandonedDays.
 */
using TowBill.Models;

namespace TowBill.Services;

public static class AbandonedService
{
    public static bool ShouldFlag(VehicleCase c, AppSettings s)
    {
        if (c.Status is CaseStatus.Released or CaseStatus.PickedUp or CaseStatus.Disposed)
            return false;
        return c.DaysOnLot > s.AbandonedDays;
    }
}
