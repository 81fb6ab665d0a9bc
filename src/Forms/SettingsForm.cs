/*
 * Shows a modal settings dialog and writes its values back through the application's settings
 * store. The constructor creates the edit controls first, because each card builder positions and
 * adds those same instances, and then calls LoadValues and ReloadLists to fill them. On save,
 * SaveAndImport seeds suggested agencies from the business ZIP, persists every field, refreshes
 * the three lookup lists and imports files from the chosen folder if it exists. _lastSeededZip is
 * shared state: LoadValues reads it from settings, SeedAgenciesIfNeeded changes it only after a
 * successful seed, and Save writes it back.
 */
using TowBill.Models;
using TowBill.Ui;

namespace TowBill.Forms;

public sealed class SettingsForm : Form
{
    /// <summary>
    /// Supplies the settings store and the lookup lists used by this form, and is handed to the
    /// import service on save.
    /// </summary>
    private readonly AppServices _app;
    private readonly TextBox _businessName, _businessAddress, _businessZip, _businessPhone;
    /// <summary>
    /// Holds the ZIP that agencies were last seeded from. It starts empty, is loaded from settings
    /// and is compared against the new ZIP so that re-saving an unchanged ZIP stays silent.
    /// </summary>
    private string _lastSeededZip;
    /// <summary>
    /// The currency fields come from Money(), so they range from 0 to 100000 with two decimals.
    /// </summary>
    private readonly NumericUpDown _truckRate, _driverRate, _secondTruck, _secondDriver, _storageRate;
    /// <summary>
    /// The day counts come from IntNud with whole-number ranges (free days 0–30, abandoned days
    /// 1–365). _admin, _fuel, _gate and _afterHours are currency fields.
    /// </summary>
    private readonly NumericUpDown _admin, _fuel, _gate, _afterHours, _freeCustomer, _freeInsurance, _abandonedDays;
    private readonly CheckBox _requireTitle, _requirePlates, _requireInsurance, _requireId;
    private readonly CheckBox _highlightAbandoned;
    private readonly TextBox _impoundFolder;
    private readonly Label _impoundCount;
    /// <summary>
    /// Remains null unless a save runs an import that returns. Callers can read it after the dialog
    /// closes, and it is not reassigned when the import throws.
    /// </summary>
    public Services.ImpoundImportSummary? LastImportSummary { get; private set; }
    private readonly TextBox _newAgency, _newColor, _newMake;
    private readonly ListBox _agencies, _colors, _makes;
    /// <summary>
    /// Both are assigned in the constructor. SizePage still checks them for null because resize
    /// events can fire while the controls are being built.
    /// </summary>
    private Panel _scrollHost = null!;
    private FlowLayoutPanel _page = null!;

    public SettingsForm(AppServices app)
    {
        _app = app;
        Text = "Settings — Tow Bill";
        Size = new Size(980, 820);
        MinimumSize = new Size(860, 640);
        StartPosition = FormStartPosition.CenterParent;
        Font = Theme.FontUi(9.5f);
        BackColor = Theme.ContentBg;
        MinimizeBox = false;

        // These controls must exist before BuildHeader and the card builders run, because those
        // methods only position and attach them.
        _businessName = new TextBox();
        _businessAddress = new TextBox { Multiline = true, Height = 72, ScrollBars = ScrollBars.None, AcceptsReturn = true, WordWrap = true };
        _businessZip = new TextBox { MaxLength = 10 };
        _businessPhone = new TextBox();
        _lastSeededZip = "";

        _truckRate = Money(); _driverRate = Money(); _secondTruck = Money(); _secondDriver = Money(); _storageRate = Money();
        _admin = Money(); _fuel = Money(); _gate = Money(); _afterHours = Money();
        _freeCustomer = IntNud(0, 30); _freeInsurance = IntNud(0, 30); _abandonedDays = IntNud(1, 365);
        _requireTitle = Check("Require title");
        _requirePlates = Check("Require plates");
        _requireInsurance = Check("Require insurance");
        _requireId = Check("Require ID");
        _highlightAbandoned = Check("Highlight abandoned vehicles on yard board");
        _impoundFolder = new TextBox();
        _impoundCount = new Label { AutoSize = true, ForeColor = Theme.TextMuted, Font = Theme.FontSmall };
        _newAgency = new TextBox(); _newColor = new TextBox(); _newMake = new TextBox();
        _agencies = ListBoxEditor(); _colors = ListBoxEditor(); _makes = ListBoxEditor();

        // The header and the bottom bar are built here but added to Controls after the scroll
        // host.
        var header = BuildHeader();
        var bottom = BuildBottom();

        // Single scroll area — header and buttons stay visible
        _scrollHost = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.ContentBg,
            Padding = new Padding(20)
        };

        // The page grows and shrinks to fit its stacked cards. SizePage sets its width, and the
        // host's AutoScroll supplies scrolling when the cards are taller than the window.
        _page = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(0, 0),
            Padding = new Padding(0, 0, 12, 20),
            BackColor = Theme.ContentBg
        };
        // Cards stack top to bottom in this order, with the impound folder first.
        _page.Controls.Add(BuildImpoundCard());
        _page.Controls.Add(BuildBusinessCard());
        _page.Controls.Add(BuildRatesCard());
        _page.Controls.Add(BuildRulesCard());
        _page.Controls.Add(BuildListsCard());
        _scrollHost.Controls.Add(_page);
        _scrollHost.Resize += (_, _) => SizePage();
        // The Fill panel is added before the docked bottom and header so that those two claim
        // their strips and the scroll area takes the remaining space.
        Controls.Add(_scrollHost);
        Controls.Add(bottom);
        Controls.Add(header);

        // Values load only after every card exists. LoadValues also triggers the first
        // impound-file count.
        LoadValues();
        ReloadLists();
        // The page is sized again once the form is shown, because only then is the host's client
        // width final.
        Shown += (_, _) => SizePage();
    }
    private void SizePage()
    {
        if (_scrollHost == null || _page == null) return;
        // The page is never narrower than 780, so a narrow window scrolls horizontally instead of
        // crushing the cards. For example, a client width of 1000 gives a page of 992 and cards of
        // 976.
        var w = Math.Max(780, _scrollHost.ClientSize.Width - 8);
        _page.Width = w;
        foreach (Control c in _page.Controls)
            c.Width = w - 16;
    }

    private Panel BuildHeader()
    {
        return new Panel
        {
            Dock = DockStyle.Top,
            Height = 78,
            BackColor = Theme.Header,
            Controls =
            {
                new Label { Text = "Settings", ForeColor = Color.White, Font = Theme.FontTitle, AutoSize = true, Location = new Point(24, 14) },
                new Label
                {
                    Text = "v0.3.4  ·  Impound folder is the first card below",
                    ForeColor = Color.FromArgb(250, 204, 21),
                    Font = Theme.FontUi(9f, FontStyle.Bold),
                    AutoSize = true,
                    Location = new Point(26, 48)
                }
            }
        };
    }

    /// <summary>
    /// Cancel closes the dialog through its DialogResult. Save has no DialogResult, so
    /// SaveAndImport decides when to close. Enter triggers Save except inside the multiline address
    /// box, which accepts Return.
    /// </summary>
    private Panel BuildBottom()
    {
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Surface };
        var cancel = Theme.SecondaryButton("Cancel", 110);
        cancel.DialogResult = DialogResult.Cancel;
        var save = Theme.PrimaryButton("Save settings", 140);
        save.Click += (_, _) => SaveAndImport();
        bottom.Controls.AddRange(new Control[] { cancel, save });
        // Buttons are placed on resize and again on Shown, since the panel's width is only final
        // after the form is shown.
        bottom.Resize += (_, _) => LayoutBottom(bottom, save, cancel);
        Shown += (_, _) => LayoutBottom(bottom, save, cancel);
        AcceptButton = save;
        CancelButton = cancel;
        return bottom;
    }

    private void LayoutBottom(Panel bottom, Button save, Button cancel)
    {
        // Right-aligns Cancel and puts Save to its left. With a width of 964, a 110-wide Cancel
        // and a 140-wide Save, Cancel.Left is 830 and Save.Left is 678.
        cancel.Top = save.Top = 16;
        cancel.Left = bottom.ClientSize.Width - cancel.Width - 24;
        save.Left = cancel.Left - save.Width - 12;
    }

    private Control BuildImpoundCard()
    {
        var card = SectionCard("Impound Tracker folder", "Saving settings loads every .imp / .imp911 here onto the yard board",
            Color.FromArgb(220, 38, 38));
        card.Height = 175;
        card.Margin = new Padding(0, 0, 0, 14);

        _impoundFolder.Location = new Point(20, 78);
        _impoundFolder.Size = new Size(620, 30);
        _impoundFolder.Font = Theme.FontUi(10f);
        _impoundFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Every edit rescans the folder, so the count label follows typing and pasting.
        _impoundFolder.TextChanged += (_, _) => UpdateImpoundCount();
        card.Controls.Add(_impoundFolder);

        var browse = Theme.PrimaryButton("Browse…", 120);
        browse.Location = new Point(650, 74);
        browse.Height = 36;
        browse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        browse.Click += (_, _) => BrowseImpoundFolder();
        card.Controls.Add(browse);

        _impoundCount.Location = new Point(20, 118);
        card.Controls.Add(_impoundCount);

        // Keeps Browse pinned 20 px from the right edge and lets the path box fill the gap, but
        // never narrower than 240.
        card.Resize += (_, _) =>
        {
            browse.Left = card.ClientSize.Width - browse.Width - 20;
            _impoundFolder.Width = Math.Max(240, browse.Left - _impoundFolder.Left - 12);
        };

        return card;
    }

    private void BrowseImpoundFolder()
    {
        // The dialog starts at the typed path if it exists, otherwise at the loader's default
        // folder, and falls back to My Documents when that default is null.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select the folder that contains your Impound Tracker .imp files",
            SelectedPath = Directory.Exists(_impoundFolder.Text.Trim())
                ? _impoundFolder.Text.Trim()
                : Services.ImpoundTrackerFileLoader.GetDefaultImpoundFolder()
                  ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _impoundFolder.Text = dialog.SelectedPath;
            // Setting Text raises TextChanged only when the text differs, so this explicit call
            // refreshes the label even when the same folder is picked again.
            UpdateImpoundCount();
        }
    }

    private void UpdateImpoundCount()
    {
        // The directory checks and the file scan can throw, for example on a denied folder. The
        // catch shows the exception message in the label instead of letting it escape.
        try
        {
            var folder = _impoundFolder.Text.Trim();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                _impoundCount.Text = "No folder selected (or folder not found).";
                _impoundCount.ForeColor = Theme.Danger;
                return;
            }

            // Zero files counts as a problem and is shown in the danger colour. Any positive count
            // tells the user that saving will load those files.
            var count = Services.ImpoundTrackerFileLoader.FindImpoundFiles(folder).Length;
            _impoundCount.Text = count == 0
                ? "No .imp / .imp911 files found in this folder."
                : $"Found {count} Impound Tracker file(s) — Save settings to load them onto the yard.";
            _impoundCount.ForeColor = count == 0 ? Theme.Danger : Theme.Success;
        }
        catch (Exception ex)
        {
            _impoundCount.Text = "Could not scan folder: " + ex.Message;
            _impoundCount.ForeColor = Theme.Danger;
        }
    }
    private void SaveAndImport()
    {
        // Seeding runs before Save because it may update _lastSeededZip, and Save writes that value
        // back as LastSeededAgencyZip. Reversing the order would persist the previous seeded ZIP.
        var seedNote = SeedAgenciesIfNeeded();
        Save();
        // Lists are reloaded after saving so that agencies added by seeding appear if the dialog
        // is reused.
        ReloadLists();

        var folder = _impoundFolder.Text.Trim();
        // Import runs only for an existing folder. A blank or missing folder still saves the
        // settings and skips straight to the seed message.
        if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
        {
            UseWaitCursor = true;
            try
            {
                var import = new Services.ImpoundTrackerImportService(_app);
                LastImportSummary = import.ImportFromFolder(folder);
            }
            catch (Exception ex)
            {
                // At this point settings are already saved, so after the warning the dialog still
                // closes with OK and skips the summary message.
                UseWaitCursor = false;
                MessageBox.Show(this,
                    "Folder saved, but import failed:\n" + ex.Message,
                    "Impound Tracker",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            finally
            {
                UseWaitCursor = false;
            }

            // Builds the summary from the import counts. Skipped and failed lines appear only when
            // they are non-zero, at most six error lines are shown, and the icon becomes a warning
            // if anything failed.
            var r = LastImportSummary;
            MessageBox.Show(this,
                $"Settings saved.\n\n" +
                $"Loaded {r.Imported} vehicle(s) from Impound Tracker." +
                (r.Skipped > 0 ? $"\nAlready on the yard: {r.Skipped}." : "") +
                (r.Failed > 0 ? $"\nFailed: {r.Failed}." : "") +
                (r.Errors.Count > 0 ? "\n\n" + string.Join("\n", r.Errors.Take(6)) : "") +
                (string.IsNullOrWhiteSpace(seedNote) ? "" : "\n\n" + seedNote),
                "Impound Tracker",
                MessageBoxButtons.OK,
                r.Failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        else if (!string.IsNullOrWhiteSpace(seedNote))
        {
            MessageBox.Show(this,
                "Settings saved.\n\n" + seedNote,
                "Settings",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>When a valid ZIP is entered, auto-add nearby PDs. A blank ZIP leaves the agency list as it is.</summary>
    private string SeedAgenciesIfNeeded()
    {
        // Returns the note to show the user, or an empty string when there is nothing to report.
        var newRaw = _businessZip.Text.Trim();
        if (string.IsNullOrWhiteSpace(newRaw))
            return ""; // allow blank — do not clear existing agencies

        // NormalizeZip yields null for text it cannot accept. The raw input is echoed in the note
        // so the user sees what was rejected.
        var newZip = Services.ZipLocationService.NormalizeZip(newRaw);
        if (newZip == null)
            return "ZIP “" + newRaw + "” isn’t a valid 5-digit ZIP — agency list was not updated.";

        // A count of zero means the ZIP data is not available. LoadError is shown when present,
        // otherwise a generic message is used.
        if (Services.ZipLocationService.LoadedCount == 0)
            return (string.IsNullOrWhiteSpace(Services.ZipLocationService.LoadError)
                ? "ZIP database failed to load."
                : Services.ZipLocationService.LoadError) + " Agency list was not updated.";

        // The previous ZIP is normalized the same way as the new one so that the equality check
        // below compares like with like.
        var previousSeeded = Services.ZipLocationService.NormalizeZip(_lastSeededZip);
        var added = new Services.AgencySeedService(_app.Lookups).SeedFromZip(newZip, out var location);
        // A negative count or a null location both mean the ZIP lookup failed. _lastSeededZip is left
        // untouched in that case, so the last good seeded ZIP stays on record.
        if (added < 0 || location == null)
            return "ZIP " + newZip + " wasn’t found in the ZIP database — agency list was not updated.";

        // Updated only after a successful lookup. Save then persists this new value as the last
        // seeded ZIP.
        _lastSeededZip = newZip;

        // When nothing was added, a changed ZIP is reported as already covered. Re-saving the same
        // ZIP returns an empty note and so shows no message.
        if (added == 0)
        {
            if (!string.Equals(previousSeeded, newZip, StringComparison.Ordinal))
                return "Agency suggestions for " + location.Value.County + " County were already on your list.";
            return "";
        }

        var cities = Services.ZipLocationService.GetNearbyCitiesInCounty(newZip, 20);
        // The city list appears only when more than one city comes back. It shows at most six
        // names, with an ellipsis when there are more; for example, eight cities show the first
        // six followed by "…".
        var cityList = cities.Count > 1
            ? " including " + string.Join(", ", cities.Take(6)) + (cities.Count > 6 ? "…" : "")
            : "";
        return $"Added {added} suggested agency(ies) for {location.Value.County} County, {location.Value.State}{cityList}.";
    }
    private Control BuildBusinessCard()
    {
        // Fields use fixed vertical positions. The multiline address (height 72 at top 120) ends
        // before the ZIP row at 210, and the hint label sits between ZIP and Phone.
        var card = SectionCard("Business", "Printed on invoices and receipts", Color.FromArgb(37, 99, 235));
        card.Height = 330;
        card.Margin = new Padding(0, 0, 0, 14);

        PlaceField(card, "Business name", _businessName, 78, 420);
        PlaceField(card, "Address", _businessAddress, 120, 560);
        PlaceField(card, "ZIP", _businessZip, 210, 140);
        card.Controls.Add(new Label
        {
            Text = "Used to suggest local police agencies — we'll add PDs for towns in your county, plus sheriff / state police. You can edit the list anytime.",
            ForeColor = Theme.TextMuted,
            Font = Theme.FontSmall,
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Location = new Point(150, 238)
        });
        PlaceField(card, "Phone", _businessPhone, 280, 280);
        return card;
    }

    private Control BuildRatesCard()
    {
        // The rate fields sit in a bordered inner panel with its own scroll bars. A four-column
        // grid holds label and field pairs, with labels in columns 0 and 2.
        var card = SectionCard("Rates", "Scroll inside this card if needed — all rate fields are here",
            Color.FromArgb(22, 163, 74));
        card.Height = 420;
        card.Margin = new Padding(0, 0, 0, 14);

        var ratesScroll = new Panel
        {
            Location = new Point(16, 72),
            Size = new Size(720, 330),
            AutoScroll = true,
            BackColor = Color.White,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            BorderStyle = BorderStyle.FixedSingle
        };

        var grid = new TableLayoutPanel
        {
            ColumnCount = 4,
            AutoSize = true,
            Location = new Point(8, 8),
            Padding = new Padding(4)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        AddRate(grid, "Truck / hr", _truckRate, 0, 0); AddRate(grid, "Driver / hr", _driverRate, 2, 0);
        AddRate(grid, "2nd truck", _secondTruck, 0, 1); AddRate(grid, "2nd driver", _secondDriver, 2, 1);
        AddRate(grid, "Storage / day", _storageRate, 0, 2); AddRate(grid, "After hours", _afterHours, 2, 2);
        AddRate(grid, "Admin", _admin, 0, 3); AddRate(grid, "Fuel", _fuel, 2, 3);
        AddRate(grid, "Gate", _gate, 0, 4); AddRate(grid, "Abandoned days", _abandonedDays, 2, 4);
        AddRate(grid, "Free days (customer)", _freeCustomer, 0, 5); AddRate(grid, "Free days (insurance)", _freeInsurance, 2, 5);

        ratesScroll.Controls.Add(grid);
        card.Controls.Add(ratesScroll);
        // Keeps the inner panel filling the card, but never smaller than 400 by 200.
        card.Resize += (_, _) =>
        {
            ratesScroll.Width = Math.Max(400, card.ClientSize.Width - 32);
            ratesScroll.Height = Math.Max(200, card.ClientSize.Height - 88);
        };
        // Focusing on hover lets the mouse wheel scroll the inner rate panel rather than whichever
        // control held focus.
        ratesScroll.MouseEnter += (_, _) => ratesScroll.Focus();
        return card;
    }

    private Control BuildRulesCard()
    {
        var card = SectionCard("Release rules", "What staff must collect before release", Color.FromArgb(124, 58, 237));
        card.Height = 220;
        card.Margin = new Padding(0, 0, 0, 14);

        var flow = new FlowLayoutPanel { Location = new Point(20, 78), Size = new Size(700, 80), WrapContents = true };
        foreach (var check in new[] { _requireTitle, _requirePlates, _requireInsurance, _requireId })
        {
            check.Margin = new Padding(0, 0, 20, 10);
            flow.Controls.Add(check);
        }
        card.Controls.Add(flow);
        _highlightAbandoned.Location = new Point(20, 165);
        card.Controls.Add(_highlightAbandoned);
        return card;
    }

    private Control BuildListsCard()
    {
        var card = SectionCard("Lists", "Agencies, colors, and makes", Color.FromArgb(234, 88, 12));
        // Sized for three stacked editors of 176 px plus margins. The stack does not scroll, so
        // the card height must fit all three.
        card.Height = 680;
        card.Margin = new Padding(0, 0, 0, 14);

        var stack = new FlowLayoutPanel
        {
            Location = new Point(20, 78),
            Size = new Size(720, 580),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        stack.Controls.Add(BuildListEditor("Agencies", _agencies, _newAgency, "agency"));
        stack.Controls.Add(BuildListEditor("Colors", _colors, _newColor, "color"));
        stack.Controls.Add(BuildListEditor("Makes", _makes, _newMake, "make"));
        card.Controls.Add(stack);
        card.Resize += (_, _) =>
        {
            stack.Width = Math.Max(400, card.ClientSize.Width - 40);
            stack.Height = Math.Max(200, card.ClientSize.Height - 96);
            // Widening each editor raises that editor's own Resize handler, which then lays out
            // its list, input box and buttons.
            foreach (Control child in stack.Controls)
                child.Width = stack.ClientSize.Width - 8;
        };
        return card;
    }

    /// <summary>
    /// Builds one editor around a list box and input box passed in from the form. The category
    /// string selects which lookup list Add, Remove and Fill operate on.
    /// </summary>
    private Control BuildListEditor(string title, ListBox list, TextBox input, string category)
    {
        var panel = new Panel
        {
            Width = 700,
            Height = 176,
            Margin = new Padding(0, 0, 0, 14),
            BackColor = Color.FromArgb(248, 250, 252),
            Padding = new Padding(0)
        };
        panel.Controls.Add(new Label { Text = title, Font = Theme.FontUi(10f, FontStyle.Bold), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(14, 12) });
        list.Location = new Point(14, 38);
        list.Size = new Size(672, 72);
        list.BorderStyle = BorderStyle.FixedSingle;
        list.IntegralHeight = false;
        list.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        input.Location = new Point(14, 124);
        input.Size = new Size(300, 34);
        input.Font = Theme.FontUi(10f);
        var add = Theme.PrimaryButton("Add", 96);
        add.Location = new Point(326, 122);
        add.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        add.Click += (_, _) =>
        {
            // Whitespace-only input is ignored. Other text is passed to the lookup store as typed,
            // untrimmed.
            if (string.IsNullOrWhiteSpace(input.Text))
                return;
            // After an add or remove, all three lists are reloaded rather than just this one.
            _app.Lookups.Add(category, input.Text);
            input.Clear();
            ReloadLists();
        };
        var remove = Theme.SecondaryButton("Remove", 110);
        remove.Location = new Point(432, 122);
        remove.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        remove.Click += (_, _) =>
        {
            // Nothing happens unless a string item is selected.
            if (list.SelectedItem is string item) { _app.Lookups.Remove(category, item); ReloadLists(); }
        };
        // Right-aligns Remove and places Add beside it. The input box takes the remaining width,
        // with a minimum of 140, and the list width has a minimum of 200.
        panel.Resize += (_, _) =>
        {
            list.Width = Math.Max(200, panel.ClientSize.Width - 28);
            remove.Top = add.Top = 122;
            input.Top = 124;
            remove.Left = panel.ClientSize.Width - remove.Width - 14;
            add.Left = remove.Left - add.Width - 10;
            input.Width = Math.Max(140, add.Left - input.Left - 10);
        };
        panel.Controls.AddRange(new Control[] { list, input, add, remove });
        return panel;
    }

    /// <summary>
    /// Labels sit at x 20 and fields at x 150. Fields are raised 2 px so their text lines up with
    /// the label.
    /// </summary>
    private static void PlaceField(Control card, string label, Control field, int top, int width)
    {
        card.Controls.Add(new Label { Text = label, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(20, top) });
        field.Location = new Point(150, top - 2);
        field.Width = width;
        field.Font = Theme.FontUi(10f);
        card.Controls.Add(field);
    }

    private static void AddRate(TableLayoutPanel grid, string label, Control control, int column, int row)
    {
        // Rows are created on demand at 42 px each. The first call for row 5, for example, adds
        // rows until RowCount reaches 6.
        while (grid.RowCount <= row) { grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); grid.RowCount++; }
        grid.Controls.Add(new Label { Text = label, ForeColor = Theme.TextMuted, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, column, row);
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(0, 4, 12, 4);
        // The field goes in the column right after its label, so a label in column 2 has its field
        // in column 3.
        grid.Controls.Add(control, column + 1, row);
    }

    /// <summary>
    /// Each card paints a rounded border and a 6-pixel accent stripe down its left edge on every
    /// repaint. The initial width of 900 is replaced by SizePage.
    /// </summary>
    private static Panel SectionCard(string title, string detail, Color accent)
    {
        var card = new Panel { BackColor = Theme.Surface, Padding = new Padding(0), Width = 900 };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(Theme.Border);
            using var path = Theme.RoundRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 12);
            e.Graphics.DrawPath(pen, path);
            using var accentBrush = new SolidBrush(accent);
            e.Graphics.FillRectangle(accentBrush, 0, 0, 6, card.Height);
        };
        card.Controls.Add(new Label { Text = title, Font = Theme.FontUi(13f, FontStyle.Bold), ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point(20, 16) });
        card.Controls.Add(new Label { Text = detail, Font = Theme.FontSmall, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(20, 42) });
        return card;
    }

    private void ReloadLists()
    {
        Fill(_agencies, "agency");
        Fill(_colors, "color");
        Fill(_makes, "make");
    }

    private void Fill(ListBox list, string category)
    {
        // Selection is remembered by text, because clearing the list loses the selected index. If
        // the item no longer exists after reload, nothing is selected.
        var previous = list.SelectedItem as string;
        // BeginUpdate and EndUpdate suppress repainting while the list is cleared and refilled.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var item in _app.Lookups.Get(category)) list.Items.Add(item);
        list.EndUpdate();
        if (previous != null)
        {
            var index = list.Items.IndexOf(previous);
            if (index >= 0) list.SelectedIndex = index;
        }
    }

    private void LoadValues()
    {
        var settings = _app.Settings.Get();
        _businessName.Text = settings.BusinessName;
        _businessAddress.Text = settings.BusinessAddress;
        _businessZip.Text = settings.BusinessZip;
        _lastSeededZip = settings.LastSeededAgencyZip;
        _businessPhone.Text = settings.BusinessPhone;
        // Values are clamped because assigning a NumericUpDown Value outside its Minimum and
        // Maximum throws. A stored value out of range is shown at the nearest limit instead.
        _truckRate.Value = Clamp(_truckRate, settings.TruckRate);
        _driverRate.Value = Clamp(_driverRate, settings.DriverRate);
        _secondTruck.Value = Clamp(_secondTruck, settings.SecondTruckFee);
        _secondDriver.Value = Clamp(_secondDriver, settings.SecondDriverFee);
        _storageRate.Value = Clamp(_storageRate, settings.StorageRate);
        _admin.Value = Clamp(_admin, settings.AdminFee);
        _fuel.Value = Clamp(_fuel, settings.FuelSurcharge);
        _gate.Value = Clamp(_gate, settings.GateFee);
        _afterHours.Value = Clamp(_afterHours, settings.AfterHoursFee);
        _freeCustomer.Value = Clamp(_freeCustomer, settings.FreeStorageDaysCustomer);
        _freeInsurance.Value = Clamp(_freeInsurance, settings.FreeStorageDaysInsurance);
        _abandonedDays.Value = Clamp(_abandonedDays, settings.AbandonedDays);
        _requireTitle.Checked = settings.RequireTitle;
        _requirePlates.Checked = settings.RequirePlates;
        _requireInsurance.Checked = settings.RequireInsurance;
        _requireId.Checked = settings.RequireId;
        _highlightAbandoned.Checked = settings.HighlightAbandonedOnBoard;
        // An empty stored folder falls back to the loader's default folder, or to an empty box
        // when that default is null.
        _impoundFolder.Text = !string.IsNullOrWhiteSpace(settings.ImpoundTrackerFolder)
            ? settings.ImpoundTrackerFolder
            : (Services.ImpoundTrackerFileLoader.GetDefaultImpoundFolder() ?? "");
        // Called explicitly so the count label reflects the folder as loaded.
        UpdateImpoundCount();
    }

    private void Save()
    {
        // A ZIP that normalizes is saved in normalized form. Otherwise the trimmed text is saved
        // as typed, so an invalid ZIP is still kept.
        var businessZip = Services.ZipLocationService.NormalizeZip(_businessZip.Text) ?? _businessZip.Text.Trim();
        _app.Settings.Save(new AppSettings
        {
            BusinessName = _businessName.Text.Trim(),
            BusinessAddress = _businessAddress.Text.Trim(),
            BusinessZip = businessZip,
            BusinessPhone = _businessPhone.Text.Trim(),
            LastSeededAgencyZip = Services.ZipLocationService.NormalizeZip(_lastSeededZip) ?? "",
            TruckRate = _truckRate.Value,
            DriverRate = _driverRate.Value,
            SecondTruckFee = _secondTruck.Value,
            SecondDriverFee = _secondDriver.Value,
            StorageRate = _storageRate.Value,
            AdminFee = _admin.Value,
            FuelSurcharge = _fuel.Value,
            GateFee = _gate.Value,
            AfterHoursFee = _afterHours.Value,
            FreeStorageDaysCustomer = (int)_freeCustomer.Value,
            FreeStorageDaysInsurance = (int)_freeInsurance.Value,
            AbandonedDays = (int)_abandonedDays.Value,
            RequireTitle = _requireTitle.Checked,
            RequirePlates = _requirePlates.Checked,
            RequireInsurance = _requireInsurance.Checked,
            RequireId = _requireId.Checked,
            HighlightAbandonedOnBoard = _highlightAbandoned.Checked,
            ImpoundTrackerFolder = _impoundFolder.Text.Trim()
        });
    }

    private static ListBox ListBoxEditor() => new() { IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, Font = Theme.FontUi(9.5f) };
    private static CheckBox Check(string text) => new() { Text = text, AutoSize = true, Font = Theme.FontUi(9.5f) };
    private static NumericUpDown Money() => new() { DecimalPlaces = 2, Maximum = 100000, Minimum = 0, ThousandsSeparator = true, Width = 140 };
    private static NumericUpDown IntNud(int min, int max) => new() { Minimum = min, Maximum = max, Width = 140 };
    /// <summary>
    /// Pins a value to the control's range. For a Money field, 150000 becomes 100000 and -5 becomes
    /// 0; for abandoned days, 0 becomes 1.
    /// </summary>
    private static decimal Clamp(NumericUpDown nud, decimal value) => Math.Min(nud.Maximum, Math.Max(nud.Minimum, value));
}
