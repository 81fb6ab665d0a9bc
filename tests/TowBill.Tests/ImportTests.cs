/*
 * Tests the import of encrypted save files from a folder through ImpoundTrackerImportService, and
 * the seeding of police agencies from a ZIP code through AgencySeedService. WriteImp produces the
 * save files by reading the program's key and IV with reflection and encrypting serialized JSON,
 * so the importer receives files it can decrypt. Each test starts from TestApp.Fresh, writes its
 * files into a folder under AppPaths.Root and checks the outcome through app.Cases and
 * app.Lookups.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TowBill.Models;
using TowBill.Services;

namespace TowBill.Tests;

public class ImportTests
{
    [Fact]
    public void FolderImportTakesEachGoodFileOnceSkipsKnownVinsAndReportsBadFiles()
    {
        var app = TestApp.Fresh();
        var folder = Path.Combine(AppPaths.Root, "imp");
        Directory.CreateDirectory(folder);
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 tow slip");
        // The fields use mixed types on purpose: the VIN is lower case, TruckHours is a number,
        // Discount is a numeric string and DriverHours is empty. The asserts below show how the
        // importer turns each one into a value.
        WriteImp(folder, "a-good.imp", new
        {
            TowDate = "2024-03-05T00:00:00", StorageStart = "2024-03-06T00:00:00", VIN = "1ftfw1e50jfa00002",
            Year = "2018", Make = "Ford", Model = "F-150", Color = "Blue", TowLocation = "I-69 mm 13",
            TowAgency = "Coldwater PD", ReportNumber = "R-77", Notes = "Keys in office",
            TruckHours = 2.5, DriverHours = "", Discount = "15.50", PaymentType = "Insurance",
            PrivateProperty = true, SecondTruck = true, ImpoundModifierGate = true,
            Documents = new[] { new { FileName = "tow-slip.pdf", MediaType = "application/pdf", Content = pdf, AddedUtc = "2024-03-05T14:00:00Z" } },
        });
        // Five bytes are not a whole AES block, so this file cannot be decrypted. Its .imp911
        // extension still gets it counted, while readme.txt below is not counted at all.
        File.WriteAllBytes(Path.Combine(folder, "b-corrupt.imp911"), new byte[] { 1, 2, 3, 4, 5 });
        WriteImp(folder, "c-known.imp", new { TowDate = "2024-03-07T00:00:00", VIN = "2HGFC2F59JH500001" });
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not a save file");
        // A case already holding c-known's VIN makes that file count as skipped.
        app.Cases.Insert(new VehicleCase { Vin = "2HGFC2F59JH500001", TowDate = new DateTime(2024, 3, 7), StorageStartDate = new DateTime(2024, 3, 7) }, "Case created.");

        var first = new ImpoundTrackerImportService(app).ImportFromFolder(folder);

        // a-good is imported, c-known skipped and b-corrupt failed: 1 + 1 + 1 = 3 of the four
        // files, with readme.txt left out.
        Assert.Equal((1, 1, 1), (first.Imported, first.Skipped, first.Failed));
        Assert.StartsWith("b-corrupt.imp911: ", Assert.Single(first.Errors));
        // The lower-case VIN comes back upper-cased.
        var c = app.Cases.GetBoardCases(onLotOnly: false).Single(x => x.Vin == "1FTFW1E50JFA00002");
        Assert.Equal((new DateTime(2024, 3, 5), new DateTime(2024, 3, 6)), (c.TowDate, c.StorageStartDate));
        Assert.Equal("2018 Ford F-150 Blue I-69 mm 13 Coldwater PD R-77 Keys in office",
            string.Join(" ", c.VehicleLabel, c.Color, c.TowLocation, c.Agency, c.PoliceReportNumber, c.Notes));
        // The empty DriverHours arrives as 1, and "15.50" becomes 15.50m.
        Assert.Equal((2.5m, 1m, 15.50m), (c.TruckHours, c.DriverHours, c.Discount));
        // "Insurance" maps to InsurancePay, and PrivateProperty gives a PrivateParty hold with the
        // case on hold.
        Assert.Equal((PayType.InsurancePay, HoldReason.PrivateParty, CaseStatus.OnHold), (c.PayType, c.HoldReason, c.Status));
        // SecondTruck and ImpoundModifierGate set SecondTruck and ApplyGateFee; flags missing from
        // the file stay false.
        Assert.True(c.SecondTruck && c.ApplyGateFee && !c.SecondDriver && !c.ApplyAdminFee);
        Assert.Contains(app.Cases.GetActivity(c.Id), a => a.Message == "Imported from Impound Tracker: a-good.imp");
        var doc = Assert.Single(app.Cases.GetDocuments(c.Id));
        Assert.Equal(("tow-slip.pdf", DocumentKind.Pdf), (doc.FileName, doc.Kind));
        // The document's Content bytes, serialized by System.Text.Json as base64, are stored
        // unchanged.
        Assert.Equal(pdf, File.ReadAllBytes(doc.StoredPath));

        var second = new ImpoundTrackerImportService(app).ImportFromFolder(folder);

        // The unreadable file is never recorded, so it fails again rather than being skipped.
        Assert.Equal((0, 2, 1), (second.Imported, second.Skipped, second.Failed));
        // Two cases remain: the imported one and the one inserted before the first run.
        Assert.Equal(2, app.Cases.GetBoardCases(onLotOnly: false).Count);
    }

    [Fact]
    public void ImportedStatusFollowsScrappedThenPickedUpThenReleasedThenHold()
    {
        var app = TestApp.Fresh();
        var folder = Path.Combine(AppPaths.Root, "imp");
        Directory.CreateDirectory(folder);
        var day = "2024-04-01T00:00:00";
        // V1 sets Scrapped, PickedUp and Released and expects Disposed, and V2 expects PickedUp
        // over Released. V4 sets no flag and no PaymentType and expects OnLot with CustomerPay.
        WriteImp(folder, "1.imp", new { TowDate = day, VIN = "V1", Scrapped = true, ScrappedAt = "2024-04-20T10:00:00Z", PickedUp = true, Released = true });
        WriteImp(folder, "2.imp", new { TowDate = day, VIN = "V2", PickedUp = true, PickedUpAt = "2024-04-10T10:00:00Z", Released = true, PoliceTow = true });
        WriteImp(folder, "3.imp", new { TowDate = day, VIN = "V3", Released = true, NoContact = true });
        // This document has only a name and content; the .jpg name alone makes it a photo.
        WriteImp(folder, "4.imp", new { TowDate = day, VIN = "V4", Documents = new[] { new { FileName = "front.jpg", Content = new byte[] { 9 } } } });

        Assert.Equal(4, new ImpoundTrackerImportService(app).ImportFromFolder(folder).Imported);

        var byVin = app.Cases.GetBoardCases(onLotOnly: false).ToDictionary(x => x.Vin);
        Assert.Equal((CaseStatus.Disposed, new DateTime(2024, 4, 20, 10, 0, 0)), (byVin["V1"].Status, byVin["V1"].DisposedUtc!.Value.ToUniversalTime()));
        Assert.Equal((CaseStatus.PickedUp, new DateTime(2024, 4, 10, 10, 0, 0)), (byVin["V2"].Status, byVin["V2"].PickedUpUtc!.Value.ToUniversalTime()));
        Assert.Equal((CaseStatus.Released, HoldReason.NoContact), (byVin["V3"].Status, byVin["V3"].HoldReason));
        Assert.Equal((CaseStatus.OnLot, PayType.CustomerPay), (byVin["V4"].Status, byVin["V4"].PayType));
        Assert.Equal(DocumentKind.Photo, Assert.Single(app.Cases.GetDocuments(byVin["V4"].Id)).Kind);
    }

    [Fact]
    public void ZipSeedsTownPdsSheriffAndStatePoliceOnceAndUnknownZipAddsNothing()
    {
        var app = TestApp.Fresh();
        var seed = new AgencySeedService(app.Lookups);

        // The result is the count of agencies added, and the location comes out through the out
        // parameter.
        var added = seed.SeedFromZip("49036", out var location);

        Assert.Equal(("Coldwater", "Branch", "MI"), (location!.Value.City, location.Value.County, location.Value.State));
        var agencies = app.Lookups.Get("agency");
        var expected = new[] { "Coldwater PD", "Bronson PD", "Quincy PD", "Union City PD", "Sherwood PD", "Montgomery PD", "Branch County Sheriff", "MSP" };
        Assert.Equal(expected.Length, added);
        // A subset check, because the lookup may hold agencies that were there before seeding.
        Assert.Subset(new HashSet<string>(agencies), new HashSet<string>(expected));
        Assert.DoesNotContain("Hillsdale PD", agencies);

        // A ZIP+4 gives 0 rather than -1, so it is read as the same ZIP and adds nothing twice. An
        // unknown ZIP gives -1 with no location and leaves the list unchanged.
        Assert.Equal(0, seed.SeedFromZip("49036-1234", out _));
        Assert.Equal(-1, seed.SeedFromZip("99999", out var unknown));
        Assert.Null(unknown);
        Assert.Equal(agencies, app.Lookups.Get("agency"));
    }

    /// <summary>Writes the JSON of data as an encrypted save file, with the program's own key.</summary>
    private static void WriteImp(string folder, string name, object data)
    {
        // Reads the private static Key and Iv fields of ImpoundTrackerCrypto; the null-forgiving
        // operators make this throw if a field is renamed.
        static byte[] Field(string n) =>
            (byte[])typeof(ImpoundTrackerCrypto).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Aes.Create defaults to CBC mode with PKCS7 padding, and TransformFinalBlock pads the
        // last block, so any JSON length makes a valid file.
        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor(Field("Key"), Field("Iv"));
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data));
        File.WriteAllBytes(Path.Combine(folder, name), encryptor.TransformFinalBlock(plain, 0, plain.Length));
    }
}
