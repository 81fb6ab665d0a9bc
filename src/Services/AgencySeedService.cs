/*
 * Builds agency names for a ZIP code and adds any that are missing to the "agency" lookup list.
 * SeedFromZip resolves the ZIP, asks BuildAgencyNames for candidates, then inserts them one at a
 * time, comparing names case-insensitively.
 */
using TowBill.Data;

namespace TowBill.Services;

/// <summary>Adds agency dropdown entries for a ZIP: nearby cities/towns + county + state police.</summary>
public sealed class AgencySeedService
{
    private readonly LookupRepository _lookups;

    public AgencySeedService(LookupRepository lookups) => _lookups = lookups;

    /// <summary>
    /// Returns -1 with location null when the ZIP cannot be resolved. Otherwise it returns the
    /// number of entries added, which is 0 when every name already exists.
    /// </summary>
    public int SeedFromZip(string zipInput, out ZipLocation? location)
    {
        location = null;
        if (!ZipLocationService.TryResolve(zipInput, out var loc)) return -1;
        location = loc;

        var names = BuildAgencyNames(loc, zipInput);
        var existing = new HashSet<string>(_lookups.Get("agency"), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var name in names)
        {
            if (existing.Contains(name)) continue;
            _lookups.Add("agency", name);
            // Recording each inserted name also skips duplicates inside the generated list itself.
            existing.Add(name);
            added++;
        }
        return added;
    }

    public static IReadOnlyList<string> BuildAgencyNames(ZipLocation loc, string? zipInput = null)
    {
        var names = new List<string>();
        var cities = ZipLocationService.GetNearbyCitiesInCounty(zipInput ?? loc.Zip, 20);
        // With no nearby cities, the resolved city alone is used. A ZIP in Springfield then yields
        // "Springfield PD", the county sheriff, the state police label and "Private Property", in
        // that order.
        if (cities.Count == 0 && !string.IsNullOrWhiteSpace(loc.City))
            cities = new[] { loc.City.Trim() };
        foreach (var c in cities)
        {
            if (string.IsNullOrWhiteSpace(c)) continue;
            names.Add(c.Trim() + " PD");
        }
        if (!string.IsNullOrWhiteSpace(loc.County))
            names.Add(loc.County.Trim() + " County Sheriff");
        names.Add(StatePoliceLabel(loc.State));
        names.Add("Private Property");
        return names;
    }

    /// <summary>
    /// Listed state codes map to their own agency names. Any other non-blank code becomes, for
    /// example, "TX State Police", and a blank one becomes "State Police".
    /// </summary>
    private static string StatePoliceLabel(string state) => state.ToUpperInvariant() switch
    {
        "MI" => "MSP",
        "IN" => "Indiana State Police",
        "OH" => "Ohio State Highway Patrol",
        "IL" => "Illinois State Police",
        "WI" => "Wisconsin State Patrol",
        _ => string.IsNullOrWhiteSpace(state) ? "State Police" : $"{state.ToUpperInvariant()} State Police",
    };
}
