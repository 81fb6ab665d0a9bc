/*
 * Enumerations for case lifecycle, document kind, hold reason and payment; explicit values fix
 * each member's stored number.
 */
namespace TowBill.Models;

public enum CaseStatus
{
    OnLot = 0,
    OnHold = 1,
    ReadyForRelease = 2,
    Released = 3,
    PickedUp = 4,
    AbandonedTrack = 5,
    Disposed = 6
}

public enum DocumentKind
{
    Pdf = 0,
    Photo = 1,
    Scan = 2,
    Other = 3
}

public enum HoldReason
{
    None = 0,
    PoliceTow = 1,
    PrivateParty = 2,
    Accident = 3,
    NoContact = 4
}

public enum PayType
{
    CustomerPay = 0,
    InsurancePay = 1
}
