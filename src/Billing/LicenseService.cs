/*
 * Keeps this install's licence in one mutable LicenseState that is loaded from a JSON file when
 * the service is built and written back after most changes. Local rules force Owner status for
 * listed emails and lock a trial once its end passes. RefreshAsync registers with the billing
 * server when there is no token or a referral code is pending, then fetches the remote status and
 * merges it in. If any step fails, it falls back to a 48-hour offline window. Snapshot copies the
 * state into a read-only view, and the Open methods ensure registration before opening a
 * server-supplied URL in the browser.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace TowBill.Billing;

public sealed class LicenseService
{
    /// <summary>
    /// All methods read and write this one instance; changes made by ApplyLocalRules inside
    /// Snapshot stay in memory until the next Save.
    /// </summary>
    private LicenseState _state;
    private readonly BillingApiClient _api = new();

    public LicenseService()
    {
        // Load returns a fresh, already-saved state when the file is missing or unreadable, so
        // _state is never null here.
        _state = LicenseStore.Load();
        ApplyLocalRules();
    }

    public LicenseState State => _state;

    public LicenseSnapshot Snapshot()
    {
        ApplyLocalRules();
        // TotalSeats counts the base seat plus extras with negatives clamped (ExtraSeats 2 gives
        // 3, -1 gives 1). ReferralNeeded falls back to 4 when the stored value is 0 or less.
        // ApiReachable only means a sync succeeded at some point.
        return new LicenseSnapshot
        {
            Status = _state.Status,
            CanUseApp = _state.Status is LicenseStatus.Owner or LicenseStatus.Active or LicenseStatus.Trial,
            TrialEndsUtc = _state.TrialEndsUtc,
            CurrentPeriodEndUtc = _state.CurrentPeriodEndUtc,
            ExtraSeats = _state.ExtraSeats,
            TotalSeats = 1 + Math.Max(0, _state.ExtraSeats),
            Message = _state.LastMessage,
            Email = _state.Email,
            ApiConfigured = BillingApiClient.IsConfigured,
            ApiReachable = _state.LastSyncedUtc is not null,
            ReferralCode = _state.ReferralCode,
            ReferralLink = _state.ReferralLink,
            ReferralPaidCount = _state.ReferralPaidCount,
            ReferralNeeded = _state.ReferralNeeded > 0 ? _state.ReferralNeeded : 4,
            ReferralRewardsGranted = _state.ReferralRewardsGranted,
            PendingReferralCode = _state.PendingReferralCode
        };
    }

    public async Task<LicenseSnapshot> RefreshAsync(string? shopName = null, CancellationToken ct = default)
    {
        ApplyLocalRules();

        // Owner emails short-circuit before any network call.
        if (IsOwnerEmail(_state.Email))
        {
            _state.Status = LicenseStatus.Owner;
            _state.LastMessage = "Subscription active.";
            LicenseStore.Save(_state);
            return Snapshot();
        }

        // With no API configured, only local trial state applies; for example, 2.1 days remaining
        // reads as "3 day(s) left".
        if (!BillingApiClient.IsConfigured)
        {
            _state.LastMessage = _state.Status == LicenseStatus.Locked
                ? "Trial ended. Subscribe to continue using Tow Bill."
                : $"Trial — {DaysLeft()} day(s) left.";
            LicenseStore.Save(_state);
            return Snapshot();
        }

        try
        {
            // Setting a referral code makes the next refresh register again, replacing ShopId and
            // AccessToken.
            if (string.IsNullOrWhiteSpace(_state.AccessToken) || !string.IsNullOrWhiteSpace(_state.PendingReferralCode))
            {
                // The shopName argument is used only for this request and is not written to the
                // state.
                var reg = await _api.RegisterAsync(_state.InstallId, shopName ?? _state.ShopName, _state.Email,
                    _state.PendingReferralCode, ct);
                if (reg is null)
                {
                    // Throwing here sends the failure through the offline handling in the catch
                    // block.
                    throw new InvalidOperationException("Register returned empty response.");
                }

                _state.ShopId = reg.ShopId;
                _state.AccessToken = reg.AccessToken;
            }

            var remote = await _api.GetStatusAsync(_state.AccessToken!, ct);
            if (remote is null)
            {
                throw new InvalidOperationException("Status returned empty response.");
            }

            ApplyRemote(remote);
            // This is set only after a successful status fetch; it anchors the offline window and
            // drives ApiReachable.
            _state.LastSyncedUtc = DateTime.UtcNow;
            LicenseStore.Save(_state);
        }
        catch (Exception ex)
        {
            // The grace window runs from the last successful sync, or from the trial start if it
            // never synced. At 30 hours the status is kept with an offline message. Past 48 hours
            // ApplyLocalRules runs, which locks an expired trial but leaves Active and Owner
            // unchanged, so only their message differs.
            if (_state.Status is LicenseStatus.Trial or LicenseStatus.Active or LicenseStatus.Owner)
            {
                var anchor = _state.LastSyncedUtc ?? _state.TrialStartedUtc;
                if (DateTime.UtcNow - anchor > TimeSpan.FromHours(48))
                {
                    ApplyLocalRules();
                    _state.LastMessage = _state.Status == LicenseStatus.Locked
                        ? "Trial ended (offline). Connect to the internet to subscribe."
                        : "Couldn't reach billing server and offline window expired.";
                }
                else
                {
                    _state.LastMessage = "Offline — using last known license. " + ex.Message;
                }
            }
            else
            {
                _state.LastMessage = "Couldn't reach billing server. " + ex.Message;
            }

            // Saving on every failure path keeps the message across restarts.
            LicenseStore.Save(_state);
        }

        return Snapshot();
    }

    public void SetIdentity(string email, string shopName)
    {
        // Null becomes empty; an owner email promotes the status immediately, while a non-owner
        // email does not change the status here.
        _state.Email = (email ?? "").Trim();
        _state.ShopName = (shopName ?? "").Trim();
        if (IsOwnerEmail(_state.Email))
        {
            _state.Status = LicenseStatus.Owner;
            _state.LastMessage = "Subscription active.";
        }

        LicenseStore.Save(_state);
    }

    /// <summary>Referral code to send at next register.</summary>
    public void SetPendingReferralCode(string? code)
    {
        // Trimmed and upper-cased; null or blank gives an empty string, which RefreshAsync treats
        // as no pending code.
        _state.PendingReferralCode = (code ?? "").Trim().ToUpperInvariant();
        LicenseStore.Save(_state);
    }

    /// <summary>
    /// Like OpenAddSeatAsync and OpenPortalAsync, this lets registration and missing-URL exceptions
    /// propagate to the caller.
    /// </summary>
    public async Task OpenSubscribeAsync(CancellationToken ct = default)
    {
        await EnsureRegisteredAsync(ct);
        var url = await _api.CreateCheckoutUrlAsync(_state.AccessToken!, ct);
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("No checkout URL returned.");
        }

        OpenBrowser(url);
    }

    public async Task OpenAddSeatAsync(CancellationToken ct = default)
    {
        await EnsureRegisteredAsync(ct);
        var url = await _api.CreateAddSeatUrlAsync(_state.AccessToken!, ct);
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("No URL returned.");
        }

        OpenBrowser(url);
    }

    public async Task OpenPortalAsync(CancellationToken ct = default)
    {
        await EnsureRegisteredAsync(ct);
        var url = await _api.CreatePortalUrlAsync(_state.AccessToken!, ct);
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("No portal URL returned.");
        }

        OpenBrowser(url);
    }

    /// <summary>
    /// RefreshAsync swallows its errors into LastMessage, so the second token check is what reports
    /// a failed registration.
    /// </summary>
    private async Task EnsureRegisteredAsync(CancellationToken ct)
    {
        if (!BillingApiClient.IsConfigured)
        {
            throw new InvalidOperationException(
                "Billing API URL is not set. Host TowBill.Billing, set BillingConfig.ApiBaseUrl, and configure Stripe keys on the server.");
        }

        if (string.IsNullOrWhiteSpace(_state.AccessToken))
        {
            await RefreshAsync(null, ct);
        }

        if (string.IsNullOrWhiteSpace(_state.AccessToken))
        {
            throw new InvalidOperationException("Could not register this install with the billing server.");
        }
    }

    private void ApplyRemote(BillingApiClient.StatusDto remote)
    {
        // Matching is case-insensitive, and any unrecognised value becomes Locked.
        _state.Status = remote.Status.ToLowerInvariant() switch
        {
            "owner" => LicenseStatus.Owner,
            "active" => LicenseStatus.Active,
            "trial" => LicenseStatus.Trial,
            _ => LicenseStatus.Locked
        };

        // A missing remote trial end keeps the local one, whereas CurrentPeriodEndUtc below is
        // overwritten even with null.
        if (remote.TrialEndsUtc is { } trialEnds)
        {
            _state.TrialEndsUtc = trialEnds.ToUniversalTime();
        }

        _state.CurrentPeriodEndUtc = remote.CurrentPeriodEndUtc?.ToUniversalTime();
        _state.ExtraSeats = remote.ExtraSeats;
        // Blank remote email, shop name and referral fields keep the local values; LastMessage is
        // always replaced.
        if (!string.IsNullOrWhiteSpace(remote.Email))
        {
            _state.Email = remote.Email;
        }

        if (!string.IsNullOrWhiteSpace(remote.ShopName))
        {
            _state.ShopName = remote.ShopName;
        }

        _state.LastMessage = remote.Message;

        if (!string.IsNullOrWhiteSpace(remote.ReferralCode))
        {
            _state.ReferralCode = remote.ReferralCode;
        }

        if (!string.IsNullOrWhiteSpace(remote.ReferralLink))
        {
            _state.ReferralLink = remote.ReferralLink;
        }

        _state.ReferralPaidCount = remote.ReferralPaidCount;
        if (remote.ReferralNeeded > 0)
        {
            _state.ReferralNeeded = remote.ReferralNeeded;
        }

        _state.ReferralRewardsGranted = remote.ReferralRewardsGranted;

        // Checked last so an owner email overrides whatever status the server sent.
        if (IsOwnerEmail(_state.Email))
        {
            _state.Status = LicenseStatus.Owner;
            _state.LastMessage = "Subscription active.";
        }
    }

    private void ApplyLocalRules()
    {
        if (IsOwnerEmail(_state.Email))
        {
            _state.Status = LicenseStatus.Owner;
            return;
        }

        // Paid and owner statuses are never locked by local time checks.
        if (_state.Status is LicenseStatus.Active or LicenseStatus.Owner)
        {
            return;
        }

        // An unset (default) end date is rebuilt as trial start plus 7 days.
        if (_state.TrialEndsUtc == default)
        {
            _state.TrialEndsUtc = _state.TrialStartedUtc.AddDays(7);
        }

        if (DateTime.UtcNow >= _state.TrialEndsUtc)
        {
            if (_state.Status is not (LicenseStatus.Active or LicenseStatus.Owner))
            {
                _state.Status = LicenseStatus.Locked;
                // The default text is written only when the message is empty, so a server message
                // is preserved.
                if (string.IsNullOrWhiteSpace(_state.LastMessage))
                {
                    _state.LastMessage = "Your 7-day trial ended. Subscribe to continue — no grace period.";
                }
            }
        }
        else if (_state.Status is not (LicenseStatus.Locked) || !(DateTime.UtcNow < _state.TrialEndsUtc))
        {
            if (_state.Status is not (LicenseStatus.Active or LicenseStatus.Owner))
            {
                _state.Status = LicenseStatus.Trial;
            }
        }
    }

    private int DaysLeft()
    {
        var left = _state.TrialEndsUtc - DateTime.UtcNow;
        // Partial days round up and past ends clamp to 0: 2.1 days gives 3, and -1 day gives 0.
        return Math.Max(0, (int)Math.Ceiling(left.TotalDays));
    }

    public static bool IsOwnerEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        var e = email.Trim();
        // Entries are trimmed and compared case-insensitively, and blank list entries never match.
        return BillingConfig.OwnerEmails.Any(x =>
            !string.IsNullOrWhiteSpace(x) && string.Equals(x.Trim(), e, StringComparison.OrdinalIgnoreCase));
    }

    private static void OpenBrowser(string url)
    {
        // UseShellExecute hands the URL to the system's default handler instead of running it as a
        // program.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}

/// <summary>
/// A new instance describes a fresh install: a random 32-hex-digit InstallId and a Trial that
/// starts now and ends 7 days later.
/// </summary>
public sealed class LicenseState
{
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");
    public string? ShopId { get; set; }
    public string? AccessToken { get; set; }
    public string Email { get; set; } = "";
    public LicenseStatus Status { get; set; } = LicenseStatus.Trial;
    public DateTime TrialStartedUtc { get; set; } = DateTime.UtcNow;
    public DateTime TrialEndsUtc { get; set; } = DateTime.UtcNow.AddDays(7);
    public int ExtraSeats { get; set; }
    public DateTime? CurrentPeriodEndUtc { get; set; }
    public DateTime? LastSyncedUtc { get; set; }
    public string LastMessage { get; set; } = "";

    public string ShopName { get; set; } = "";
    public string PendingReferralCode { get; set; } = "";
    public string ReferralCode { get; set; } = "";
    public string ReferralLink { get; set; } = "";
    public int ReferralPaidCount { get; set; }
    public int ReferralNeeded { get; set; } = 4;
    public int ReferralRewardsGranted { get; set; }
}

/// <summary>
/// An init-only copy built by LicenseService.Snapshot, so callers cannot change the service's state
/// through it.
/// </summary>
public sealed class LicenseSnapshot
{
    public LicenseStatus Status { get; init; }
    public bool CanUseApp { get; init; }
    public DateTime TrialEndsUtc { get; init; }
    public DateTime? CurrentPeriodEndUtc { get; init; }
    public int ExtraSeats { get; init; }
    public int TotalSeats { get; init; }
    public string Message { get; init; } = "";
    public string Email { get; init; } = "";
    public bool ApiConfigured { get; init; }
    public bool ApiReachable { get; init; }
    public string ReferralCode { get; init; } = "";
    public string ReferralLink { get; init; } = "";
    public int ReferralPaidCount { get; init; }
    public int ReferralNeeded { get; init; } = 4;
    public int ReferralRewardsGranted { get; init; }
    public string PendingReferralCode { get; init; } = "";
}

public static class LicenseStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static string PathFile => System.IO.Path.Combine(AppPaths.Root, "license.json");

    /// <summary>
    /// A missing file, a read or parse error, or a blank InstallId yields a new state saved at
    /// once, which overwrites the old file with a new InstallId and trial start.
    /// </summary>
    public static LicenseState Load()
    {
        AppPaths.EnsureCreated();
        try
        {
            if (File.Exists(PathFile))
            {
                var json = File.ReadAllText(PathFile);
                var st = JsonSerializer.Deserialize<LicenseState>(json);
                if (st is not null && !string.IsNullOrWhiteSpace(st.InstallId))
                {
                    return st;
                }
            }
        }
        catch
        {
            // fall through
        }

        var fresh = new LicenseState();
        Save(fresh);
        return fresh;
    }

    public static void Save(LicenseState state)
    {
        AppPaths.EnsureCreated();
        // Each save rewrites the whole file as indented JSON.
        File.WriteAllText(PathFile, JsonSerializer.Serialize(state, JsonOpts));
    }
}
