    /*
     * Edits one towed-vehicle case in a Windows Forms window. The constructor either loads the
     * case by id or builds an unsaved one, lays out the cards, fills the lookup lists and copies
     * the case into the controls, and only then wires the recalculation handlers. The field _case
     * is the shared working model: ApplyToCase copies every control back into it at the start of
     * each fee recalculation, save, status change and side action, so the controls stay the source
     * of truth. Photo, payment, file and print actions first pass through
     * EnsureSavedForSideActions so the case has a stored id. After each store write the form
     * reloads the case, fees, activity and photos from the services.
     */
    using System.Drawing.Drawing2D;
    using TowBill.Models;
    using TowBill.Services;
    using TowBill.Ui;

    namespace TowBill.Forms;

    public sealed class CaseForm : Form
    {
        /// <summary>
        /// Service hub used for cases, documents, lookups, settings and VIN decoding; set once in
        /// the constructor.
        /// </summary>
        private readonly AppServices _app;
        /// <summary>
        /// Working copy of the case; Id 0 means it has not been inserted yet. ReloadCase swaps in a
        /// fresh object from the store after writes, so any code holding the earlier object would
        /// see stale values.
        /// </summary>
        private VehicleCase _case;
        /// <summary>
        /// True only for a form opened without an id, until the first successful insert; it decides
        /// whether the delete button shows and where the balance label sits.
        /// </summary>
        private bool _isNew;

        private readonly TextBox _caseNumber = new();
        private readonly ComboBox _status = new();
        private readonly ComboBox _hold = new();
        private readonly ComboBox _payType = new();
        private readonly TextBox _vin = new();
        /// <summary>
        /// Fixed drop-down list filled from next year down to 1980, so BindFromCase appends a
        /// stored year outside that range before selecting it.
        /// </summary>
        private readonly ComboBox _year = new();
        private readonly ComboBox _make = new();
        private readonly ComboBox _model = new();
        private readonly ComboBox _color = new();
        private readonly TextBox _lotSpot = new();
        private readonly DateTimePicker _towDate = new() { Format = DateTimePickerFormat.Short };
        private readonly DateTimePicker _storageStart = new() { Format = DateTimePickerFormat.Short };
        /// <summary>
        /// The picker's check box means the case has a pick-up time; unchecked stands for no date,
        /// and ApplyToCase then ignores Value.
        /// </summary>
        private readonly DateTimePicker _pickedUpAt = new()
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "MM/dd/yyyy h:mm tt",
            ShowCheckBox = true,
            Checked = false
        };
        /// <summary>
        /// Same convention as the pick-up picker, for the scrapped time.
        /// </summary>
        private readonly DateTimePicker _scrappedAt = new()
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "MM/dd/yyyy h:mm tt",
            ShowCheckBox = true,
            Checked = false
        };
        private readonly TextBox _towLocation = new();
        private readonly ComboBox _agency = new();
        private readonly TextBox _policeReport = new();
        private readonly TextBox _ownerName = new();
        private readonly TextBox _ownerPhone = new();
        private readonly TextBox _claim = new();
        /// <summary>
        /// Hours run from 0 to 24 in half-hour steps; BindFromCase clamps stored values into this
        /// range before setting Value.
        /// </summary>
        private readonly NumericUpDown _truckHours = new() { Minimum = 0, Maximum = 24, DecimalPlaces = 1, Increment = 0.5M };
        private readonly NumericUpDown _driverHours = new() { Minimum = 0, Maximum = 24, DecimalPlaces = 1, Increment = 0.5M };
        private readonly CheckBox _secondTruck = new() { Text = "Second truck", AutoSize = true };
        private readonly CheckBox _secondDriver = new() { Text = "Second driver", AutoSize = true };
        private readonly CheckBox _afterHours = new() { Text = "After hours", AutoSize = true };
        private readonly CheckBox _adminFee = new() { Text = "Admin fee", AutoSize = true };
        private readonly CheckBox _fuel = new() { Text = "Fuel surcharge", AutoSize = true };
        private readonly CheckBox _gate = new() { Text = "Gate fee", AutoSize = true };
        /// <summary>
        /// Discount amount from 0 to 100000 with cents; clamped on bind like the hour spinners.
        /// </summary>
        private readonly NumericUpDown _discount = new() { Minimum = 0, Maximum = 100000, DecimalPlaces = 2 };
        private readonly TextBox _notes = new()
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical
        };
        private readonly CheckBox _docTitle = new() { Text = "Title received", AutoSize = true };
        private readonly CheckBox _docPlates = new() { Text = "Plates received", AutoSize = true };
        private readonly CheckBox _docInsurance = new() { Text = "Insurance received", AutoSize = true };
        private readonly CheckBox _docId = new() { Text = "ID received", AutoSize = true };
        /// <summary>
        /// Trimmed into ReleaseOverrideReason. The on-screen hint ties it to missing release
        /// documents, and CaseWorkflow.CanRelease receives the case with this value filled in.
        /// </summary>
        private readonly TextBox _overrideReason = new();
        /// <summary>
        /// Filled by RecalculateFees with one padded line per fee.
        /// </summary>
        private readonly ListBox _feeLines = new();
        /// <summary>
        /// Fixed 600 by 72 box, sized in BuildFeesCard, that holds the four totals lines separated
        /// by \r\n.
        /// </summary>
        private readonly Label _feeTotals = new() { AutoSize = false };
        /// <summary>
        /// Filled by ReloadActivity; left empty for an unsaved case.
        /// </summary>
        private readonly ListBox _activity = new();
        private readonly Label _balanceLabel = new();
        /// <summary>
        /// Holds the clickable status steps that UpdateStatusStepper rebuilds.
        /// </summary>
        private readonly FlowLayoutPanel _statusStepper = new();
        /// <summary>
        /// Holds one thumbnail panel per photo; each panel's Tag is its CaseDocument.
        /// </summary>
        private readonly FlowLayoutPanel _photoStrip = new();
        private readonly Label _photoHint = new();
        private readonly PictureBox _heroPhoto = new();
        /// <summary>
        /// Photo that Open and Remove act on; every ReloadPhotos resets it to the first photo, or
        /// to null when there are none.
        /// </summary>
        private CaseDocument? _selectedPhoto;
        /// <summary>
        /// Assigned in BuildUi, which the constructor runs before anything reads it.
        /// </summary>
        private Button _btnDelete = null!;
        private readonly Label _vehicleTitle = new();
        private readonly Label _vehicleMeta = new();

        /// <summary>
        /// Builds the form for an existing case when caseId is given, or for an unsaved new one
        /// when it is null; an id the store cannot find throws instead of opening an empty form.
        /// The calls after the window settings run in a fixed order. Lookups must be in the combos
        /// before BindFromCase selects indexes and text. WireRecalc attaches its handlers only
        /// after binding, so binding fires none of them, and RecalculateFees is then called once by
        /// hand.
        /// </summary>
        public CaseForm(AppServices app, long? caseId)
        {
            _app = app;
            _isNew = caseId is null;
            _case = caseId is { } id
                ? (app.Cases.GetById(id) ?? throw new InvalidOperationException($"Case not found for id {id}."))
                : CreateNewCase();

            // The title shows the case number only for a stored case; Save rewrites it after
            // inserting.
            Text = _isNew ? "New case — Tow Bill" : $"Case {_case.CaseNumber} — Tow Bill";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1180, 780);
            MinimumSize = new Size(1000, 700);
            Font = new Font("Segoe UI", 9.5F);
            BackColor = Theme.PageBg;

            BuildUi();
            LoadLookups();
            BindFromCase();
            WireRecalc();
            RecalculateFees();
            UpdateStatusStepper();
            ReloadPhotos();
            // Activity is read only for stored cases; ReloadPhotos handles the unsaved case itself
            // by showing a hint.
            if (!_isNew) ReloadActivity();
        }

        /// <summary>
        /// Builds the in-memory model for a new case: the next case number, today's tow and storage
        /// dates, one truck hour and one driver hour, customer pay, and the three optional fees
        /// off. Nothing is inserted here, and the rest of the form treats Id 0 as unsaved.
        /// </summary>
        private VehicleCase CreateNewCase()
        {
            return new VehicleCase
            {
                CaseNumber = _app.Cases.NextCaseNumber(),
                Status = CaseStatus.OnLot,
                TowDate = DateTime.Today,
                StorageStartDate = DateTime.Today,
                TruckHours = 1,
                DriverHours = 1,
                PayType = PayType.CustomerPay,
                ApplyAdminFee = false,
                ApplyFuelSurcharge = false,
                ApplyGateFee = false
            };
        }

        /// <summary>
        /// Builds three docked regions: the action bar at the bottom, the vehicle banner at the
        /// top, and a main area. The main area is split into a fixed 456-pixel left column
        /// (identity and progress cards) and a right column that fills the rest (fees, actions,
        /// release and activity cards).
        /// </summary>
        private void BuildUi()
        {
            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 72,
                BackColor = Theme.Header,
                Padding = new Padding(20, 16, 20, 16)
            };

            _balanceLabel.AutoSize = true;
            _balanceLabel.Font = Theme.FontUi(13F, FontStyle.Bold);
            _balanceLabel.ForeColor = Theme.TextOnDark;
            _balanceLabel.Location = new Point(20, 22);

            _btnDelete = Theme.DangerButton("Delete case", 118);
            _btnDelete.Location = new Point(20, 16);
            // Hidden for an unsaved case; Save shows it after the first insert.
            _btnDelete.Visible = !_isNew;
            _btnDelete.Click += (_, _) => DeleteCase();

            var btnSave = Theme.PrimaryButton("Save", 100);
            btnSave.Anchor = AnchorStyles.Right;
            btnSave.Click += (_, _) => Save(close: false);

            var btnInvoice = Theme.SecondaryButton("Invoice", 110);
            btnInvoice.Anchor = AnchorStyles.Right;
            btnInvoice.Click += (_, _) => PrintInvoice();

            var btnPay = Theme.PrimaryButton("Take payment", 150);
            btnPay.Anchor = AnchorStyles.Right;
            btnPay.Click += (_, _) => OpenPayment();

            bottom.Controls.Add(_balanceLabel);
            bottom.Controls.Add(_btnDelete);
            bottom.Controls.Add(btnSave);
            bottom.Controls.Add(btnInvoice);
            bottom.Controls.Add(btnPay);
            // Right-aligns the three action buttons from the bar's right edge, with a 20-pixel
            // margin and 10 pixels between them. For a bar 1164 wide and buttons 150, 110 and 100
            // wide, Take payment starts at 994, Invoice at 874 and Save at 764.
            bottom.Resize += (_, _) =>
            {
                btnPay.Top = 16;
                btnInvoice.Top = 16;
                btnSave.Top = 16;
                btnPay.Left = bottom.ClientSize.Width - btnPay.Width - 20;
                btnInvoice.Left = btnPay.Left - btnInvoice.Width - 10;
                btnSave.Left = btnInvoice.Left - btnSave.Width - 10;
                PositionBalanceLabel();
            };
            // The Resize handler only covers later size changes, so the label is placed once here.
            PositionBalanceLabel();

            var vehicleBanner = BuildVehicleBanner();

            var mainArea = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.ContentBg
            };

            var leftPanel = new Panel
            {
                Dock = DockStyle.Left,
                Width = 456,
                BackColor = Theme.ContentBg,
                Padding = new Padding(24, 20, 12, 24)
            };
            leftPanel.Controls.Add(BuildStackedScroll(
                BuildIdentityCard(),
                BuildStatusCard()));

            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.ContentBg,
                Padding = new Padding(12, 20, 24, 24)
            };
            rightPanel.Controls.Add(BuildStackedScroll(
                BuildFeesCard(),
                BuildActionsCard(),
                BuildReleaseCard(),
                BuildActivityCard()));

            // WinForms docks controls starting from the last one added, so the Left panel, and
            // then the Bottom and Top bars, claim their edges before the Fill panels take what is
            // left. Adding them in the other order would let a Fill panel lie under the
            // edge-docked ones.
            mainArea.Controls.Add(rightPanel);
            mainArea.Controls.Add(leftPanel);

            Controls.Add(mainArea);
            Controls.Add(vehicleBanner);
            Controls.Add(bottom);
        }

        /// <summary>
        /// Wraps the cards in one host panel inside an auto-scrolling panel and lays them out by
        /// hand. LayoutCards runs on every Resize and once the handle exists; it sets each card to
        /// the host width and places the cards top to bottom with a 20-pixel gap.
        /// </summary>
        private static Panel BuildStackedScroll(params Control[] cards)
        {
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Theme.ContentBg
            };

            // Declared before the local function so LayoutCards can capture it; the null check
            // covers a call made before the assignment.
            Panel? host = null;

            void LayoutCards()
            {
                if (host is null) return;
                // Width follows the visible area less 8 pixels but never drops below 360, so a
                // narrow window scrolls sideways rather than squeezing the cards.
                var w = Math.Max(360, scroll.ClientSize.Width - 8);
                host.Width = w;
                var top = 0;
                foreach (Control child in host.Controls)
                {
                    child.Width = w;
                    child.Left = 0;
                    child.Top = top;
                    // Example: the left column's cards, 1226 and 128 high, land at tops 0 and
                    // 1246, and top ends at 1394.
                    top += child.Height + 20;
                }

                // The host is 16 pixels taller than the running top and at least one pixel taller
                // than the visible area; in the example above it becomes 1410 unless the panel is
                // taller than that.
                host.Height = Math.Max(top + 16, scroll.ClientSize.Height + 1);
            }

            host = new Panel
            {
                Location = new Point(0, 0),
                BackColor = Theme.ContentBg
            };

            foreach (var card in cards)
            {
                host.Controls.Add(card);
            }

            scroll.Controls.Add(host);
            // Layout reruns on each resize of the scroll panel, and once on handle creation, so
            // the first display is laid out before any resize happens.
            scroll.Resize += (_, _) => LayoutCards();
            scroll.HandleCreated += (_, _) => LayoutCards();

            return scroll;
        }

        /// <summary>
        /// Top banner holding the vehicle heading and a one-line summary; UpdateVehicleBanner fills
        /// in the text.
        /// </summary>
        private Panel BuildVehicleBanner()
        {
            var banner = new Panel
            {
                Dock = DockStyle.Top,
                Height = 90,
                BackColor = Theme.Surface
            };
            // Draws a one-pixel line along the banner's bottom edge in the theme border colour.
            banner.Paint += (_, e) =>
            {
                using var pen = new Pen(Theme.Border);
                e.Graphics.DrawLine(pen, 0, banner.Height - 1, banner.Width, banner.Height - 1);
            };

            _vehicleTitle.Font = Theme.FontUi(16F, FontStyle.Bold);
            _vehicleTitle.ForeColor = Theme.TextPrimary;
            _vehicleTitle.AutoSize = true;
            _vehicleTitle.Location = new Point(32, 20);

            _vehicleMeta.Font = Theme.FontUi(10F);
            _vehicleMeta.ForeColor = Theme.TextMuted;
            _vehicleMeta.AutoSize = true;
            _vehicleMeta.Location = new Point(32, 54);

            banner.Controls.Add(_vehicleTitle);
            banner.Controls.Add(_vehicleMeta);
            return banner;
        }

        private void UpdateVehicleBanner()
        {
            // Uses the case's VehicleLabel as the heading unless it is blank or the "(no vehicle)"
            // text. It joins the non-blank case number, VIN, colour, lot spot and agency, with the
            // status label always last. A case A-12 with colour Red and nothing else gives "Case
            // A-12  ·  Red  ·  " followed by the status label. It reads _case, so it shows the
            // values as of the last ApplyToCase or reload.
            var title = string.IsNullOrWhiteSpace(_case.VehicleLabel) || _case.VehicleLabel == "(no vehicle)"
                ? "Vehicle details"
                : _case.VehicleLabel;
            _vehicleTitle.Text = title;

            var meta = new List<string>();
            if (!string.IsNullOrWhiteSpace(_case.CaseNumber)) meta.Add("Case " + _case.CaseNumber);
            if (!string.IsNullOrWhiteSpace(_case.Vin)) meta.Add("VIN " + _case.Vin);
            if (!string.IsNullOrWhiteSpace(_case.Color)) meta.Add(_case.Color);
            if (!string.IsNullOrWhiteSpace(_case.LotSpot)) meta.Add("Spot " + _case.LotSpot);
            if (!string.IsNullOrWhiteSpace(_case.Agency)) meta.Add(_case.Agency);
            meta.Add(CaseWorkflow.StatusLabel(_case.Status));
            _vehicleMeta.Text = string.Join("  ·  ", meta);
        }

        /// <summary>
        /// Builds the left identity card from top to bottom with a running y. It holds a photo
        /// section (large preview, toolbar, thumbnail strip and hint) and then a two-column grid of
        /// case, vehicle, tow and owner fields.
        /// </summary>
        private Control BuildIdentityCard()
        {
            var card = Theme.Card();
            card.Width = 408;
            card.AutoSize = false;
            card.Padding = new Padding(0);

            var y = 20;
            // Places c at the current y, spanning the card width less 40, then advances y by its
            // height plus gapAfter; a height of 0 keeps the control's own height.
            void Add(Control c, int height, int gapAfter = 12)
            {
                c.Location = new Point(20, y);
                c.Width = card.Width - 40;
                if (height > 0) c.Height = height;
                card.Controls.Add(c);
                y += (height > 0 ? height : c.Height) + gapAfter;
            }

            var idPhotoLabel = Theme.SectionLabel("Vehicle & photos");
            idPhotoLabel.AutoSize = true;
            Add(idPhotoLabel, 24, 12);

            _heroPhoto.SizeMode = PictureBoxSizeMode.Zoom;
            _heroPhoto.BackColor = Color.FromArgb(226, 232, 240);
            // Preview area 168 pixels high; RefreshHeroPhoto loads images fitted to 376 by 160 for
            // it.
            Add(_heroPhoto, 168, 12);

            var photoToolbar = new FlowLayoutPanel { WrapContents = false, Height = 40 };
            var addPhoto = Theme.PrimaryButton("Add photo…", 118);
            addPhoto.Height = 36;
            addPhoto.Click += (_, _) => AddPhoto();
            var openPhoto = Theme.SecondaryButton("Open", 80);
            openPhoto.Height = 36;
            openPhoto.Click += (_, _) => OpenSelectedPhoto();
            var removePhoto = Theme.SecondaryButton("Remove", 92);
            removePhoto.Height = 36;
            removePhoto.Click += (_, _) => RemoveSelectedPhoto();
            foreach (var b in new[] { addPhoto, openPhoto, removePhoto })
            {
                b.Margin = new Padding(0, 0, 8, 0);
            }

            photoToolbar.Controls.AddRange(new Control[] { addPhoto, openPhoto, removePhoto });
            Add(photoToolbar, 40, 10);

            _photoStrip.Height = 64;
            _photoStrip.AutoScroll = true;
            _photoStrip.WrapContents = false;
            _photoStrip.FlowDirection = FlowDirection.LeftToRight;
            _photoStrip.BackColor = Color.FromArgb(248, 250, 252);
            _photoStrip.Padding = new Padding(6);
            Add(_photoStrip, 64, 6);

            _photoHint.Text = "No photos yet — add a vehicle photo";
            _photoHint.ForeColor = Theme.TextMuted;
            _photoHint.Font = Theme.FontUi(9F);
            _photoHint.AutoSize = true;
            Add(_photoHint, 20, 16);

            var vehicleDetailsLabel = Theme.SectionLabel("Vehicle details");
            vehicleDetailsLabel.AutoSize = true;
            Add(vehicleDetailsLabel, 24, 10);

            var grid = FormGrid();
            grid.Width = card.Width - 40;

            // The VIN box and the decode button share one row panel and are placed by fixed bounds
            // inside it, because AddRow docks only the panel.
            var vinRow = new Panel { Height = 32 };
            _vin.SetBounds(0, 2, 200, 28);
            var btnDecode = Theme.SecondaryButton("Decode VIN", 120);
            btnDecode.SetBounds(208, 0, 120, 32);
            // The handler awaits the decode, so the window keeps processing messages while the VIN
            // service answers; DecodeVinAsync restores the cursor itself.
            btnDecode.Click += async (_, _) => await DecodeVinAsync();
            vinRow.Controls.Add(_vin);
            vinRow.Controls.Add(btnDecode);

            AddRow(grid, "Case #", _caseNumber, 32);
            AddRow(grid, "Status", _status);
            AddRow(grid, "Hold reason", _hold);
            AddRow(grid, "Pay type", _payType);
            AddRow(grid, "VIN", vinRow);
            AddRow(grid, "Year / make", TwoFields(_year, _make));
            AddRow(grid, "Model / color", TwoFields(_model, _color));
            AddRow(grid, "Lot spot", _lotSpot);
            AddRow(grid, "Tow / storage", TwoFields(_towDate, _storageStart));
            AddRow(grid, "Tow location", _towLocation);
            AddRow(grid, "Agency", _agency);
            AddRow(grid, "Report #", _policeReport);
            AddRow(grid, "Owner", _ownerName);
            AddRow(grid, "Phone", _ownerPhone);
            AddRow(grid, "Claim #", _claim);

            _notes.Multiline = true;
            _notes.ScrollBars = ScrollBars.Vertical;
            AddRow(grid, "Notes", _notes, 72);

            // Sums the absolute row heights that AddRow added: 15 rows at 32 plus 14, and the
            // notes row at 72 plus 14, give 776. The 620 fallback applies only when the sum is
            // under 200.
            var gridH = 0;
            foreach (RowStyle rs in grid.RowStyles) gridH += (int)rs.Height;
            if (gridH < 200) gridH = 620;

            Add(grid, gridH, gapAfter: 12);
            // With the fixed heights above, y reaches 1214 after the grid, so the card is 1226
            // high; LayoutCards keeps that height and only changes the width.
            card.Height = y + 12;
            // Whenever LayoutCards resizes the card, every child is stretched to the card width
            // less 40, with 280 as the floor.
            card.Resize += (_, _) =>
            {
                foreach (Control c in card.Controls)
                {
                    c.Width = Math.Max(280, card.ClientSize.Width - 40);
                }
            };

            return card;
        }

        /// <summary>
        /// Fixed-height card holding the progress stepper, which UpdateStatusStepper fills.
        /// </summary>
        private Control BuildStatusCard()
        {
            const int statusCardHeight = 128;
            var card = Theme.Card();
            card.Width = 408;
            card.Height = statusCardHeight;
            card.AutoSize = false;
            card.Padding = new Padding(0);
            var label = Theme.SectionLabel("Case progress");
            label.Location = new Point(20, 18);
            card.Controls.Add(label);
            _statusStepper.Location = new Point(20, 54);
            _statusStepper.Size = new Size(368, 52);
            _statusStepper.WrapContents = true;
            _statusStepper.AutoScroll = false;
            _statusStepper.BackColor = Theme.Surface;
            card.Controls.Add(_statusStepper);
            return card;
        }

        /// <summary>
        /// Rebuilds the thumbnail strip from the store. Old thumbnails and their bitmaps are
        /// disposed first, because clearing Controls does not dispose them and a PictureBox does
        /// not dispose its Image.
        /// </summary>
        private void ReloadPhotos()
        {
            foreach (var c in _photoStrip.Controls.Cast<Control>().ToList())
            {
                foreach (var pb in c.Controls.OfType<PictureBox>()) pb.Image?.Dispose();
                c.Dispose();
            }

            _photoStrip.Controls.Clear();
            _selectedPhoto = null;

            // An unsaved case has no documents to read, so the hint asks the user to save first
            // and the preview gets a placeholder.
            if (_case.Id == 0)
            {
                _photoHint.Text = "Save the case first, then add photos";
                _photoHint.Visible = true;
                RefreshHeroPhoto([]);
                return;
            }

            // A document counts as a photo when its kind is Photo or when its stored path or its
            // file name has an image extension, so an image attached as another kind still shows
            // here.
            var photos = _app.Cases.GetDocuments(_case.Id)
                .Where(d => d.Kind == DocumentKind.Photo || IsImagePath(d.StoredPath) || IsImagePath(d.FileName))
                .ToList();

            _photoHint.Visible = photos.Count == 0;
            _photoHint.Text = "No photos yet — click Add photo";

            foreach (var photo in photos)
            {
                var thumb = CreatePhotoThumb(photo);
                _photoStrip.Controls.Add(thumb);
            }

            // The first photo is selected by default, so Open and Remove work without a click;
            // with no photos the selection stays null.
            _selectedPhoto = photos.FirstOrDefault();
            // Passes the list already read, so RefreshHeroPhoto does not query the store again.
            RefreshHeroPhoto(photos);
        }

        /// <summary>
        /// Replaces the large preview with the photo that PhotoHelper.FirstPhotoPath picks from the
        /// list, fitted to 376 by 160. It uses a placeholder when there is no path or when loading
        /// returns null. A null argument makes it read the photo list itself, with the same filter
        /// as ReloadPhotos.
        /// </summary>
        private void RefreshHeroPhoto(IReadOnlyCollection<CaseDocument>? photos = null)
        {
            photos ??= _case.Id == 0
                ? Array.Empty<CaseDocument>()
                : _app.Cases.GetDocuments(_case.Id)
                    .Where(d => d.Kind == DocumentKind.Photo || IsImagePath(d.StoredPath) || IsImagePath(d.FileName))
                    .ToArray();

            var firstPath = PhotoHelper.FirstPhotoPath(photos);
            var next = firstPath is not null
                ? PhotoHelper.LoadFitted(firstPath, 376, 160) ?? PhotoHelper.Placeholder(376, 160)
                : PhotoHelper.Placeholder(376, 160);

            // The new image is set before the old one is disposed, so the PictureBox never refers
            // to a disposed image.
            var previous = _heroPhoto.Image;
            _heroPhoto.Image = next;
            previous?.Dispose();
        }

        /// <summary>
        /// Builds a 96 by 58 clickable thumbnail for one photo; the panel's Tag holds the document
        /// so RemoveSelectedPhoto can find it again.
        /// </summary>
        private Control CreatePhotoThumb(CaseDocument photo)
        {
            var panel = new Panel
            {
                Width = 96,
                Height = 58,
                Margin = new Padding(0, 0, 10, 0),
                Padding = new Padding(2),
                Cursor = Cursors.Hand,
                Tag = photo,
                BackColor = Color.White
            };
            // The border is redrawn from _selectedPhoto on each paint, comparing by Id: 2 pixels
            // in the accent colour for the selected photo, 1 pixel in the border colour otherwise.
            panel.Paint += (_, e) =>
            {
                using var pen = new Pen(_selectedPhoto?.Id == photo.Id ? Theme.Accent : Theme.Border,
                    _selectedPhoto?.Id == photo.Id ? 2 : 1);
                e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
            };

            var pic = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(241, 245, 249),
                Margin = new Padding(0)
            };
            try
            {
                // A file that is missing or lacks an image extension gets no image, and the
                // thumbnail keeps its grey background.
                if (File.Exists(photo.StoredPath) && IsImagePath(photo.StoredPath))
                {
                    // The decoded image is copied into a new Bitmap so the stream and the source
                    // image can both be closed at once, since a GDI+ image read from a stream
                    // needs that stream for its lifetime. FileShare.ReadWrite lets the read
                    // proceed while others have the file open for reading or writing.
                    using var stream = new FileStream(photo.StoredPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var image = Image.FromStream(stream);
                    pic.Image = new Bitmap(image);
                }
            }
            catch
            {
                // placeholder
            }

            // Selecting a thumbnail repaints every thumbnail, so the old selection loses its
            // accent border and the new one gains it.
            EventHandler selectThumb = (_, _) =>
            {
                _selectedPhoto = photo;
                foreach (Control c in _photoStrip.Controls) c.Invalidate();
            };
            panel.Click += selectThumb;
            pic.Click += selectThumb;
            panel.DoubleClick += (_, _) => OpenSelectedPhoto();
            // The picture fills the panel, so its double-click sets the selection itself before
            // opening; the panel's own handler opens whatever is already selected.
            pic.DoubleClick += (_, _) =>
            {
                _selectedPhoto = photo;
                OpenSelectedPhoto();
            };

            panel.Controls.Add(pic);
            return panel;
        }

        /// <summary>
        /// Saves the case if needed, adds each chosen file as a Photo document, then refreshes the
        /// strip and the activity list. An exception stops the loop and is shown as a warning;
        /// files added before it stay attached.
        /// </summary>
        private void AddPhoto()
        {
            if (!EnsureSavedForSideActions()) return;

            using var dialog = FileDialogs.CreateOpen(
                "Add vehicle photo",
                "Photos|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All files|*.*",
                multiselect: true);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                foreach (var path in dialog.FileNames)
                {
                    FileDialogs.RememberOpenPath(path);
                    _app.Documents.AddFile(_case.Id, path, DocumentKind.Photo);
                }

                ReloadPhotos();
                ReloadActivity();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Photos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hands the selected photo to DocumentService.Open; any exception becomes a warning box
        /// instead of reaching the caller.
        /// </summary>
        private void OpenSelectedPhoto()
        {
            if (_selectedPhoto is null)
            {
                MessageBox.Show(this, "Select a photo first.", "Photos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                DocumentService.Open(_selectedPhoto);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Photos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// After a Yes answer, frees the matching thumbnail's bitmap, removes the document through
        /// the document service and rebuilds the strip and activity list.
        /// </summary>
        private void RemoveSelectedPhoto()
        {
            if (_selectedPhoto is null)
            {
                MessageBox.Show(this, "Select a photo first.", "Photos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(this, $"Remove {_selectedPhoto.FileName}?", "Photos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Matches by reference on Tag, which holds the same CaseDocument object that the
            // selection stored.
            var removed = _photoStrip.Controls.Cast<Control>().FirstOrDefault(c => c.Tag == _selectedPhoto);
            if (removed is not null)
            {
                foreach (Control child in removed.Controls)
                {
                    if (child is PictureBox pb)
                    {
                        pb.Image?.Dispose();
                        pb.Image = null;
                    }
                }
            }

            _app.Documents.Remove(_selectedPhoto);
            ReloadPhotos();
            ReloadActivity();
        }

        /// <summary>
        /// Checks the extension, case-insensitively, against the same six image types the add-photo
        /// dialog offers; a path without an extension yields an empty string and false.
        /// </summary>
        private static bool IsImagePath(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp";
        }

        /// <summary>
        /// The preview image is disposed here, since a PictureBox does not dispose its own Image;
        /// the base call then disposes the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _heroPhoto.Image?.Dispose();
                _heroPhoto.Image = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Fees card: the option controls in a wrapping row, then the fee line list and the totals
        /// label, all at fixed positions inside a 376-high card.
        /// </summary>
        private Control BuildFeesCard()
        {
            const int feesCardHeight = 376;
            var card = Theme.Card();
            card.Width = 640;
            card.Height = feesCardHeight;
            card.AutoSize = false;
            card.Padding = new Padding(0);
            var label = Theme.SectionLabel("Fees receipt");
            label.Location = new Point(20, 18);
            card.Controls.Add(label);

            var options = new FlowLayoutPanel
            {
                Location = new Point(20, 52),
                Size = new Size(600, 108),
                WrapContents = true
            };
            // WireRecalc ties each of these controls to RecalculateFees, so they drive the fee
            // lines below.
            foreach (var c in new Control[] { Labeled(_truckHours, "Truck hrs"), Labeled(_driverHours, "Driver hrs"), _secondTruck, _secondDriver, _afterHours, _adminFee, _fuel, _gate, Labeled(_discount, "Discount $") })
            {
                c.Margin = new Padding(0, 0, 14, 8);
                options.Controls.Add(c);
            }

            card.Controls.Add(options);
            _feeLines.Location = new Point(20, 168);
            _feeLines.Size = new Size(600, 110);
            _feeLines.Font = Theme.FontUi(9.5F);
            card.Controls.Add(_feeLines);
            _feeTotals.Location = new Point(20, 288);
            _feeTotals.Size = new Size(600, 72);
            _feeTotals.Font = Theme.FontUi(10F, FontStyle.Bold);
            card.Controls.Add(_feeTotals);
            return card;
        }

        /// <summary>
        /// Actions card with payment, files, invoice and last-receipt buttons; each handler saves
        /// or writes the case first through EnsureSavedForSideActions.
        /// </summary>
        private Control BuildActionsCard()
        {
            var card = Theme.Card();
            card.Width = 640;
            card.Height = 118;
            card.AutoSize = false;
            card.Padding = new Padding(0);
            var label = Theme.SectionLabel("Payments & files");
            label.Location = new Point(20, 18);
            card.Controls.Add(label);

            var row = new FlowLayoutPanel
            {
                Location = new Point(20, 56),
                Size = new Size(600, 44),
                WrapContents = false
            };
            var payBtn = Theme.PrimaryButton("Take payment", 150);
            payBtn.Click += (_, _) => OpenPayment();
            var docsBtn = Theme.SecondaryButton("PDFs & files", 130);
            // The documents dialog can add or remove files, photos included, so activity and the
            // thumbnail strip are reloaded when it closes, whatever its result.
            docsBtn.Click += (_, _) =>
            {
                if (!EnsureSavedForSideActions()) return;
                using var form = new DocumentsForm(_app, _case.Id);
                form.ShowDialog(this);
                ReloadActivity();
                ReloadPhotos();
            };
            var invoiceBtn = Theme.SecondaryButton("Invoice", 110);
            invoiceBtn.Click += (_, _) => PrintInvoice();
            var receiptBtn = Theme.SecondaryButton("Last receipt", 130);
            receiptBtn.Click += (_, _) => PrintLastReceipt();

            foreach (var b in new[] { payBtn, docsBtn, invoiceBtn, receiptBtn })
            {
                b.Margin = new Padding(0, 0, 12, 0);
            }

            row.Controls.AddRange(new Control[] { payBtn, docsBtn, invoiceBtn, receiptBtn });
            card.Controls.Add(row);
            return card;
        }

        /// <summary>
        /// Release card: four document check boxes, the override reason, the pick-up and scrapped
        /// pickers, and buttons that request status changes through TrySetStatus.
        /// </summary>
        private Control BuildReleaseCard()
        {
            var card = Theme.Card();
            card.Width = 640;
            card.Height = 320;
            card.AutoSize = false;
            card.Padding = new Padding(0);
            var label = Theme.SectionLabel("Release checklist");
            label.Location = new Point(20, 18);
            card.Controls.Add(label);

            var docs = new FlowLayoutPanel
            {
                Location = new Point(20, 54),
                Size = new Size(600, 36),
                WrapContents = true
            };
            foreach (var c in new[] { _docTitle, _docPlates, _docInsurance, _docId })
            {
                c.Margin = new Padding(0, 0, 18, 6);
                docs.Controls.Add(c);
            }

            card.Controls.Add(docs);

            var overrideLabel = Theme.MutedLabel("Override reason (only when required documents are missing)");
            overrideLabel.Location = new Point(20, 98);
            card.Controls.Add(overrideLabel);
            _overrideReason.Location = new Point(20, 120);
            _overrideReason.Size = new Size(600, 30);
            card.Controls.Add(_overrideReason);

            var dateHint = Theme.MutedLabel("Picked up / scrapped date is the last day storage accrues.");
            dateHint.Location = new Point(20, 156);
            dateHint.Size = new Size(600, 18);
            card.Controls.Add(dateHint);

            var dateRow = new FlowLayoutPanel
            {
                Location = new Point(20, 176),
                Size = new Size(600, 40),
                WrapContents = false
            };
            var pickedLbl = Theme.MutedLabel("Picked up");
            pickedLbl.Margin = new Padding(0, 8, 8, 0);
            _pickedUpAt.Width = 170;
            _pickedUpAt.Margin = new Padding(0, 4, 18, 0);
            var scrapLbl = Theme.MutedLabel("Scrapped");
            scrapLbl.Margin = new Padding(0, 8, 8, 0);
            _scrappedAt.Width = 170;
            _scrappedAt.Margin = new Padding(0, 4, 0, 0);
            dateRow.Controls.AddRange(new Control[] { pickedLbl, _pickedUpAt, scrapLbl, _scrappedAt });
            card.Controls.Add(dateRow);

            var statusRow = new FlowLayoutPanel
            {
                Location = new Point(20, 230),
                Size = new Size(600, 70),
                WrapContents = true
            };
            var markReady = Theme.SecondaryButton("Mark ready", 120);
            // The ready, released and picked-up buttons go through the release check in
            // TrySetStatus; the scrapped button does not.
            markReady.Click += (_, _) => TrySetStatus(CaseStatus.ReadyForRelease);
            var markReleased = Theme.PrimaryButton("Mark released", 140);
            markReleased.Click += (_, _) => TrySetStatus(CaseStatus.Released);
            var markPickedUp = Theme.SecondaryButton("Mark picked up", 140);
            markPickedUp.Click += (_, _) => TrySetStatus(CaseStatus.PickedUp);
            var markDisposed = Theme.SecondaryButton("Mark scrapped", 140);
            markDisposed.Click += (_, _) => TrySetStatus(CaseStatus.Disposed);

            foreach (var b in new[] { markReady, markReleased, markPickedUp, markDisposed })
            {
                b.Margin = new Padding(0, 0, 12, 8);
            }

            statusRow.Controls.AddRange(new Control[] { markReady, markReleased, markPickedUp, markDisposed });
            card.Controls.Add(statusRow);
            return card;
        }

        /// <summary>
        /// Activity card whose list uses the fixed-width Consolas font.
        /// </summary>
        private Control BuildActivityCard()
        {
            const int activityCardHeight = 210;
            const int activityListHeight = 136;
            var card = Theme.Card();
            card.Width = 640;
            card.Height = activityCardHeight;
            card.AutoSize = false;
            card.Padding = new Padding(0);
            var label = Theme.SectionLabel("Activity");
            label.Location = new Point(20, 18);
            card.Controls.Add(label);
            _activity.Location = new Point(20, 54);
            _activity.Size = new Size(600, activityListHeight);
            _activity.Font = new Font("Consolas", 9.5F);
            card.Controls.Add(_activity);
            return card;
        }

        /// <summary>
        /// Saves first, then opens the payment dialog. On OK the case is reloaded, so its paid
        /// total is current before the fees and the balance are recomputed.
        /// </summary>
        private void OpenPayment()
        {
            if (!EnsureSavedForSideActions()) return;
            using var dialog = new PaymentForm(_app, _case.Id);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                ReloadCase();
                RecalculateFees();
                ReloadActivity();
            }
        }

        /// <summary>
        /// Redraws the five progress steps and colours the one matching _case.Status with its
        /// status colour; a status outside the five, such as Disposed, leaves every step grey. Each
        /// step's click asks TrySetStatus for its status.
        /// </summary>
        private void UpdateStatusStepper()
        {
            // The old steps and their fonts are disposed, not just removed, so redraws release them.
            foreach (var c in _statusStepper.Controls.Cast<Control>().ToList())
            {
                var font = c.Font;
                c.Dispose();
                font.Dispose();
            }

            _statusStepper.Controls.Clear();
            var items = new (CaseStatus status, string text)[]
            {
                (CaseStatus.OnLot, "On lot"),
                (CaseStatus.OnHold, "On hold"),
                (CaseStatus.ReadyForRelease, "Ready"),
                (CaseStatus.Released, "Released"),
                (CaseStatus.PickedUp, "Picked up")
            };

            for (var i = 0; i < items.Length; i++)
            {
                var (status, text) = items[i];
                var step = new Label
                {
                    Text = text,
                    AutoSize = false,
                    Size = new Size(70, 30),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = Theme.FontUi(8.5F, FontStyle.Bold),
                    ForeColor = status == _case.Status ? Color.White : Theme.TextMuted,
                    BackColor = status == _case.Status
                        ? Theme.StatusColor(status)
                        : Color.FromArgb(241, 245, 249),
                    Margin = new Padding(0, 0, 8, 4),
                    Cursor = Cursors.Hand
                };
                step.Click += (_, _) => TrySetStatus(status);
                _statusStepper.Controls.Add(step);
            }
        }

        /// <summary>
        /// Returns an auto-sizing two-column grid with a 118-pixel label column and a 252-pixel
        /// field column; AddRow appends rows to it.
        /// </summary>
        private static TableLayoutPanel FormGrid()
        {
            var grid = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Width = 380,
                Margin = new Padding(0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 252F));
            return grid;
        }

        /// <summary>
        /// Appends one labelled row. The row index is RowCount before the increment, and the row
        /// style is the field height plus 14, so a default 32 row takes 46 pixels. The label goes
        /// in column 0 and the docked field in column 1, with 4 pixels above and below.
        /// </summary>
        private static void AddRow(TableLayoutPanel grid, string label, Control control, int height = 32)
        {
            var row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height + 14));
            var lbl = new Label
            {
                Text = label,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.TextMuted,
                Font = Theme.FontUi(9F),
                Margin = new Padding(0, 0, 8, 0)
            };
            grid.Controls.Add(lbl, 0, row);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 4, 0, 4);
            // Single-line text boxes and combos get the row height set explicitly.
            if (control is TextBox tb && !tb.Multiline)
            {
                tb.Height = height;
            }

            if (control is ComboBox cb)
            {
                cb.Height = height;
            }

            grid.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Puts two controls side by side in equal halves with a 12-pixel gap, 6 pixels on each
        /// side of the split.
        /// </summary>
        private static Control TwoFields(Control first, Control second)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            first.Dock = DockStyle.Fill;
            second.Dock = DockStyle.Fill;
            first.Margin = new Padding(0, 0, 6, 0);
            second.Margin = new Padding(6, 0, 0, 0);
            row.Controls.Add(first, 0, 0);
            row.Controls.Add(second, 1, 0);
            return row;
        }

        /// <summary>
        /// Sets all eight combos to fixed drop-down lists and fills them. Status and hold items
        /// follow Enum.GetValues order, and ApplyToCase casts the selected index straight back to
        /// the enum, so item position i stands for the enum value i.
        /// </summary>
        private void LoadLookups()
        {
            _status.DropDownStyle = ComboBoxStyle.DropDownList;
            _hold.DropDownStyle = ComboBoxStyle.DropDownList;
            _payType.DropDownStyle = ComboBoxStyle.DropDownList;
            _year.DropDownStyle = ComboBoxStyle.DropDownList;
            _make.DropDownStyle = ComboBoxStyle.DropDownList;
            _model.DropDownStyle = ComboBoxStyle.DropDownList;
            _color.DropDownStyle = ComboBoxStyle.DropDownList;
            _agency.DropDownStyle = ComboBoxStyle.DropDownList;

            foreach (CaseStatus status in Enum.GetValues<CaseStatus>()) _status.Items.Add(CaseWorkflow.StatusLabel(status));
            foreach (HoldReason h in Enum.GetValues<HoldReason>()) _hold.Items.Add(CaseWorkflow.HoldLabel(h));
            // Pay type follows the same index-to-enum cast, with positions 0 and 1.
            _payType.Items.Add("Customer pay");
            _payType.Items.Add("Insurance pay");

            for (var y = DateTime.Now.Year + 1; y >= 1980; y--) _year.Items.Add(y.ToString());
            // The blank first item lets the make, colour and agency fields be cleared.
            _make.Items.Add("");
            foreach (var m in _app.Lookups.Get("make")) _make.Items.Add(m);
            _color.Items.Add("");
            foreach (var c in _app.Lookups.Get("color")) _color.Items.Add(c);
            _agency.Items.Add("");
            foreach (var a in _app.Lookups.Get("agency")) _agency.Items.Add(a);

            // The model choices depend on the make, so changing the make reloads them.
            _make.SelectedIndexChanged += (_, _) => ReloadModels();
            // Choosing insurance pay turns on the admin, fuel and gate fees. The handler is
            // attached before BindFromCase, so binding an insurance case fires it too, but binding
            // then sets the three boxes from the case afterwards.
            _payType.SelectedIndexChanged += (_, _) =>
            {
                if (_payType.SelectedIndex == 1)
                {
                    _adminFee.Checked = true;
                    _fuel.Checked = true;
                    _gate.Checked = true;
                }
            };
        }

        /// <summary>
        /// Refills the model list for the current make behind a blank first entry and keeps the
        /// model that was showing. If that model is not in the new list it is appended, so a change
        /// of make does not drop a stored or decoded model.
        /// </summary>
        private void ReloadModels()
        {
            var make = _make.Text;
            var current = _model.Text;
            _model.Items.Clear();
            _model.Items.Add("");
            if (!string.IsNullOrWhiteSpace(make))
            {
                foreach (var m in _app.Lookups.GetModelsForMake(make)) _model.Items.Add(m);
            }

            if (!string.IsNullOrWhiteSpace(current))
            {
                if (!_model.Items.Contains(current)) _model.Items.Add(current);
                _model.Text = current;
            }
        }

        /// <summary>
        /// Copies _case into every control. The drop-down lists only select items they contain, so
        /// each stored year, make, model, colour and agency is first added if missing and then
        /// selected through MatchCombo, which returns the list's own spelling. A stored make
        /// "toyota" with "Toyota" in the list selects "Toyota", and the next ApplyToCase writes
        /// that spelling back.
        /// </summary>
        private void BindFromCase()
        {
            _caseNumber.Text = _case.CaseNumber;
            // Indexes are clamped to the list, so an enum value past the last item selects the
            // last item instead of throwing.
            _status.SelectedIndex = Math.Clamp((int)_case.Status, 0, _status.Items.Count - 1);
            _hold.SelectedIndex = Math.Clamp((int)_case.HoldReason, 0, _hold.Items.Count - 1);
            _payType.SelectedIndex = Math.Clamp((int)_case.PayType, 0, _payType.Items.Count - 1);
            _vin.Text = _case.Vin;

            if (!string.IsNullOrWhiteSpace(_case.Year))
            {
                EnsureComboValue(_year, _case.Year);
            }

            if (!string.IsNullOrWhiteSpace(_case.Make))
            {
                EnsureComboValue(_make, _case.Make);
            }

            _year.Text = MatchCombo(_year, _case.Year) ?? _case.Year;
            _make.Text = MatchCombo(_make, _case.Make) ?? _case.Make;
            // Models are reloaded after the make is set and before the stored model is matched,
            // because the model list depends on the make.
            ReloadModels();
            if (!string.IsNullOrWhiteSpace(_case.Model))
            {
                EnsureComboValue(_model, _case.Model);
            }

            if (!string.IsNullOrWhiteSpace(_case.Color))
            {
                EnsureComboValue(_color, _case.Color);
            }

            if (!string.IsNullOrWhiteSpace(_case.Agency))
            {
                EnsureComboValue(_agency, _case.Agency);
            }

            _model.Text = MatchCombo(_model, _case.Model) ?? _case.Model;
            _color.Text = MatchCombo(_color, _case.Color) ?? _case.Color;
            _agency.Text = MatchCombo(_agency, _case.Agency) ?? _case.Agency;
            _lotSpot.Text = _case.LotSpot;
            // A default date counts as unset and shows as today.
            _towDate.Value = _case.TowDate == default ? DateTime.Today : _case.TowDate;
            _storageStart.Value = _case.StorageStartDate == default ? DateTime.Today : _case.StorageStartDate;
            _towLocation.Text = _case.TowLocation;
            _policeReport.Text = _case.PoliceReportNumber;
            _ownerName.Text = _case.OwnerName;
            _ownerPhone.Text = _case.OwnerPhone;
            _claim.Text = _case.InsuranceClaimNumber;
            // Clamped so that a stored value outside the spinner's range cannot throw when
            // assigned to Value.
            _truckHours.Value = Clamp(_truckHours, _case.TruckHours);
            _driverHours.Value = Clamp(_driverHours, _case.DriverHours);
            _secondTruck.Checked = _case.SecondTruck;
            _secondDriver.Checked = _case.SecondDriver;
            _afterHours.Checked = _case.AfterHours;
            _adminFee.Checked = _case.ApplyAdminFee;
            _fuel.Checked = _case.ApplyFuelSurcharge;
            _gate.Checked = _case.ApplyGateFee;
            _discount.Value = Clamp(_discount, _case.Discount);
            _notes.Text = _case.Notes;
            _docTitle.Checked = _case.DocTitleReceived;
            _docPlates.Checked = _case.DocPlatesReceived;
            _docInsurance.Checked = _case.DocInsuranceReceived;
            _docId.Checked = _case.DocIdReceived;
            _overrideReason.Text = _case.ReleaseOverrideReason;
            BindOutStatusDate(_pickedUpAt, _case.PickedUpUtc);
            BindOutStatusDate(_scrappedAt, _case.DisposedUtc);
            UpdateStatusStepper();
            UpdateVehicleBanner();
        }

        /// <summary>
        /// Shows a stored time in a checkable picker. A value after the year 1800 is converted to
        /// local time if it is UTC and marks the picker checked; local and unspecified values are
        /// shown as they are. Null, or an earlier value such as DateTime.MinValue, leaves the
        /// picker unchecked and showing the current time.
        /// </summary>
        private static void BindOutStatusDate(DateTimePicker picker, DateTime? utcOrLocal)
        {
            if (utcOrLocal is { } d && d.Year > 1800)
            {
                var local = d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;
                picker.Value = local;
                picker.Checked = true;
                return;
            }

            picker.Value = DateTime.Now;
            picker.Checked = false;
        }

        /// <summary>
        /// Copies every control into _case, trimming text and upper-casing the VIN, then settles
        /// the dependent dates and the status. It is reached from every fee recalculation, so it
        /// runs on each edit of a wired control.
        /// </summary>
        private void ApplyToCase()
        {
            _case.CaseNumber = _caseNumber.Text.Trim();
            _case.Status = (CaseStatus)_status.SelectedIndex;
            _case.HoldReason = (HoldReason)_hold.SelectedIndex;
            _case.PayType = (PayType)_payType.SelectedIndex;
            _case.Vin = _vin.Text.Trim().ToUpperInvariant();
            _case.Year = _year.Text.Trim();
            _case.Make = _make.Text.Trim();
            _case.Model = _model.Text.Trim();
            _case.Color = _color.Text.Trim();
            _case.LotSpot = _lotSpot.Text.Trim();
            _case.TowDate = _towDate.Value.Date;
            _case.StorageStartDate = _storageStart.Value.Date;
            _case.TowLocation = _towLocation.Text.Trim();
            _case.Agency = _agency.Text.Trim();
            _case.PoliceReportNumber = _policeReport.Text.Trim();
            _case.OwnerName = _ownerName.Text.Trim();
            _case.OwnerPhone = _ownerPhone.Text.Trim();
            _case.InsuranceClaimNumber = _claim.Text.Trim();
            _case.TruckHours = _truckHours.Value;
            _case.DriverHours = _driverHours.Value;
            _case.SecondTruck = _secondTruck.Checked;
            _case.SecondDriver = _secondDriver.Checked;
            _case.AfterHours = _afterHours.Checked;
            _case.ApplyAdminFee = _adminFee.Checked;
            _case.ApplyFuelSurcharge = _fuel.Checked;
            _case.ApplyGateFee = _gate.Checked;
            _case.Discount = _discount.Value;
            _case.Notes = _notes.Text.Trim();
            _case.DocTitleReceived = _docTitle.Checked;
            _case.DocPlatesReceived = _docPlates.Checked;
            _case.DocInsuranceReceived = _docInsurance.Checked;
            _case.DocIdReceived = _docId.Checked;
            _case.ReleaseOverrideReason = _overrideReason.Text.Trim();

            // A checked picker always wins. An unchecked one clears the stored time only when the
            // status does not need it, so a picked-up case keeps its earlier time.
            if (_pickedUpAt.Checked)
            {
                // Picker values are local wall time; marking them Local before converting makes
                // ToUniversalTime shift them by the machine's offset.
                _case.PickedUpUtc = DateTime.SpecifyKind(_pickedUpAt.Value, DateTimeKind.Local).ToUniversalTime();
            }
            else if (_case.Status != CaseStatus.PickedUp)
            {
                _case.PickedUpUtc = null;
            }

            if (_scrappedAt.Checked)
            {
                _case.DisposedUtc = DateTime.SpecifyKind(_scrappedAt.Value, DateTimeKind.Local).ToUniversalTime();
            }
            else if (_case.Status != CaseStatus.Disposed)
            {
                _case.DisposedUtc = null;
            }

            // A picked-up or scrapped case is never left without a time: if none is stored or
            // picked, the current UTC time is used.
            if (_case.Status == CaseStatus.PickedUp && _case.PickedUpUtc is null)
            {
                _case.PickedUpUtc = DateTime.UtcNow;
            }

            if (_case.Status == CaseStatus.Disposed && _case.DisposedUtc is null)
            {
                _case.DisposedUtc = DateTime.UtcNow;
            }

            // A hold reason moves an on-lot case to On hold. The status combo is not changed here,
            // so the next ApplyToCase reads On lot again and repeats the move.
            if (_case.HoldReason != HoldReason.None && _case.Status == CaseStatus.OnLot)
            {
                _case.Status = CaseStatus.OnHold;
            }
        }

        /// <summary>
        /// Every handler calls RecalculateFees, which rereads the whole form, so one handler per
        /// control is enough. The two checkable pickers also recalculate on MouseUp.
        /// </summary>
        private void WireRecalc()
        {
            _truckHours.ValueChanged += (_, _) => RecalculateFees();
            _driverHours.ValueChanged += (_, _) => RecalculateFees();
            _secondTruck.CheckedChanged += (_, _) => RecalculateFees();
            _secondDriver.CheckedChanged += (_, _) => RecalculateFees();
            _afterHours.CheckedChanged += (_, _) => RecalculateFees();
            _adminFee.CheckedChanged += (_, _) => RecalculateFees();
            _fuel.CheckedChanged += (_, _) => RecalculateFees();
            _gate.CheckedChanged += (_, _) => RecalculateFees();
            _discount.ValueChanged += (_, _) => RecalculateFees();
            _towDate.ValueChanged += (_, _) => RecalculateFees();
            _storageStart.ValueChanged += (_, _) => RecalculateFees();
            _pickedUpAt.ValueChanged += (_, _) => RecalculateFees();
            _pickedUpAt.MouseUp += (_, _) => RecalculateFees();
            _scrappedAt.ValueChanged += (_, _) => RecalculateFees();
            _scrappedAt.MouseUp += (_, _) => RecalculateFees();
            _payType.SelectedIndexChanged += (_, _) => RecalculateFees();
            _status.SelectedIndexChanged += (_, _) => RecalculateFees();
            // Wired after the recalculation, which copies the picked status into _case, so the
            // stepper highlights the new status rather than the one before.
            _status.SelectedIndexChanged += (_, _) => UpdateStatusStepper();
        }

        /// <summary>
        /// Copies the form into _case, runs FeeCalculator.Calculate with the current settings,
        /// lists each fee line and writes the totals and the balance. The balance is total minus
        /// paid, floored at zero: charges of 250.00 with 300.00 paid show 0.00, not -50.00.
        /// ChargesTotal is stored on the case, so the next save carries the computed total.
        /// </summary>
        private void RecalculateFees()
        {
            ApplyToCase();
            var settings = _app.Settings.Get();
            var breakdown = FeeCalculator.Calculate(_case, settings);
            _feeLines.Items.Clear();
            foreach (var line in breakdown.Lines)
            {
                // The description is padded left-aligned to 70 characters and the amount
                // right-aligned in 10, formatted as currency in the current culture.
                _feeLines.Items.Add($"{line.Description,-70} {line.Amount,10:C}");
            }

            _feeTotals.Text =
                $"Subtotal: {breakdown.Subtotal:C}\r\n" +
                $"Discount: {breakdown.Discount:C}\r\n" +
                $"Total charges: {breakdown.Total:C}\r\n" +
                $"Paid: {_case.PaidTotal:C}   Balance: {Math.Max(0, breakdown.Total - _case.PaidTotal):C}";
            _balanceLabel.Text = $"Balance due: {Math.Max(0, breakdown.Total - _case.PaidTotal):C}";
            _case.ChargesTotal = breakdown.Total;
        }

        /// <summary>Warns and returns true when the case number applied to _case is blank.</summary>
        private bool CaseNumberMissing()
        {
            if (!string.IsNullOrWhiteSpace(_case.CaseNumber)) return false;
            MessageBox.Show(this, "Case number is required.", "Tow Bill", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }

        /// <summary>
        /// Copies the form into _case and requires a case number. An unsaved case is inserted with
        /// "Case created.": the returned id is taken, the delete button is shown and the balance
        /// label moves. A stored case is updated with "Case updated." Afterwards the case is
        /// reloaded and the fees, activity, photos, banner and title are refreshed. The close flag
        /// only suppresses the "Saved." box; an exception is shown and returns false, leaving the
        /// form open.
        /// </summary>
        private bool Save(bool close)
        {
            ApplyToCase();
            if (CaseNumberMissing()) return false;

            try
            {
                if (_case.Id == 0)
                {
                    _case.Id = _app.Cases.Insert(_case, "Case created.");
                    _isNew = false;
                    Text = $"Case {_case.CaseNumber} — Tow Bill";
                    if (_btnDelete is not null)
                    {
                        _btnDelete.Visible = true;
                        PositionBalanceLabel();
                    }
                }
                else
                {
                    _app.Cases.Update(_case, "Case updated.");
                }

                // ReloadCase swaps in the stored object, and RecalculateFees then reapplies the
                // controls onto it, so the stored paid total and the on-screen fields meet in one
                // object.
                ReloadCase();
                RecalculateFees();
                ReloadActivity();
                ReloadPhotos();
                UpdateVehicleBanner();
                Text = $"Case {_case.CaseNumber} — Tow Bill";
                if (!close)
                    MessageBox.Show(this, "Saved.", "Tow Bill", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Save failed: {ex.Message}", "Tow Bill", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Puts the balance label 16 pixels right of the delete button when a stored case shows it,
        /// and otherwise at the left margin; a button at 20 that is 118 wide puts the label at 154.
        /// </summary>
        private void PositionBalanceLabel()
        {
            _balanceLabel.Left = _btnDelete is not null && !_isNew ? _btnDelete.Right + 16 : 20;
        }

        /// <summary>
        /// An unsaved case returns at once. Otherwise the prompt has No as its default answer; on
        /// Yes the case is deleted through the case service and the form closes with DialogResult
        /// OK. A failure shows an error and leaves the form open.
        /// </summary>
        private void DeleteCase()
        {
            if (_case.Id == 0)
            {
                return;
            }

            var label = string.IsNullOrWhiteSpace(_case.VehicleLabel) ? $"case {_case.CaseNumber}" : $"{_case.VehicleLabel} (case {_case.CaseNumber})";
            if (MessageBox.Show(
                    this,
                    $"Permanently delete {label}?\n\nThis removes the case, payments, activity, and attached files. This cannot be undone.",
                    "Delete case",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                _app.Cases.Delete(_case.Id);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Delete failed: {ex.Message}", "Tow Bill", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// For an unsaved case this asks to save and returns false if the user declines or the save
        /// fails; for a saved case it silently writes the form to the store before any payment,
        /// file or print action runs, and returns false, as Save does, when the case number is blank.
        /// </summary>
        private bool EnsureSavedForSideActions()
        {
            if (_case.Id == 0)
            {
                var result = MessageBox.Show(this, "Save this case first?", "Tow Bill", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result != DialogResult.Yes) return false;
                return Save(close: false);
            }

            ApplyToCase();
            if (CaseNumberMissing()) return false;

            // Written with no message argument, unlike Save, then reloaded so later actions read
            // the stored copy.
            _app.Cases.Update(_case);
            ReloadCase();
            return true;
        }

        /// <summary>
        /// Replaces _case with the stored copy; an unsaved case or a missing row leaves the current
        /// object in place.
        /// </summary>
        private void ReloadCase()
        {
            if (_case.Id == 0) return;
            var reloaded = _app.Cases.GetById(_case.Id);
            if (reloaded is not null) _case = reloaded;
        }

        /// <summary>
        /// Lists the case's activity with its UTC times shown as local short date and time ("g");
        /// an unsaved case leaves the list empty.
        /// </summary>
        private void ReloadActivity()
        {
            _activity.Items.Clear();
            if (_case.Id == 0) return;
            foreach (var a in _app.Cases.GetActivity(_case.Id))
            {
                _activity.Items.Add($"{a.AtUtc.ToLocalTime():g}  {a.Message}");
            }
        }

        /// <summary>
        /// Applies the form and requires a case number. For Ready, Released and Picked up it also
        /// requires CaseWorkflow.CanRelease to pass, and shows its message otherwise. It then sets
        /// the status and its timestamps, syncs the combo, stepper, banner and fees, and stores the
        /// change.
        /// </summary>
        private void TrySetStatus(CaseStatus status)
        {
            ApplyToCase();
            if (CaseNumberMissing()) return;

            var settings = _app.Settings.Get();
            if (status is CaseStatus.ReadyForRelease or CaseStatus.Released or CaseStatus.PickedUp)
            {
                var check = CaseWorkflow.CanRelease(_case, settings);
                if (!check.ok)
                {
                    MessageBox.Show(this, check.message, "Release checklist", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            _case.Status = status;
            // Released stamps the release time as now, overwriting any earlier one.
            if (status == CaseStatus.Released) _case.ReleasedUtc = DateTime.UtcNow;
            if (status == CaseStatus.PickedUp)
            {
                // A pick-up time already in the picker is kept; otherwise the picker is checked
                // and set to now, so the stored time and the picker agree.
                if (!_pickedUpAt.Checked)
                {
                    _pickedUpAt.Value = DateTime.Now;
                    _pickedUpAt.Checked = true;
                }

                _case.PickedUpUtc = DateTime.SpecifyKind(_pickedUpAt.Value, DateTimeKind.Local).ToUniversalTime();
            }

            if (status == CaseStatus.Disposed)
            {
                if (!_scrappedAt.Checked)
                {
                    _scrappedAt.Value = DateTime.Now;
                    _scrappedAt.Checked = true;
                }

                _case.DisposedUtc = DateTime.SpecifyKind(_scrappedAt.Value, DateTimeKind.Local).ToUniversalTime();
            }

            if (status == CaseStatus.AbandonedTrack) _case.AbandonedFlaggedUtc = DateTime.UtcNow;

            // Setting the index fires the status handlers only when the index changes; the
            // explicit calls after it cover an unchanged index. RecalculateFees runs ApplyToCase
            // again, so a chosen hold reason still turns an on-lot choice into On hold.
            _status.SelectedIndex = (int)status;
            UpdateStatusStepper();
            UpdateVehicleBanner();
            RecalculateFees();
            // A new case is inserted through Save, and a failed save ends here without the status
            // message; an existing one is updated with a status activity entry.
            if (_case.Id == 0)
            {
                if (!Save(close: false)) return;
            }
            else
            {
                _app.Cases.Update(_case, "Status set to " + CaseWorkflow.StatusLabel(status) + ".");
                ReloadActivity();
            }

            MessageBox.Show(this, "Status: " + CaseWorkflow.StatusLabel(status), "Tow Bill", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Sends the VIN text to the decoding service; a failed decode shows its message and
        /// changes nothing. Non-blank results fill the year, make and model. Make and model are
        /// added to their lists first so the drop-downs can select them, the models are reloaded
        /// for the new make, and a decoded model is saved to the lookups under the make shown.
        /// </summary>
        private async Task DecodeVinAsync()
        {
            UseWaitCursor = true;
            try
            {
                var decode = await _app.VinDecode.DecodeAsync(_vin.Text);
                if (!decode.Success)
                {
                    MessageBox.Show(this, decode.Message, "VIN decode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (!string.IsNullOrWhiteSpace(decode.Year))
                {
                    _year.Text = decode.Year;
                }

                if (!string.IsNullOrWhiteSpace(decode.Make))
                {
                    EnsureComboValue(_make, decode.Make);
                    _make.Text = MatchCombo(_make, decode.Make) ?? decode.Make;
                    ReloadModels();
                }

                if (!string.IsNullOrWhiteSpace(decode.Model))
                {
                    EnsureComboValue(_model, decode.Model);
                    if (!string.IsNullOrWhiteSpace(_make.Text))
                    {
                        _app.Lookups.AddModel(_make.Text, decode.Model);
                    }

                    _model.Text = MatchCombo(_model, decode.Model) ?? decode.Model;
                }

                MessageBox.Show(this, "VIN decoded.", "VIN decode", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // In finally, so the wait cursor is cleared on early returns and on exceptions as
                // well.
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Saves first, reapplies the controls onto the reloaded case, computes the fees, and asks
        /// for a file name stamped with the case number and the current time as yyyyMMdd_HHmmss. A
        /// cancelled dialog returns null and stops before anything is written. Otherwise the PDF is
        /// created, logged as "Invoice generated." and opened.
        /// </summary>
        private void PrintInvoice()
        {
            if (!EnsureSavedForSideActions()) return;
            // Needed because EnsureSavedForSideActions ends with ReloadCase, which replaces _case;
            // applying again puts the on-screen values onto the new object.
            ApplyToCase();
            var settings = _app.Settings.Get();
            var breakdown = FeeCalculator.Calculate(_case, settings);
            var path = FileDialogs.PromptSavePdf(
                this,
                $"Invoice_{_case.CaseNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                "Save invoice PDF");
            if (path is null) return;
            PrintService.CreateInvoicePdf(_case, settings, breakdown, _case.PaidTotal, path);
            _app.Cases.AddActivityMessage(_case.Id, "Invoice generated.");
            PrintService.OpenPdf(path);
            ReloadActivity();
        }

        /// <summary>
        /// Requires at least one payment and prints a receipt for the first entry that GetPayments
        /// returns, with the paid total and a balance floored at zero. Unlike the invoice, it
        /// writes no activity entry.
        /// </summary>
        private void PrintLastReceipt()
        {
            if (!EnsureSavedForSideActions()) return;
            var payments = _app.Cases.GetPayments(_case.Id);
            if (payments.Count == 0)
            {
                MessageBox.Show(this, "No payments recorded yet.", "Receipt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var payment = payments[0];
            var settings = _app.Settings.Get();
            // Here _case is the copy that EnsureSavedForSideActions stored and reloaded, so the
            // fees match what the form showed.
            var breakdown = FeeCalculator.Calculate(_case, settings);
            var balance = Math.Max(0, breakdown.Total - _case.PaidTotal);
            var path = FileDialogs.PromptSavePdf(
                this,
                $"Receipt_{_case.CaseNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                "Save receipt PDF");
            if (path is null) return;
            PrintService.CreateReceiptPdf(_case, settings, payment, _case.PaidTotal, balance, path);
            PrintService.OpenPdf(path);
        }

        /// <summary>
        /// Keeps a value inside the spinner's range: with a range of 0 to 24, 30 becomes 24 and -1
        /// becomes 0.
        /// </summary>
        private static decimal Clamp(NumericUpDown nud, decimal value)
        {
            return Math.Min(nud.Maximum, Math.Max(nud.Minimum, value));
        }

        private static void EnsureComboValue(ComboBox combo, string value)
        {
            // Adds value unless an item already matches it ignoring case, so "RED" is not added
            // next to "Red".
            if (combo.Items.Cast<object>().Any(i => string.Equals(i.ToString(), value, StringComparison.OrdinalIgnoreCase))) return;
            combo.Items.Add(value);
        }

        /// <summary>
        /// Returns the list's own spelling of a case-insensitive match, or null when nothing
        /// matches.
        /// </summary>
        private static string? MatchCombo(ComboBox combo, string value)
        {
            return combo.Items.Cast<object>().Select(i => i.ToString() ?? "").FirstOrDefault(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Heading label with a semibold 11-point font and 8-pixel margins above and below.
        /// </summary>
        private static Label LabelHeader(string text) => new()
        {
            Text = text,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F),
            Margin = new Padding(0, 8, 0, 8)
        };

        /// <summary>
        /// Puts a caption to the left of a control in a non-wrapping, auto-sizing row and makes the
        /// control 120 wide; the fees card uses it for the hour and discount spinners.
        /// </summary>
        private static Control Labeled(Control control, string label)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
            control.Width = 120;
            row.Controls.Add(control);
            return row;
        }

        /// <summary>
        /// Builds a flat, auto-sizing button: primary is blue with white text and no border,
        /// otherwise light grey with a grey border.
        /// </summary>
        private static Button ActionButton(string text, bool primary = false)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 32,
                Padding = new Padding(12, 4, 12, 4),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 4, 8, 4)
            };
            if (primary)
            {
                b.BackColor = Color.FromArgb(30, 120, 180);
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
            }
            else
            {
                b.BackColor = Color.FromArgb(240, 242, 245);
                b.FlatAppearance.BorderColor = Color.FromArgb(210, 214, 220);
            }

            return b;
        }
    }
