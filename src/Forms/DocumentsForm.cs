using TowBill.Models;
using TowBill.Services;
using TowBill.Ui;

namespace TowBill.Forms;

/// <summary>
/// The PDFs, photos and other files kept with one saved case: add, open and remove them.
/// </summary>
public sealed class DocumentsForm : Form
{
    private readonly AppServices _app;
    private readonly long _caseId;
    private readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        BorderStyle = BorderStyle.None,
        Dock = DockStyle.Fill
    };
    private readonly Label _empty = Theme.MutedLabel("No files yet — click Add… to attach PDFs or photos.");

    public DocumentsForm(AppServices app, long caseId)
    {
        _app = app;
        _caseId = caseId;
        var c = app.Cases.GetById(caseId) ?? throw new InvalidOperationException($"Case not found for id {caseId}.");

        Text = "PDFs & files — Tow Bill";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 520);
        MinimumSize = new Size(600, 400);
        MinimizeBox = false;
        Font = Theme.FontUi(9.5f);
        BackColor = Theme.ContentBg;

        var header = Theme.HeaderBar("PDFs & files", $"Case {c.CaseNumber}  ·  {c.VehicleLabel}");

        _list.Columns.Add("File", 300);
        _list.Columns.Add("Kind", 80);
        _list.Columns.Add("Added", 160);
        _list.Columns.Add("Size", 90, HorizontalAlignment.Right);
        _list.DoubleClick += (_, _) => OpenSelected();
        _empty.Location = new Point(16, 16);

        // The card holds the list inside a 12 px margin so its rounded border stays visible.
        var card = Theme.Card();
        card.Padding = new Padding(12);
        card.Dock = DockStyle.Fill;
        card.Controls.Add(_empty);
        card.Controls.Add(_list);
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = Theme.ContentBg };
        content.Controls.Add(card);

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Theme.Surface };
        var add = Theme.PrimaryButton("Add…", 100);
        add.Location = new Point(20, 17);
        add.Click += (_, _) => AddFromDialog();
        var open = Theme.SecondaryButton("Open", 90);
        open.Location = new Point(130, 17);
        open.Click += (_, _) => OpenSelected();
        var remove = Theme.DangerButton("Remove", 100);
        remove.Location = new Point(230, 17);
        remove.Click += (_, _) => RemoveSelected();
        var close = Theme.SecondaryButton("Close", 100);
        close.DialogResult = DialogResult.Cancel;
        bottom.Controls.AddRange(new Control[] { add, open, remove });
        Theme.AlignRight(bottom, 20, 17, close);
        CancelButton = close;

        Controls.Add(content);
        Controls.Add(bottom);
        Controls.Add(header);
        ReloadList();
    }

    private void ReloadList()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var d in _app.Cases.GetDocuments(_caseId))
        {
            var item = new ListViewItem(new[]
            {
                d.FileName,
                d.Kind == DocumentKind.Pdf ? "PDF" : d.Kind.ToString(),
                d.AddedUtc.ToLocalTime().ToString("g"),
                SizeText(d.SizeBytes)
            }) { Tag = d };
            _list.Items.Add(item);
        }

        _list.EndUpdate();
        // Read from the count: Visible reads false until the form itself is shown.
        var any = _list.Items.Count > 0;
        _list.Visible = any;
        _empty.Visible = !any;
    }

    private void AddFromDialog()
    {
        using var dialog = FileDialogs.CreateOpen(
            "Add files to the case",
            "PDFs and photos|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|All files|*.*",
            multiselect: true);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var refused = AddFiles(dialog.FileNames);
        if (refused is not null)
            MessageBox.Show(this, refused, "PDFs & files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Copies each file into the case's folder, its kind taken from the extension; a file the
    /// store refuses is skipped and named in the returned text (null when all were added).
    /// </summary>
    internal string? AddFiles(IEnumerable<string> paths)
    {
        var refused = new List<string>();
        foreach (var path in paths)
        {
            FileDialogs.RememberOpenPath(path);
            try
            {
                _app.Documents.AddFile(_caseId, path, KindOf(path));
            }
            catch (Exception ex)
            {
                refused.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }

        ReloadList();
        return refused.Count == 0 ? null : "Not added:\n" + string.Join("\n", refused);
    }

    private static DocumentKind KindOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => DocumentKind.Pdf,
        ".jpg" or ".jpeg" or ".png" or ".bmp" or ".gif" or ".webp" => DocumentKind.Photo,
        _ => DocumentKind.Other
    };

    private static string SizeText(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / (1024.0 * 1024):0.#} MB"
    };

    private CaseDocument? Selected()
    {
        if (_list.SelectedItems.Count > 0) return (CaseDocument)_list.SelectedItems[0].Tag;
        MessageBox.Show(this, "Select a file first.", "PDFs & files", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    private void OpenSelected()
    {
        if (Selected() is not { } doc) return;
        try
        {
            DocumentService.Open(doc);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "PDFs & files", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RemoveSelected()
    {
        if (Selected() is not { } doc) return;
        if (MessageBox.Show(this, $"Remove {doc.FileName} from this case?", "PDFs & files",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        _app.Documents.Remove(doc);
        ReloadList();
    }
}
