using System.Globalization;
using System.Text.Json;
using TowBill.Models;

namespace TowBill.Services;

/// <summary>Finds and reads Impound Tracker save files (.imp / .imp911).</summary>
public static class ImpoundTrackerFileLoader
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The .imp and .imp911 files directly in the folder, by name.</summary>
    public static string[] FindImpoundFiles(string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(p => Path.GetExtension(p).Equals(".imp", StringComparison.OrdinalIgnoreCase)
                     || Path.GetExtension(p).Equals(".imp911", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>The user's Documents folder when it holds save files, else null.</summary>
    public static string? GetDefaultImpoundFolder()
    {
        try
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return !string.IsNullOrWhiteSpace(docs) && Directory.Exists(docs) && FindImpoundFiles(docs).Length > 0
                ? docs
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Decrypts one save file and reads its record and embedded documents.</summary>
    public static ImpoundTrackerLoadResult Load(string path)
    {
        var text = ImpoundTrackerCrypto.Decrypt(File.ReadAllBytes(path));
        using var json = JsonDocument.Parse(text);
        if (json.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Not an Impound Tracker record.");

        var data = json.RootElement.Deserialize<ImpoundTrackerSaveData>(JsonOptions)!;
        var documents = json.RootElement.TryGetProperty("Documents", out var docs) && docs.ValueKind == JsonValueKind.Array
            ? docs.Deserialize<List<ImpoundTrackerEmbeddedDoc>>(JsonOptions)!
            : new List<ImpoundTrackerEmbeddedDoc>();

        return new ImpoundTrackerLoadResult { Data = data, Documents = documents, SourcePath = path };
    }
}

public sealed class ImpoundImportSummary
{
    public int Imported { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; } = new();
}

/// <summary>Puts each Impound Tracker file of a folder on the yard as a case, once.</summary>
public sealed class ImpoundTrackerImportService
{
    private readonly AppServices _app;

    public ImpoundTrackerImportService(AppServices app) => _app = app;

    public ImpoundImportSummary ImportFromFolder(string folder)
    {
        var summary = new ImpoundImportSummary();
        foreach (var path in ImpoundTrackerFileLoader.FindImpoundFiles(folder))
        {
            var fileName = Path.GetFileName(path);
            try
            {
                if (_app.Cases.WasImportedFromFile(fileName))
                {
                    summary.Skipped++;
                    continue;
                }

                var loaded = ImpoundTrackerFileLoader.Load(path);
                var c = ToCase(loaded.Data);
                if (_app.Cases.HasVinOnTowDate(c.Vin, c.TowDate))
                {
                    summary.Skipped++;
                    continue;
                }

                // This text must match what CaseRepository.WasImportedFromFile looks for.
                var id = _app.Cases.Insert(c, "Imported from Impound Tracker: " + fileName);
                foreach (var doc in loaded.Documents)
                    _app.Documents.AddBytes(id, doc.FileName, doc.Content ?? Array.Empty<byte>(), KindOf(doc), doc.AddedUtc);
                summary.Imported++;
            }
            catch (Exception ex)
            {
                summary.Failed++;
                summary.Errors.Add(fileName + ": " + ex.Message);
            }
        }
        return summary;
    }

    private static VehicleCase ToCase(ImpoundTrackerSaveData d)
    {
        var hold = d.PoliceTow ? HoldReason.PoliceTow
            : d.PrivateProperty ? HoldReason.PrivateParty
            : d.Accident ? HoldReason.Accident
            : d.NoContact ? HoldReason.NoContact
            : HoldReason.None;

        var c = new VehicleCase
        {
            TowDate = d.TowDate,
            StorageStartDate = d.StorageStart ?? d.TowDate,
            Vin = (d.VIN ?? "").Trim().ToUpperInvariant(),
            Year = d.Year ?? "",
            Make = d.Make ?? "",
            Model = d.Model ?? "",
            Color = d.Color ?? "",
            TowLocation = d.TowLocation ?? "",
            Agency = d.TowAgency ?? "",
            PoliceReportNumber = d.ReportNumber ?? "",
            Notes = d.Notes ?? "",
            TruckHours = Number(d.TruckHours, 1),
            DriverHours = Number(d.DriverHours, 1),
            Discount = Number(d.Discount, 0),
            PayType = (d.PaymentType ?? "").IndexOf("insurance", StringComparison.OrdinalIgnoreCase) >= 0
                ? PayType.InsurancePay
                : PayType.CustomerPay,
            HoldReason = hold,
            SecondTruck = d.SecondTruck,
            SecondDriver = d.SecondDriver,
            AfterHours = d.AfterHours,
            ApplyAdminFee = d.ImpoundModifierAdmin,
            ApplyFuelSurcharge = d.ImpoundModifierFuel,
            ApplyGateFee = d.ImpoundModifierGate,
        };

        if (d.Scrapped)
        {
            c.Status = CaseStatus.Disposed;
            c.DisposedUtc = d.ScrappedAt;
        }
        else if (d.PickedUp)
        {
            c.Status = CaseStatus.PickedUp;
            c.PickedUpUtc = d.PickedUpAt;
        }
        else if (d.Released) c.Status = CaseStatus.Released;
        else c.Status = hold != HoldReason.None ? CaseStatus.OnHold : CaseStatus.OnLot;
        return c;
    }

    private static decimal Number(string? text, decimal blank) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : blank;

    private static DocumentKind KindOf(ImpoundTrackerEmbeddedDoc doc)
    {
        // A known extension decides first, since MediaType defaults to PDF when a file leaves it out.
        var ext = Path.GetExtension(doc.FileName ?? "").ToLowerInvariant();
        if (ext == ".pdf") return DocumentKind.Pdf;
        if (ext is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".heic" or ".webp")
            return DocumentKind.Photo;
        var media = doc.MediaType ?? "";
        if (media.Equals("application/pdf", StringComparison.OrdinalIgnoreCase)) return DocumentKind.Pdf;
        if (media.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return DocumentKind.Photo;
        return DocumentKind.Other;
    }
}
