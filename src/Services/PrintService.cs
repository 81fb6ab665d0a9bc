/*
 * Builds three PDF layouts with QuestPDF's fluent API: an invoice listing fee lines and totals, a
 * receipt for one payment, and a table of abandoned vehicles. The Header and CaseBlock helpers
 * supply the business heading and the case details that the documents share. Each Create method
 * renders straight to the given path and returns that path, so a caller can pass it to OpenPdf.
 * The static constructor sets the QuestPDF license before any document is built.
 */
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TowBill.Models;

namespace TowBill.Services;

/// <summary>Creates invoice, receipt and abandoned-vehicle report PDFs with QuestPDF.</summary>
public static class PrintService
{
    /// <summary>
    /// A static constructor runs before the first use of any member, so the license is set before
    /// any Document.Create call.
    /// </summary>
    static PrintService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public static string CreateInvoicePdf(VehicleCase c, AppSettings s, FeeBreakdown fees, decimal paid, string outputPath)
    {
        // Clamped at zero so an overpayment prints no negative balance: a total of 250 with 300
        // paid shows 0. The receipt, by contrast, prints whatever balance its caller passes.
        var balance = Math.Max(0, fees.Total - paid);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(10));

                // Only the title differs between documents; the business details come from the
                // settings.
                page.Header().Element(e => Header(e, s, "INVOICE"));

                page.Content().Column(col =>
                {
                    col.Spacing(10);

                    col.Item().Element(e => CaseBlock(e, c));

                    col.Item().Text("Charges").SemiBold().FontSize(12);
                    // Relative widths 4:1 give the description four fifths of the row and the
                    // amount one fifth.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(1);
                        });

                        table.Header(h =>
                        {
                            h.Cell().BorderBottom(1).Padding(4).Text("Description").SemiBold();
                            h.Cell().BorderBottom(1).Padding(4).AlignRight().Text("Amount").SemiBold();
                        });

                        foreach (var line in fees.Lines)
                        {
                            table.Cell().Padding(4).Text(line.Description);
                            // "C" formats with the current culture, so the currency symbol and
                            // separators follow the machine's regional settings; the same applies
                            // to every {x:C} below.
                            table.Cell().Padding(4).AlignRight().Text(line.Amount.ToString("C"));
                        }
                    });

                    col.Item().AlignRight().Text($"Subtotal: {fees.Subtotal:C}");
                    // Printed only when there is a positive discount; the amount is stored as
                    // positive, so a minus sign is prepended here, e.g. "-$10.00".
                    if (fees.Discount > 0) col.Item().AlignRight().Text($"Discount: -{fees.Discount:C}");
                    col.Item().AlignRight().Text($"Total: {fees.Total:C}").FontSize(12).SemiBold();
                    col.Item().AlignRight().Text($"Paid: {paid:C}");
                    col.Item().AlignRight().Text($"Balance due: {balance:C}").FontSize(12).SemiBold();

                    if (!string.IsNullOrWhiteSpace(c.Notes))
                        col.Item().PaddingTop(12).Text("Notes: " + c.Notes);
                });

                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("Generated ");
                    // The stamp is local time at the moment of rendering, in the short "g"
                    // date-time form.
                    t.Span(DateTime.Now.ToString("g"));
                    t.Span("  ·  Tow Bill");
                });
            });
        }).GeneratePdf(outputPath);

        return outputPath;
    }

    public static string CreateReceiptPdf(VehicleCase c, AppSettings s, Payment payment, decimal totalPaid, decimal balance, string outputPath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Element(e => Header(e, s, "PAYMENT RECEIPT"));

                page.Content().Column(col =>
                {
                    col.Spacing(8);
                    col.Item().Element(e => CaseBlock(e, c));
                    // The stored UTC timestamp is converted to local time for display.
                    col.Item().Text($"Payment date: {payment.PaidAtUtc.ToLocalTime():g}");
                    col.Item().Text("Method: " + payment.Method);
                    col.Item().Text($"Amount paid: {payment.Amount:C}").FontSize(12).SemiBold();
                    if (!string.IsNullOrWhiteSpace(payment.Note))
                        col.Item().Text("Note: " + payment.Note);
                    // Both figures are supplied by the caller, not derived from this payment.
                    col.Item().PaddingTop(8).Text($"Total paid on case: {totalPaid:C}");
                    col.Item().Text($"Remaining balance: {balance:C}").SemiBold();
                });

                page.Footer().AlignCenter().Text("Thank you  ·  Tow Bill");
            });
        }).GeneratePdf(outputPath);

        return outputPath;
    }

    public static string CreateAbandonedReportPdf(IEnumerable<VehicleCase> cases, AppSettings s, string outputPath)
    {
        // The sequence is materialized once, so the same list feeds both the rows and the empty
        // check below.
        var list = cases.ToList();

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(9));
                page.Header().Element(e => Header(e, s, "ABANDONED VEHICLE REPORT"));
                page.Content().Column(col =>
                {
                    // The caption only shows the threshold; this method prints every case it
                    // receives, so the filtering has to happen before the call.
                    col.Item().Text($"Vehicles on lot longer than {s.AbandonedDays} days (not released/picked up).").FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingVertical(8).Table(table =>
                    {
                        // There are six widths to match the six header cells; QuestPDF fills cells
                        // row by row, so each case must add exactly six cells or the columns
                        // shift.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.2f);
                            c.RelativeColumn(2.2f);
                            c.RelativeColumn(1.4f);
                            c.RelativeColumn(0.7f);
                            c.RelativeColumn(1f);
                            c.RelativeColumn(1f);
                        });
                        table.Header(h =>
                        {
                            // A local helper that keeps the six header cells' styling identical.
                            void HeaderCell(string t) => h.Cell().BorderBottom(1).Padding(3).Text(t).SemiBold();
                            HeaderCell("Case #"); HeaderCell("Vehicle"); HeaderCell("VIN"); HeaderCell("Days"); HeaderCell("Tow date"); HeaderCell("Balance");
                        });
                        foreach (var c in list)
                        {
                            table.Cell().Padding(3).Text(c.CaseNumber);
                            table.Cell().Padding(3).Text(c.VehicleLabel);
                            table.Cell().Padding(3).Text(c.Vin);
                            table.Cell().Padding(3).Text(c.DaysOnLot.ToString());
                            table.Cell().Padding(3).Text(c.TowDate.ToString("MM/dd/yyyy"));
                            table.Cell().Padding(3).Text(c.Balance.ToString("C"));
                        }
                    });
                    // With no cases the table still shows its header row, and this message follows
                    // it.
                    if (list.Count == 0)
                        col.Item().Text("No abandoned vehicles matched.");
                });
            });
        }).GeneratePdf(outputPath);

        return outputPath;
    }

    /// <summary>
    /// The business name always appears, while address and phone lines are added only when they are
    /// non-blank; a horizontal rule then separates the header from the content.
    /// </summary>
    static void Header(IContainer container, AppSettings s, string title)
    {
        container.Column(col =>
        {
            col.Item().Text(s.BusinessName).FontSize(16).SemiBold();
            if (!string.IsNullOrWhiteSpace(s.BusinessAddress)) col.Item().Text(s.BusinessAddress);
            if (!string.IsNullOrWhiteSpace(s.BusinessPhone)) col.Item().Text(s.BusinessPhone);

            col.Item().PaddingTop(8).Text(title).FontSize(14).SemiBold();

            col.Item().PaddingBottom(8).LineHorizontal(1).LineColor(Colors.Grey.Medium);
        });
    }

    static void CaseBlock(IContainer container, VehicleCase c)
    {
        container.Column(col =>
        {
            col.Item().Text("Case #: " + c.CaseNumber).SemiBold();
            col.Item().Text("Vehicle: " + c.VehicleLabel);
            col.Item().Text("VIN: " + c.Vin);
            // Dates use a fixed MM/dd/yyyy pattern regardless of culture, unlike the currency
            // amounts.
            col.Item().Text($"Tow date: {c.TowDate:MM/dd/yyyy}   Storage start: {c.StorageStartDate:MM/dd/yyyy}");
            if (!string.IsNullOrWhiteSpace(c.OwnerName)) col.Item().Text("Owner: " + c.OwnerName + "  " + c.OwnerPhone);
            if (!string.IsNullOrWhiteSpace(c.Agency)) col.Item().Text("Agency: " + c.Agency);
            // The status is shown as the text from CaseWorkflow.StatusLabel rather than its raw
            // value.
            col.Item().Text($"Pay type: {c.PayType}   Status: {CaseWorkflow.StatusLabel(c.Status)}");
        });
    }

    /// <summary>
    /// Shell execution opens the file with the operating system's default PDF handler; exceptions
    /// are not caught here.
    /// </summary>
    public static void OpenPdf(string path)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        });
    }
}
