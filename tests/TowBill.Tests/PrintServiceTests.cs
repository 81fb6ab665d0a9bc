/*
 * Renders the invoice, receipt and abandoned-vehicle report through PrintService for cases saved
 * in a fresh store, and checks the text of each PDF. Inputs are built the way the case screen
 * builds them. PdfText writes the file, extracts its text with the external pdftotext tool and
 * collapses whitespace. Expected strings use the same current-culture "C" currency format.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using TowBill.Models;
using TowBill.Services;

namespace TowBill.Tests;

public class PrintServiceTests
{
    [Fact]
    public void InvoiceShowsBusinessCaseEachFeeLineAndTheTotals()
    {
        var app = TestApp.Fresh();
        var settings = app.Settings.Get();
        settings.BusinessName = "Harbor Road Towing";
        // Six days on the lot with the admin, gate and after-hours flags switched on, for the
        // check below that expects at least five fee lines.
        var c = SavedCase(app, "Toyota", -6, addFees: true);
        app.Cases.AddPayment(new Payment { CaseId = c.Id, PaidAtUtc = DateTime.UtcNow, Amount = 100m, Method = "Cash" }, "Payment.");
        // Read back after AddPayment so the PaidTotal passed to the invoice is the stored one,
        // which includes the 100 payment.
        c = app.Cases.GetById(c.Id)!;

        // As CaseForm.PrintInvoice does.
        var breakdown = FeeCalculator.Calculate(c, settings);
        var text = PdfText(path => PrintService.CreateInvoicePdf(c, settings, breakdown, c.PaidTotal, path));

        Assert.Contains("Harbor Road Towing", text);
        Assert.Contains("Case #: " + c.CaseNumber, text);
        Assert.True(breakdown.Lines.Count >= 5);
        foreach (var line in breakdown.Lines)
        {
            // Flattened like the extracted text. Without this, a description holding a line break
            // or a double space could never match.
            Assert.Contains(Flat(line.Description), text);
            Assert.Contains(line.Amount.ToString("C"), text);
        }
        Assert.Contains($"Total: {breakdown.Total:C}", text);
        Assert.Contains($"Paid: {100m:C}", text);
        Assert.Contains($"Balance due: {breakdown.Total - 100m:C}", text);
    }

    [Fact]
    public void ReceiptShowsTheNewestPaymentAndTheRemainingBalance()
    {
        var app = TestApp.Fresh();
        var settings = app.Settings.Get();
        var c = SavedCase(app, "Honda", -3, addFees: false);
        app.Cases.AddPayment(new Payment { CaseId = c.Id, PaidAtUtc = DateTime.UtcNow.AddHours(-2), Amount = 40m, Method = "Cash" }, "Payment.");
        app.Cases.AddPayment(new Payment { CaseId = c.Id, PaidAtUtc = DateTime.UtcNow, Amount = 25.5m, Method = "Card" }, "Payment.");
        c = app.Cases.GetById(c.Id)!;

        // As CaseForm.PrintLastReceipt does.
        var payment = app.Cases.GetPayments(c.Id)[0];
        var total = FeeCalculator.Calculate(c, settings).Total;
        // Clamped at zero so an overpaid case shows no negative balance.
        var balance = Math.Max(0, total - c.PaidTotal);
        var text = PdfText(path => PrintService.CreateReceiptPdf(c, settings, payment, c.PaidTotal, balance, path));

        Assert.Contains($"Amount paid: {25.5m:C}", text);
        // 40 plus 25.5 paid on the case.
        Assert.Contains($"Total paid on case: {65.5m:C}", text);
        Assert.Contains($"Remaining balance: {total - 65.5m:C}", text);
    }

    [Fact]
    public void AbandonedReportListsEachVehicleOrSaysNoneMatched()
    {
        var app = TestApp.Fresh();
        var settings = app.Settings.Get();
        Assert.Contains("No abandoned vehicles matched.",
            PdfText(path => PrintService.CreateAbandonedReportPdf(app.Cases.GetAbandonedCandidates(settings), settings, path)));

        SavedCase(app, "Ford", -45, addFees: false);
        SavedCase(app, "Mazda", -60, addFees: false);
        // Towed 45, 60 and 2 days ago. Only the first two are expected as abandoned candidates.
        SavedCase(app, "Kia", -2, addFees: false);
        var cases = app.Cases.GetAbandonedCandidates(settings);
        var text = PdfText(path => PrintService.CreateAbandonedReportPdf(cases, settings, path));

        Assert.Equal(2, cases.Count);
        foreach (var c in cases)
        {
            Assert.Contains(c.CaseNumber, text);
            Assert.Contains(c.VehicleLabel, text);
            Assert.Contains(c.Balance.ToString("C"), text);
        }
        Assert.DoesNotContain("No abandoned vehicles matched.", text);
    }

    static VehicleCase SavedCase(AppServices app, string make, int towDays, bool addFees)
    {
        var id = app.Cases.Insert(new VehicleCase
        {
            Status = CaseStatus.OnLot,
            Year = "2016",
            Make = make,
            Model = "Sedan",
            TowDate = DateTime.Today.AddDays(towDays),
            StorageStartDate = DateTime.Today.AddDays(towDays),
            ApplyAdminFee = addFees,
            ApplyGateFee = addFees,
            AfterHours = addFees,
        }, "Case created.");
        // Read back so the caller sees what Insert stored, including the case number it assigned.
        return app.Cases.GetById(id)!;
    }

    /// <summary>Writes the PDF into the test's data folder and returns its text, whitespace runs made one space.</summary>
    static string PdfText(Action<string> write)
    {
        // A unique name inside the per-test data folder, so no two PDFs share a path.
        var path = Path.Combine(AppPaths.Root, Guid.NewGuid().ToString("N") + ".pdf");
        write(path);
        // The "-" output argument sends the text to standard output. pdftotext must be on the
        // PATH.
        using var p = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // Read to the end before WaitForExit so the child cannot stall on a full output pipe.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // If pdftotext fails, the test stops here.
        Assert.Equal(0, p.ExitCode);
        return Flat(text);
    }

    /// <summary>
    /// Every whitespace run, newlines included, becomes one space.
    /// </summary>
    static string Flat(string s) => Regex.Replace(s, @"\s+", " ");
}
