using TowBill.Billing;
using TowBill.Models;
using TowBill.Services;
using TowBill.Ui;

namespace TowBill.Forms;

/// <summary>The yard board: every vehicle on the lot, with the way into cases, settings and reports.</summary>
public sealed class MainForm : Form
{
    private readonly AppServices _app;
    private readonly LicenseService _license;
    private readonly TextBox _search = new() { Width = 220 };
    private readonly ComboBox _statusFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly CheckBox _showAll = new() { Text = "Show released, picked up and scrapped", AutoSize = true };
    private readonly DataGridView _grid = new();
    private readonly Label _count = Theme.HeaderSubtitle("");

    public MainForm(AppServices app, LicenseService license)
    {
        _app = app;
        _license = license;
        Text = "Yard board — Tow Bill";
        Size = new Size(1240, 760);
        MinimumSize = new Size(980, 560);
        StartPosition = FormStartPosition.CenterScreen;
        Font = Theme.FontUi(9.5f);
        BackColor = Theme.ContentBg;

        _statusFilter.Items.Add("All statuses");
        foreach (var status in Enum.GetValues<CaseStatus>()) _statusFilter.Items.Add(CaseWorkflow.StatusLabel(status));
        _statusFilter.SelectedIndex = 0;

        BuildGrid();
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 20), BackColor = Theme.ContentBg };
        host.Controls.Add(_grid);
        Controls.Add(host);
        Controls.Add(BuildToolbar());
        Controls.Add(BuildHeader());

        _search.TextChanged += (_, _) => ReloadBoard();
        _statusFilter.SelectedIndexChanged += (_, _) => ReloadBoard();
        _showAll.CheckedChanged += (_, _) => ReloadBoard();
        ReloadBoard();

        Shown += async (_, _) =>
        {
            var update = await UpdateChecker.CheckAsync();
            if (update is not null) UpdateChecker.PromptIfAvailable(this, update);
        };
    }

    private Panel BuildHeader()
    {
        var header = Theme.HeaderBar("Yard board");
        header.Controls.Add(_count);

        var settings = Theme.SecondaryButton("Settings", 110);
        settings.Click += (_, _) => OpenSettings();
        var subscription = Theme.SecondaryButton("Subscription", 130);
        subscription.Click += (_, _) =>
        {
            using var dialog = new SubscriptionForm(_license);
            dialog.ShowDialog(this);
        };
        var bug = Theme.SecondaryButton("Report a bug", 130);
        bug.Click += (_, _) =>
        {
            using var dialog = new BugReportForm();
            dialog.ShowDialog(this);
        };
        Theme.AlignRight(header, 24, 20, settings, subscription, bug);
        return header;
    }

    private Panel BuildToolbar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.ContentBg };
        var search = Theme.MutedLabel("Search");
        search.Location = new Point(20, 23);
        _search.Location = new Point(80, 19);
        _statusFilter.Location = new Point(312, 19);
        _showAll.Location = new Point(496, 21);
        bar.Controls.AddRange(new Control[] { search, _search, _statusFilter, _showAll });

        var newCase = Theme.PrimaryButton("New case", 120);
        newCase.Click += (_, _) => OpenCase(null);
        var open = Theme.SecondaryButton("Open", 90);
        open.Click += (_, _) => OpenSelected();
        var report = Theme.SecondaryButton("Abandoned report", 160);
        report.Click += (_, _) => AbandonedReport();
        Theme.AlignRight(bar, 20, 13, newCase, open, report);
        return bar;
    }

    private void BuildGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Theme.Surface;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.ContentBg;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextPrimary;
        _grid.ColumnHeadersDefaultCellStyle.Font = Theme.FontUi(9f, FontStyle.Bold);
        _grid.ColumnHeadersHeight = 34;
        _grid.RowTemplate.Height = 30;
        _grid.DefaultCellStyle.SelectionBackColor = Theme.Accent;
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;

        void Column(string header, float weight, bool right = false)
        {
            var index = _grid.Columns.Add("c" + _grid.Columns.Count, header);
            _grid.Columns[index].FillWeight = weight;
            if (right) _grid.Columns[index].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }

        Column("Case #", 100); Column("Vehicle", 150); Column("VIN", 150); Column("Color", 60);
        Column("Lot spot", 60); Column("Agency", 110); Column("Status", 90); Column("Days", 45, true);
        Column("Charges", 75, true); Column("Paid", 75, true); Column("Balance", 75, true);

        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0) OpenSelected();
        };
    }

    private void ReloadBoard()
    {
        var settings = _app.Settings.Get();
        CaseStatus? filter = _statusFilter.SelectedIndex > 0 ? (CaseStatus)(_statusFilter.SelectedIndex - 1) : null;
        var cases = _app.Cases.GetBoardCases(_search.Text, filter, onLotOnly: filter is null && !_showAll.Checked);

        _grid.Rows.Clear();
        foreach (var c in cases)
        {
            var index = _grid.Rows.Add(c.CaseNumber, c.VehicleLabel, c.Vin, c.Color, c.LotSpot, c.Agency,
                CaseWorkflow.StatusLabel(c.Status), c.DaysOnLot, c.ChargesTotal.ToString("C"),
                c.PaidTotal.ToString("C"), c.Balance.ToString("C"));
            var row = _grid.Rows[index];
            row.Tag = c.Id;
            if (settings.HighlightAbandonedOnBoard && c.IsAbandonedFlagged)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(254, 226, 226);
                row.DefaultCellStyle.ForeColor = Color.FromArgb(153, 27, 27);
            }
        }

        _count.Text = $"{cases.Count} vehicle(s)  ·  {settings.BusinessName}";
    }

    private void OpenSelected()
    {
        if (_grid.CurrentRow?.Tag is not long id)
        {
            MessageBox.Show(this, "Select a vehicle first.", "Tow Bill", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        OpenCase(id);
    }

    private void OpenCase(long? id)
    {
        using (var form = new CaseForm(_app, id))
            form.ShowDialog(this);
        ReloadBoard();
    }

    private void OpenSettings()
    {
        using var form = new SettingsForm(_app);
        if (form.ShowDialog(this) == DialogResult.OK) ReloadBoard();
    }

    private void AbandonedReport()
    {
        var settings = _app.Settings.Get();
        var cases = _app.Cases.GetAbandonedCandidates(settings);
        var path = FileDialogs.PromptSavePdf(this, $"Abandoned_{DateTime.Now:yyyyMMdd_HHmmss}.pdf", "Save abandoned vehicle report");
        if (path is null) return;
        PrintService.CreateAbandonedReportPdf(cases, settings, path);
        PrintService.OpenPdf(path);
    }
}
