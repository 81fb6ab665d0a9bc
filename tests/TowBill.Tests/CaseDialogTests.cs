/*
 * Tests the payment dialog, the documents dialog and the case screen's status steps by calling
 * their methods and finding their controls with TestApp.All, rather than by clicking. Each test
 * starts from TestApp.Fresh and adds one case through NewCase; the dialogs are then built on that
 * case's id, so what they show and write can be checked through app.Cases.
 */
using System.Drawing;
using System.Windows.Forms;
using TowBill.Forms;
using TowBill.Models;

namespace TowBill.Tests;

/// <summary>
/// The payment and files dialogs through their own OK and Add paths, and the case screen's status
/// steps; needs a display (Xvfb).
/// </summary>
public class CaseDialogTests
{
    /// <summary>
    /// The payment test expects only one activity entry after a zero payment, and counts on the
    /// message given to Insert being that entry.
    /// </summary>
    private static long NewCase(AppServices app) =>
        app.Cases.Insert(new VehicleCase { TowDate = DateTime.Today, StorageStartDate = DateTime.Today }, "Case created.");

    /// <summary>
    /// SetLength alone sets the size, so the file holds only zero bytes; only its length matters to
    /// the size limit and to the size column. The using closes the file before the path is
    /// returned.
    /// </summary>
    private static string NewFile(string name, long length)
    {
        var path = Path.Combine(AppPaths.Root, name);
        using var fs = File.Create(path);
        fs.SetLength(length);
        return path;
    }

    [Fact]
    public void PaymentStartsAtTheBalanceLowersItOnTheBoardAndLogsIt_ZeroWritesNothing()
    {
        var app = TestApp.Fresh();
        var id = NewCase(app);
        var before = app.Cases.GetBoardCases().Single().Balance;
        using var form = new PaymentForm(app, id);
        // The dialog's only number box starts at the case's balance as the board shows it.
        Assert.Equal(before, TestApp.All(form).OfType<NumericUpDown>().Single().Value);

        // Record returns null when the payment is taken and a message when it is refused. A zero
        // amount is refused and writes neither a payment nor an activity entry.
        Assert.NotNull(form.Record(0m, "Cash", ""));
        Assert.Empty(app.Cases.GetPayments(id));
        Assert.Single(app.Cases.GetActivity(id));

        Assert.Null(form.Record(50m, "Card", "deposit"));
        Assert.Equal(before - 50m, app.Cases.GetBoardCases().Single().Balance);
        Assert.Equal("deposit", Assert.Single(app.Cases.GetPayments(id)).Note);
        // GetActivity(id)[0] is the payment entry and not "Case created.", so the newest entry
        // comes first. The amount is formatted with the current culture's currency format, as the
        // dialog writes it.
        Assert.Equal($"Payment {50m:C} (Card).", app.Cases.GetActivity(id)[0].Message);
    }

    [Fact]
    public void AddedFilesAreListedByKindStoredUnderTheCaseAndGoneAfterRemoval()
    {
        var app = TestApp.Fresh();
        var id = NewCase(app);
        using var form = new DocumentsForm(app, id);

        // A null result means every file was taken. The kind follows the extension regardless of
        // case, so front.JPG is still a photo.
        Assert.Null(form.AddFiles(new[] { NewFile("title.pdf", 3), NewFile("front.JPG", 5), NewFile("notes.txt", 2048) }));

        var docs = app.Cases.GetDocuments(id);
        Assert.Equal(3, docs.Count);
        Assert.Equal(DocumentKind.Pdf, docs.Single(d => d.FileName == "title.pdf").Kind);
        Assert.Equal(DocumentKind.Photo, docs.Single(d => d.FileName == "front.JPG").Kind);
        Assert.Equal(DocumentKind.Other, docs.Single(d => d.FileName == "notes.txt").Kind);
        Assert.All(docs, d => Assert.Equal(AppPaths.CaseDocumentsFolder(id), Path.GetDirectoryName(d.StoredPath)));
        Assert.All(docs, d => Assert.True(File.Exists(d.StoredPath)));
        var rows = TestApp.All(form).OfType<ListView>().Single().Items.Cast<ListViewItem>()
            .Select(r => $"{r.SubItems[0].Text}|{r.SubItems[1].Text}|{r.SubItems[3].Text}").ToList();
        // Columns 0, 1 and 3 are the name, the kind and the size; 3 bytes shows as "3 B" and 2048
        // bytes as "2 KB".
        Assert.Contains("title.pdf|PDF|3 B", rows);
        Assert.Contains("notes.txt|Other|2 KB", rows);

        var pdf = docs.Single(d => d.Kind == DocumentKind.Pdf);
        // Remove drops the record and also deletes the stored copy under the case folder.
        app.Documents.Remove(pdf);
        Assert.DoesNotContain(app.Cases.GetDocuments(id), d => d.Id == pdf.Id);
        Assert.False(File.Exists(pdf.StoredPath));
    }

    [Fact]
    public void FileOver12MbIsRefusedAndTheOthersStillAdded()
    {
        var app = TestApp.Fresh();
        var id = NewCase(app);
        using var form = new DocumentsForm(app, id);

        // 12 * 1024 * 1024 + 1 = 12,582,913 bytes, one byte over the limit; a refusal does not
        // stop the rest of the batch.
        var refused = form.AddFiles(new[] { NewFile("scan.pdf", 12 * 1024 * 1024 + 1), NewFile("title.pdf", 10) });

        Assert.Contains("scan.pdf: File exceeds 12 MB limit.", refused);
        Assert.Equal("title.pdf", Assert.Single(app.Cases.GetDocuments(id)).FileName);
        // Only title.pdf is copied, so a refused file leaves nothing in the case folder.
        Assert.Single(Directory.GetFiles(AppPaths.CaseDocumentsFolder(id)));
    }

    [Fact]
    public void PickingAStatusOnTheCaseScreenHighlightsItsStep()
    {
        var app = TestApp.Fresh();
        using var form = new CaseForm(app, NewCase(app));
        // Only labels directly inside a FlowLayoutPanel count, so another label with the same text
        // elsewhere on the form is not picked up.
        Label Step(string text) => TestApp.All(form).OfType<Label>().Single(l => l.Parent is FlowLayoutPanel && l.Text == text);

        // The enum value is used as the index, so this relies on the status list holding its items
        // in CaseStatus order.
        TestApp.All(form).OfType<ComboBox>().Single(c => c.Items.Contains("Released")).SelectedIndex = (int)CaseStatus.Released;

        Assert.Equal(Color.White, Step("Released").ForeColor);
        Assert.NotEqual(Color.White, Step("On lot").ForeColor);
    }
}
