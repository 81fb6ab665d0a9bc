/*
 * Licence states; Active and Owner are exempt from local trial expiry.
 */
namespace TowBill.Billing;

public enum LicenseStatus
{
    Trial = 0,
    Active = 1,
    Owner = 2,
    Locked = 3
}
