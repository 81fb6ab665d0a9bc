/*
 * Turns case status and hold reason values into display labels. It also decides whether a case may
 * be marked ready for release or be released, based on which documents the settings require.
 */
using TowBill.Data;
using TowBill.Models;

namespace TowBill.Services;

public static class CaseWorkflow
{
    /// <summary>
    /// Disposed displays as "Scrapped". Any unlisted value falls back to its enum member name.
    /// </summary>
    public static string StatusLabel(CaseStatus status) => status switch
    {
        CaseStatus.OnLot => "On lot",
        CaseStatus.OnHold => "On hold",
        CaseStatus.ReadyForRelease => "Ready for release",
        CaseStatus.Released => "Released",
        CaseStatus.PickedUp => "Picked up",
        CaseStatus.AbandonedTrack => "Abandoned track",
        CaseStatus.Disposed => "Scrapped",
        _ => status.ToString(),
    };

    public static string HoldLabel(HoldReason reason) => reason switch
    {
        HoldReason.None => "None",
        HoldReason.PoliceTow => "Police tow",
        HoldReason.PrivateParty => "Private party",
        HoldReason.Accident => "Accident",
        HoldReason.NoContact => "No contact",
        _ => reason.ToString(),
    };

    /// <summary>
    /// Document handoff gate (Title, Plates, Insurance, ID per app settings).
    /// </summary>
    public static (bool ok, string message) CanMarkReadyForRelease(VehicleCase c, AppSettings s)
    {
        // Collects each required document the case lacks. With only RequireTitle and RequireId set
        // and just the ID received, the message reads "Missing required documents: Title. Check
        // them off or enter an override reason."
        var missing = new List<string>();
        if (s.RequireTitle && !c.DocTitleReceived) missing.Add("Title");
        if (s.RequirePlates && !c.DocPlatesReceived) missing.Add("Plates");
        if (s.RequireInsurance && !c.DocInsuranceReceived) missing.Add("Insurance");
        if (s.RequireId && !c.DocIdReceived) missing.Add("ID");

        // Any non-blank override reason passes the gate even when documents are missing. Success
        // carries an empty message.
        if (missing.Count == 0 || !string.IsNullOrWhiteSpace(c.ReleaseOverrideReason))
            return (true, "");

        return (false,
            "Missing required documents: " + string.Join(", ", missing) +
            ". Check them off or enter an override reason.");
    }

    public static (bool ok, string message) CanRelease(VehicleCase c, AppSettings s)
    {
        // Release applies the same document gate, so its result and message are exactly those of
        // CanMarkReadyForRelease.
        var ready = CanMarkReadyForRelease(c, s);
        if (!ready.ok)
            return ready;

        return (true, "");
    }

}
