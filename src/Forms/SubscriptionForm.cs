using TowBill.Billing;
using TowBill.Ui;

namespace TowBill.Forms;

/// <summary>The licence: trial or subscription state, identity, referral code and the billing links.</summary>
public sealed class SubscriptionForm : Form
{
    private readonly LicenseService _license;
    private readonly Label _status = new() { AutoSize = true, Font = Theme.FontUi(13f, FontStyle.Bold) };
    private readonly Label _details = new() { AutoSize = true, ForeColor = Theme.TextMuted, MaximumSize = new Size(600, 0) };
    private readonly TextBox _email = new() { Width = 300 };
    private readonly TextBox _shopName = new() { Width = 300 };
    private readonly TextBox _referral = new() { Width = 180, CharacterCasing = CharacterCasing.Upper };

    public SubscriptionForm(LicenseService license)
    {
        _license = license;
        Text = "Subscription — Tow Bill";
        Size = new Size(700, 680);
        MinimumSize = new Size(640, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = Theme.FontUi(9.5f);
        BackColor = Theme.ContentBg;
        MinimizeBox = false;
        MaximizeBox = false;

        var header = Theme.HeaderBar("Subscription", $"{BillingConfig.BasePriceMonthly:C}/month for one seat  ·  {BillingConfig.ExtraSeatPriceMonthly:C}/month each extra seat");

        var card = Theme.Card();
        card.Dock = DockStyle.Fill;
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = Theme.ContentBg };
        body.Controls.Add(card);

        _status.Location = new Point(20, 16);
        _details.Location = new Point(20, 48);
        card.Controls.Add(_status);
        card.Controls.Add(_details);

        _email.Text = license.State.Email;
        _shopName.Text = license.State.ShopName;
        AddField(card, "E-mail", _email, 220);
        AddField(card, "Shop name", _shopName, 256);
        var saveIdentity = Theme.SecondaryButton("Save", 90);
        saveIdentity.Location = new Point(440, 252);
        saveIdentity.Click += (_, _) =>
        {
            _license.SetIdentity(_email.Text, _shopName.Text);
            ShowSnapshot(_license.Snapshot());
        };
        card.Controls.Add(saveIdentity);

        AddField(card, "Referral code", _referral, 306);
        var saveReferral = Theme.SecondaryButton("Use code", 110);
        saveReferral.Location = new Point(320, 302);
        saveReferral.Click += (_, _) =>
        {
            _license.SetPendingReferralCode(_referral.Text);
            ShowSnapshot(_license.Snapshot());
        };
        card.Controls.Add(saveReferral);

        var actions = new FlowLayoutPanel { Location = new Point(20, 360), Size = new Size(600, 50), WrapContents = false };
        var subscribe = Theme.PrimaryButton("Subscribe", 130);
        subscribe.Click += async (_, _) => await RunAsync(() => _license.OpenSubscribeAsync());
        var addSeat = Theme.SecondaryButton("Add seat", 110);
        addSeat.Click += async (_, _) => await RunAsync(() => _license.OpenAddSeatAsync());
        var portal = Theme.SecondaryButton("Manage billing", 150);
        portal.Click += async (_, _) => await RunAsync(() => _license.OpenPortalAsync());
        var refresh = Theme.SecondaryButton("Refresh", 100);
        refresh.Click += async (_, _) => await RunAsync(() => _license.RefreshAsync(_shopName.Text.Trim()));
        foreach (var b in new[] { subscribe, addSeat, portal, refresh })
        {
            b.Margin = new Padding(0, 0, 10, 0);
            actions.Controls.Add(b);
        }
        card.Controls.Add(actions);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Surface };
        var close = Theme.SecondaryButton("Close", 110);
        close.DialogResult = DialogResult.Cancel;
        Theme.AlignRight(bottom, 24, 16, close);
        CancelButton = close;

        Controls.Add(body);
        Controls.Add(bottom);
        Controls.Add(header);
        ShowSnapshot(license.Snapshot());
    }

    private static void AddField(Control card, string label, Control field, int top)
    {
        var l = Theme.MutedLabel(label);
        l.Location = new Point(20, top + 4);
        field.Location = new Point(130, top);
        card.Controls.Add(l);
        card.Controls.Add(field);
    }

    private void ShowSnapshot(LicenseSnapshot s)
    {
        _status.Text = s.Status switch
        {
            LicenseStatus.Trial => "Free trial",
            LicenseStatus.Active => "Subscription active",
            LicenseStatus.Owner => "Owner licence",
            _ => "Locked — subscribe to continue",
        };
        _status.ForeColor = s.CanUseApp ? Theme.Success : Theme.Danger;

        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(s.Message)) lines.Add(s.Message);
        if (s.Status is LicenseStatus.Trial or LicenseStatus.Locked)
            lines.Add($"Trial ends: {s.TrialEndsUtc.ToLocalTime():g}");
        if (s.CurrentPeriodEndUtc is { } periodEnd)
            lines.Add($"Current period ends: {periodEnd.ToLocalTime():g}");
        lines.Add($"Seats: {s.TotalSeats} ({s.ExtraSeats} extra)");
        if (!string.IsNullOrWhiteSpace(s.ReferralCode))
            lines.Add($"Your referral code: {s.ReferralCode}   {s.ReferralLink}");
        lines.Add($"Referrals paid: {s.ReferralPaidCount} of {s.ReferralNeeded}  ·  rewards granted: {s.ReferralRewardsGranted}");
        if (!string.IsNullOrWhiteSpace(s.PendingReferralCode))
            lines.Add("Referral code to send: " + s.PendingReferralCode);
        if (!s.ApiConfigured)
            lines.Add("Billing server is not configured in this build.");
        _details.Text = string.Join(Environment.NewLine, lines);
    }

    private async Task RunAsync(Func<Task> action)
    {
        UseWaitCursor = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Subscription", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }

        ShowSnapshot(_license.Snapshot());
    }
}
