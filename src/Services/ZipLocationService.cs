/*
 * Loads the bundled ZIP CSV once, on first use, into two indexes: ZIP to location, and a
 * state-plus-county key to the distinct cities in that county. TryResolve normalizes input and
 * looks it up in the first index. GetNearbyCitiesInCounty resolves the home ZIP, then ranks that
 * county's cities by great-circle distance from it. Load problems never reach callers: they are
 * recorded in LoadError and leave both indexes empty, so lookups just return false or an empty
 * list.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace TowBill.Services;

/// <summary>
/// Offline ZIP → location lookup from a bundled CSV dataset.
/// Also builds a sorted nearby-city list from all ZIPs in the same county.
/// </summary>
public static class ZipLocationService
{
    /// <summary>
    /// Default for maxCities. Any requested count is later clamped to between 1 and 50.
    /// </summary>
    private const int MaxNearbyCities = 20;

    /// <summary>
    /// Lazy's default thread-safe mode runs Load at most once, and Load catches its own exceptions,
    /// so the value always ends up built.
    /// </summary>
    private static readonly Lazy<LoadedZipData> Data = new(Load);

    /// <summary>
    /// Set only inside Load, so it stays null until LoadedCount or a lookup forces the load.
    /// </summary>
    private static string? _loadError;
    public static int LoadedCount => Data.Value.ByZip.Count;
    public static string? LoadError => _loadError;

    public static bool TryResolve(string? zipInput, out ZipLocation location)
    {
        // On failure the out value is the default struct: null strings and zero coordinates.
        location = default;
        var zip = NormalizeZip(zipInput);
        if (zip == null)
        {
            return false;
        }

        return Data.Value.ByZip.TryGetValue(zip, out location);
    }

    /// <summary>
    /// Cities in the same county as the home ZIP: the home city first, then the rest nearest first.
    /// </summary>
    public static IReadOnlyList<string> GetNearbyCitiesInCounty(string? zipInput, int maxCities = MaxNearbyCities)
    {
        if (!TryResolve(zipInput, out var home))
        {
            return Array.Empty<string>();
        }

        var key = CountyKey(home.State, home.County);
        // A county has no list when its rows lacked a city, state or county. In that case the home
        // city alone is returned, if it is known.
        if (!Data.Value.CitiesByCounty.TryGetValue(key, out var cities) || cities.Count == 0)
        {
            return string.IsNullOrWhiteSpace(home.City)
                ? Array.Empty<string>()
                : new[] { home.City };
        }

        // Cities are ordered by distance, then by name, and duplicates are dropped keeping the
        // first. Take clamps the limit: 0 becomes 1 and 100 becomes 50.
        var rows = cities
            .Select(c => new
            {
                c.City,
                Miles = HaversineMiles(home.Latitude, home.Longitude, c.Latitude, c.Longitude),
            })
            .OrderBy(x => x.Miles)
            .ThenBy(x => x.City, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.City)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(maxCities, 1, 50))
            .ToList();

        // The home city is moved to the front. If it ranked beyond the limit, nothing is removed,
        // so the list holds one more than the limit.
        if (!string.IsNullOrWhiteSpace(home.City))
        {
            rows.RemoveAll(c => c.Equals(home.City, StringComparison.OrdinalIgnoreCase));
            rows.Insert(0, home.City);
        }

        return rows;
    }

    /// <summary>
    /// Strips every non-digit and keeps the first five. "12345-6789" gives "12345", while "2134"
    /// gives null because input is not zero-padded here, unlike loaded rows.
    /// </summary>
    public static string? NormalizeZip(string? zipInput)
    {
        if (string.IsNullOrWhiteSpace(zipInput))
        {
            return null;
        }

        var digits = new string(zipInput.Where(char.IsDigit).ToArray());
        if (digits.Length < 5)
        {
            return null;
        }

        return digits[..5];
    }

    private static LoadedZipData Load()
    {
        var byZip = new Dictionary<string, ZipLocation>(StringComparer.Ordinal);
        var citiesByCounty = new Dictionary<string, List<CountyCity>>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var stream = OpenZipDataStream();
            if (stream == null)
            {
                _loadError = "ZIP database file was not found in the app install.";
                return new LoadedZipData(byZip, citiesByCounty);
            }

            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            // The first line is a header and is discarded. Null means the stream had no lines.
            if (reader.ReadLine() == null)
            {
                _loadError = "ZIP database is empty.";
                return new LoadedZipData(byZip, citiesByCounty);
            }

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Fields are split on every comma. Columns are ZIP, city, state and county, then
                // optional latitude and longitude.
                var parts = line.Split(',');
                if (parts.Length < 4)
                {
                    continue;
                }

                // Strips a byte-order mark and left-pads, so "2134" becomes "02134". Values longer
                // than five digits are rejected.
                var zip = parts[0].Trim().TrimStart('\uFEFF').PadLeft(5, '0');
                if (zip.Length != 5 || !zip.All(char.IsDigit))
                {
                    continue;
                }

                var city = TitleCase(parts[1].Trim());
                var state = parts[2].Trim().ToUpperInvariant();
                var county = CleanCounty(parts[3].Trim());
                // A missing or bad number leaves 0, and HaversineMiles treats (0,0) as unknown.
                double.TryParse(
                    parts.Length > 4 ? parts[4].Trim() : "",
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var lat);
                double.TryParse(
                    parts.Length > 5 ? parts[5].Trim() : "",
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var lon);

                // The first row for a ZIP wins.
                if (!byZip.ContainsKey(zip))
                {
                    byZip[zip] = new ZipLocation(zip, city, state, county, lat, lon);
                }

                // Such rows still resolve by ZIP but join no county list.
                if (string.IsNullOrWhiteSpace(city) || string.IsNullOrWhiteSpace(county) || string.IsNullOrWhiteSpace(state))
                {
                    continue;
                }

                var countyKey = CountyKey(state, county);
                if (!citiesByCounty.TryGetValue(countyKey, out var list))
                {
                    list = new List<CountyCity>();
                    citiesByCounty[countyKey] = list;
                }

                // Each county keeps one entry per city name, with the coordinates of that city's
                // first row.
                if (list.Any(c => c.City.Equals(city, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                list.Add(new CountyCity(city, lat, lon));
            }

            if (byZip.Count == 0)
            {
                _loadError = "ZIP database loaded but contained no rows.";
            }
        }
        catch (Exception ex)
        {
            // Partial data is discarded, so lookups see a consistent empty state.
            _loadError = ex.Message;
            byZip.Clear();
            citiesByCounty.Clear();
        }

        return new LoadedZipData(byZip, citiesByCounty);
    }

    /// <summary>
    /// The file locations are tried first, then any embedded resource whose name ends in
    /// us-zips.csv. Returns null if none is found, and the caller disposes the stream.
    /// </summary>
    private static Stream? OpenZipDataStream()
    {
        foreach (var path in CandidateFilePaths())
        {
            if (File.Exists(path))
            {
                return File.OpenRead(path);
            }
        }

        var assembly = typeof(ZipLocationService).Assembly;
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("us-zips.csv", StringComparison.OrdinalIgnoreCase));
        return resource == null ? null : assembly.GetManifestResourceStream(resource);
    }

    private static IEnumerable<string> CandidateFilePaths()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Data", "us-zips.csv");
        yield return Path.Combine(baseDir, "us-zips.csv");
    }

    /// <summary>
    /// For example, ("tx", "harris county") becomes "TX|Harris".
    /// </summary>
    private static string CountyKey(string state, string county)
        => state.Trim().ToUpperInvariant() + "|" + CleanCounty(county);

    private static string CleanCounty(string county)
    {
        county = county.Trim();
        if (county.EndsWith(" County", StringComparison.OrdinalIgnoreCase))
        {
            // Seven is the length of " County".
            county = county[..^7].Trim();
        }

        return TitleCase(county);
    }

    private static string TitleCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // Lower-casing first matters because ToTitleCase leaves all-caps words alone. "SAN JOSE"
        // becomes "San Jose".
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
    }

    private static double HaversineMiles(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double deg) => deg * Math.PI / 180.0;
        // A point at (0,0) means missing coordinates. Its distance is 0, so such cities sort
        // first.
        if (lat1 == 0 && lon1 == 0) return 0;
        if (lat2 == 0 && lon2 == 0) return 0;
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2))
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 7917.6 miles is twice Earth's mean radius. Min keeps rounding error from pushing Asin's
        // argument above 1.
        return 7917.6 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private sealed class LoadedZipData
    {
        public Dictionary<string, ZipLocation> ByZip { get; }
        public Dictionary<string, List<CountyCity>> CitiesByCounty { get; }

        public LoadedZipData(
            Dictionary<string, ZipLocation> byZip,
            Dictionary<string, List<CountyCity>> citiesByCounty)
        {
            ByZip = byZip;
            CitiesByCounty = citiesByCounty;
        }
    }

    /// <summary>
    /// A county's city with coordinates from the first row that named it.
    /// </summary>
    private readonly record struct CountyCity(string City, double Latitude, double Longitude);
}

/// <summary>
/// Public lookup result. A default instance has null strings.
/// </summary>
public readonly record struct ZipLocation(
    string Zip,
    string City,
    string State,
    string County,
    double Latitude,
    double Longitude);
