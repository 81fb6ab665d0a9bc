/*
 * Fetches a small JSON version manifest, compares its version with this assembly's version, and
 * reports the remote info only if it is newer. CheckAsync turns every failure into null.
 * PromptIfAvailable shows a Yes/No dialog and, on Yes, opens the download URL in the shell.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;

namespace TowBill.Services;

/// <summary>Version info read from the published <c>latest.json</c>.</summary>
public sealed class AppUpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";
}

/// <summary>
/// Simple "new version available" check. Safe: network errors, timeouts, or bad JSON mean "no update"
/// and never stop the app from opening or saving data.
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// The TOWBILL_UPDATE_URL environment variable overrides the default endpoint and is read on
    /// each access.
    /// </summary>
    public static string LatestJsonUrl => Environment.GetEnvironmentVariable("TOWBILL_UPDATE_URL") ?? "https://www.app-updates.example/updates/latest.json";

    /// <summary>e.g. <c>1.2.1</c> for message boxes and comparison with <c>latest.json</c>.</summary>
    public static string CurrentVersionString
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            if (v is null)
                return "0.0.0";
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <returns>Remote info if the server version is newer; otherwise null.</returns>
    public static async Task<AppUpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // A fresh client is created per check; when the 6 second timeout expires, an exception
            // is thrown and the catch below turns it into null.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var resp = await http.GetAsync(LatestJsonUrl, ct);
            if (!resp.IsSuccessStatusCode)
                return null;

            // The property names are matched through the lowercase JsonPropertyName attributes on
            // AppUpdateInfo.
            var info = await resp.Content.ReadFromJsonAsync<AppUpdateInfo>(ct);
            if (info is null || string.IsNullOrWhiteSpace(info.Version))
                return null;

            if (!TryParseVersion(info.Version, out var remote))
                return null;

            if (!TryParseVersion(CurrentVersionString, out var current))
                return null;

            // Version objects compare numerically, so 1.10.0 is newer than 1.9.0; an equal version
            // counts as no update.
            if (remote <= current)
                return null;

            if (string.IsNullOrWhiteSpace(info.Url))
                info.Url = "https://app-updates.example/#download";

            return info;
        }
        catch
        {
            // Every exception, including cancellation through ct, ends here as "no update".
            return null;
        }
    }

    public static void PromptIfAvailable(IWin32Window owner, AppUpdateInfo info)
    {
        // The notes are appended after a blank line only when they are non-blank.
        var notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : $"\n\n{info.Notes.Trim()}";
        var msg =
            $"A newer Tow Bill is available.\n\n" +
            $"Your version: {CurrentVersionString}\n" +
            $"New version: {info.Version.Trim()}" +
            notes +
            "\n\nDownload the update now?\n(Close Tow Bill, run TowBill-Setup.exe. If Windows says “Windows protected your PC,” click More info → Run anyway. Your lot data stays on this PC.)";

        var r = MessageBox.Show(owner, msg, "Update available — Tow Bill",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information);

        if (r != DialogResult.Yes)
            return;

        try
        {
            // Shell execution hands the URL to the default browser; any failure is reported in the
            // warning box below.
            Process.Start(new ProcessStartInfo
            {
                FileName = info.Url.Trim(),
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner,
                "Couldn’t open the download link.\n\n" + ex.Message +
                "\n\nGo to https://app-updates.example and download the latest build.",
                "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    static bool TryParseVersion(string text, out Version version)
    {
        // The out value is set before any early return, so callers always receive a Version
        // object.
        version = new Version(0, 0, 0);
        var t = (text ?? "").Trim();
        // A leading "v" or "V" is stripped: "v1.3" becomes "1.3" and parses as 1.3.0.
        if (t.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            t = t[1..];

        var parts = t.Split('.').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (parts.Length < 2)
            return false;
        if (!int.TryParse(parts[0], out var major)) return false;
        if (!int.TryParse(parts[1], out var minor)) return false;
        var build = 0;
        if (parts.Length >= 3 && !int.TryParse(parts[2], out build)) return false;
        version = new Version(major, minor, build);
        return true;
    }
}
