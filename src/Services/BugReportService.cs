/*
 * Sends a user's bug report to a configured HTTP endpoint, adding app version, OS, machine name,
 * user name and a UTC timestamp. SendAsync refuses to run until IsConfigured accepts the endpoint.
 * It then posts a JSON message to a Discord webhook URL, or a URL-encoded form to any other URL.
 * One static HttpClient with a 30-second timeout serves every send.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TowBill.Services;

public static class BugReportService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

    public static bool IsConfigured
    {
        get
        {
            // Accepted only when the trimmed value parses as an absolute http or https URI. A
            // relative URL or any other scheme leaves reporting disabled.
            var url = SupportConfig.BugReportEndpoint.Trim();
            return !string.IsNullOrWhiteSpace(url)
                   && Uri.TryCreate(url, UriKind.Absolute, out var u)
                   && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
        }
    }

    public static async Task SendAsync(BugReportRequest report, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new InvalidOperationException(
                "Bug reporting is not configured yet. The app publisher needs to set SupportConfig.BugReportEndpoint (Formspree URL).");

        var url = SupportConfig.BugReportEndpoint.Trim();
        var fields = new Dictionary<string, string>
        {
            ["_subject"] = "Tow Bill bug: " + Truncate(report.Summary, 80),
            ["summary"] = report.Summary.Trim(),
            ["details"] = report.Details.Trim(),
            ["reply_email"] = report.ReplyEmail.Trim(),
            ["app_version"] = AppVersion,
            ["os"] = Environment.OSVersion.ToString(),
            ["machine"] = Environment.MachineName,
            ["user"] = Environment.UserName,
            ["time_utc"] = DateTime.UtcNow.ToString("o"),
        };

        // A failed status on this path throws HttpRequestException from EnsureSuccessStatusCode,
        // not the InvalidOperationException used by the form path.
        if (url.Contains("discord.com/api/webhooks", StringComparison.OrdinalIgnoreCase))
        {
            var payload = new { content = FormatDiscord(fields) };
            using var json = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, json, ct);
            response.EnsureSuccessStatusCode();
            return;
        }

        using var form = new FormUrlEncodedContent(fields);
        form.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
        using var resp = await Http.PostAsync(url, form, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The body is read so the error message can show its first part, capped at 160
            // characters.
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"Could not send report ({(int)resp.StatusCode}). {Truncate(body, 160)}");
        }
    }

    private static string FormatDiscord(Dictionary<string, string> p)
    {
        var sb = new StringBuilder();
        sb.AppendLine("**Tow Bill bug report**");
        sb.AppendLine("**Summary:** " + p["summary"]);
        // Blank details and reply-to lines are left out. The machine and user fields never appear
        // in the Discord text, and the whole message is capped at 1800 characters.
        if (!string.IsNullOrWhiteSpace(p["details"])) sb.AppendLine("**Details:** " + p["details"]);
        if (!string.IsNullOrWhiteSpace(p["reply_email"])) sb.AppendLine("**Reply-to:** " + p["reply_email"]);
        sb.AppendLine($"**Version:** {p["app_version"]}  |  **OS:** {p["os"]}");
        sb.AppendLine($"**When:** {p["time_utc"]}");
        return Truncate(sb.ToString(), 1800);
    }

    /// <summary>
    /// Cuts to max - 1 characters and appends an ellipsis, so a 100-character summary with max 80
    /// becomes 79 characters plus "…". Null or empty input is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..(max - 1)] + "…";
}
