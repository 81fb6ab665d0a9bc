using TowBill.Services;
using TowBill.Ui;

namespace TowBill.Forms;

public sealed class BugReportForm : Form
{
    private readonly TextBox _summary = new() { MaxLength = 200 };
    private readonly TextBox _details = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    private readonly TextBox _replyEmail = new();
    private readonly Button _send;

    public BugReportForm()
    {
        Text = "Report a bug — Tow Bill";
        Size = new Size(620, 560);
        MinimumSize = new Size(520, 480);
        StartPosition = FormStartPosition.CenterParent;
        Font = Theme.FontUi(9.5f);
        BackColor = Theme.ContentBg;
        MinimizeBox = false;
        MaximizeBox = false;

        var header = Theme.HeaderBar("Report a bug", "Tell us what happened; the app version and this PC's name are sent with it.");

        var card = Theme.Card();
        card.Dock = DockStyle.Fill;
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = Theme.ContentBg };
        body.Controls.Add(card);

        var y = 16;
        void Field(string label, Control field, int height)
        {
            var l = Theme.MutedLabel(label);
            l.Location = new Point(20, y);
            field.Location = new Point(20, y + 22);
            field.Height = height;
            card.Controls.Add(l);
            card.Controls.Add(field);
            y += height + 34;
        }
        Field("Summary", _summary, 28);
        Field("What happened? Steps to repeat it", _details, 150);
        Field("Your e-mail for a reply (optional)", _replyEmail, 28);
        card.Resize += (_, _) =>
        {
            foreach (var field in new Control[] { _summary, _details, _replyEmail })
                field.Width = card.ClientSize.Width - 40;
        };

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Surface };
        var cancel = Theme.SecondaryButton("Cancel", 110);
        cancel.DialogResult = DialogResult.Cancel;
        _send = Theme.PrimaryButton("Send report", 140);
        _send.Click += async (_, _) => await SendAsync();
        Theme.AlignRight(bottom, 24, 16, cancel, _send);
        CancelButton = cancel;

        Controls.Add(body);
        Controls.Add(bottom);
        Controls.Add(header);
    }

    private async Task SendAsync()
    {
        if (string.IsNullOrWhiteSpace(_summary.Text))
        {
            MessageBox.Show(this, "Enter a short summary of the problem.", "Report a bug", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _send.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await BugReportService.SendAsync(new BugReportRequest
            {
                Summary = _summary.Text,
                Details = _details.Text,
                ReplyEmail = _replyEmail.Text
            });
        }
        catch (Exception ex)
        {
            // Also where BugReportService.IsConfigured is false: SendAsync says so.
            MessageBox.Show(this, "Could not send the report.\n\n" + ex.Message, "Report a bug", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        finally
        {
            UseWaitCursor = false;
            _send.Enabled = true;
        }

        MessageBox.Show(this, "Report sent. Thank you!", "Report a bug", MessageBoxButtons.OK, MessageBoxIcon.Information);
        DialogResult = DialogResult.OK;
        Close();
    }
}
