/*
 * Wraps the HTTP calls to a remote billing service: registering an install, reading subscription
 * status, and asking for checkout, extra-seat and portal links. The base address comes from
 * BillingConfig.ApiBaseUrl and is set only when IsConfigured holds; each request is relative to
 * it. Registration returns an access token, and every other call sends that token as a Bearer
 * header. Status failures surface as HttpRequestException, while the URL calls throw
 * InvalidOperationException carrying the server's error text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TowBill.Billing;

public sealed class BillingApiClient
{
    private readonly HttpClient _http;

    public BillingApiClient()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        if (IsConfigured)
            _http.BaseAddress = new Uri(BillingConfig.ApiBaseUrl.TrimEnd('/') + "/");
    }

    /// <summary>
    /// Re-reads the config value on each access and accepts only absolute http or https URLs;
    /// anything else leaves BaseAddress unset.
    /// </summary>
    public static bool IsConfigured =>
        !string.IsNullOrWhiteSpace(BillingConfig.ApiBaseUrl) &&
        Uri.TryCreate(BillingConfig.ApiBaseUrl, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    public sealed class RegisterDto
    {
        public string ShopId { get; set; } = "";
        public string AccessToken { get; set; } = "";
    }

    public async Task<RegisterDto> RegisterAsync(
        string installId,
        string shopName,
        string email,
        string? referralCode,
        CancellationToken ct)
    {
        // A blank or whitespace referral code is sent as null rather than as an empty string.
        var resp = await _http.PostAsJsonAsync("v1/register", new
        {
            installId,
            shopName,
            email,
            referralCode = string.IsNullOrWhiteSpace(referralCode) ? null : referralCode
        }, ct);
        resp.EnsureSuccessStatusCode();
        // The JSON helpers match property names case-insensitively, so camelCase fields such as
        // "shopId" fill ShopId.
        return (await resp.Content.ReadFromJsonAsync<RegisterDto>(cancellationToken: ct))!;
    }

    /// <summary>
    /// Initialized values apply when the response omits a field, so a sparse reply still reads as
    /// locked with one seat and four referrals needed.
    /// </summary>
    public sealed class StatusDto
    {
        public string Status { get; set; } = "locked";
        public DateTime? TrialEndsUtc { get; set; }
        public DateTime? CurrentPeriodEndUtc { get; set; }
        public int ExtraSeats { get; set; }
        public int TotalSeats { get; set; } = 1;
        public string Message { get; set; } = "";
        public string? Email { get; set; }
        public string? ShopName { get; set; }
        public bool CanUseApp { get; set; }
        public string? ReferralCode { get; set; }
        public string? ReferralLink { get; set; }
        public int ReferralPaidCount { get; set; }
        public int ReferralRewardsGranted { get; set; }
        public int ReferralNeeded { get; set; } = 4;
    }

    public async Task<StatusDto> GetStatusAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "v1/status");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<StatusDto>(cancellationToken: ct))!;
    }

    public sealed class CheckoutDto
    {
        public string? Url { get; set; }

        /// <summary>
        /// The same body shape is reused by the checkout, seat and portal calls, where the server
        /// puts a failure message in "error".
        /// </summary>
        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }

    public async Task<string> CreateCheckoutUrlAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "v1/checkout");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req, ct);
        // The body is read before the status check so a failed response can supply its own error
        // message to the exception.
        var body = await resp.Content.ReadFromJsonAsync<CheckoutDto>(cancellationToken: ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(body?.Error ?? "Checkout failed.");
        return body?.Url!;
    }

    public async Task<string> CreateAddSeatUrlAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "v1/checkout/seat");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadFromJsonAsync<CheckoutDto>(cancellationToken: ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(body?.Error ?? "Add seat failed.");
        return body?.Url!;
    }

    public async Task<string> CreatePortalUrlAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "v1/portal");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadFromJsonAsync<CheckoutDto>(cancellationToken: ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(body?.Error ?? "Portal failed.");
        return body?.Url!;
    }
}
