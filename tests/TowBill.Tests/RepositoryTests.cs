/*
 * Exercises the case store round trip. Insert assigns a case number, saves the fields and logs one
 * activity line. Delete removes a case together with its activity, payments, document rows and
 * documents folder. Case numbers are today's date as yyyyMMdd plus a three-digit sequence.
 */
using TowBill.Models;

namespace TowBill.Tests;

public class RepositoryTests
{
    [Fact]
    public void SavedCaseReadsBackWithItsActivityLine()
    {
        var app = TestApp.Fresh();
        var c = new VehicleCase
        {
            Status = CaseStatus.OnLot,
            Vin = "1FTFW1E50JFA00001",
            Year = "2018",
            Make = "Ford",
            Model = "F-150",
            Color = "Blue",
            TowDate = DateTime.Today.AddDays(-3),
            StorageStartDate = DateTime.Today.AddDays(-3),
            OwnerName = "Pat Doe",
            TruckHours = 1.5m,
            ApplyGateFee = true,
            PickedUpUtc = null,
        };

        var id = app.Cases.Insert(c, "Case created.");
        var back = app.Cases.GetById(id)!;

        // No CaseNumber was set on the case, so Insert assigned one. The first case in a fresh
        // store gets sequence 001.
        Assert.Equal(DateTime.Today.ToString("yyyyMMdd") + "-001", back.CaseNumber);
        Assert.Equal("2018 Ford F-150", back.VehicleLabel);
        Assert.Equal("1FTFW1E50JFA00001", back.Vin);
        Assert.Equal("Pat Doe", back.OwnerName);
        Assert.Equal(1.5m, back.TruckHours);
        Assert.True(back.ApplyGateFee);
        // Towed three days ago gives 3, because DaysOnLot counts elapsed days, unlike the fee
        // calculator's inclusive storage days.
        Assert.Equal(3, back.DaysOnLot);
        Assert.Equal("Case created.", Assert.Single(app.Cases.GetActivity(id)).Message);
    }

    [Fact]
    public void DeleteRemovesTheCaseRowsAndItsDocumentsFolder()
    {
        var app = TestApp.Fresh();
        var id = app.Cases.Insert(new VehicleCase { TowDate = DateTime.Today, StorageStartDate = DateTime.Today }, "Case created.");
        app.Cases.AddPayment(new Payment { CaseId = id, PaidAtUtc = DateTime.UtcNow, Amount = 20m, Method = "Cash" }, "Payment $20.00 (Cash).");
        app.Documents.AddBytes(id, "title.pdf", new byte[] { 1, 2, 3 }, DocumentKind.Pdf);
        // Taken before Delete, since the check afterwards is that this folder is gone.
        var folder = AppPaths.CaseDocumentsFolder(id);

        app.Cases.Delete(id);

        Assert.Null(app.Cases.GetById(id));
        Assert.Empty(app.Cases.GetActivity(id));
        Assert.Empty(app.Cases.GetPayments(id));
        Assert.Empty(app.Cases.GetDocuments(id));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void AfterADeleteTheNextCaseNumberIsFreeAndSaves()
    {
        var app = TestApp.Fresh();
        // Each call asks NextCaseNumber afresh, so the number depends on what is stored at that
        // moment.
        VehicleCase New() => new() { CaseNumber = app.Cases.NextCaseNumber(), TowDate = DateTime.Today, StorageStartDate = DateTime.Today };
        var first = app.Cases.Insert(New(), "Case created.");
        app.Cases.Insert(New(), "Case created.");
        app.Cases.Delete(first);

        var id = app.Cases.Insert(New(), "Case created.");

        // With -001 deleted and -002 left, a number worked out from the count of stored cases
        // would be -002 again. The expected -003 shows numbering moves past the numbers in use.
        Assert.Equal(DateTime.Today.ToString("yyyyMMdd") + "-003", app.Cases.GetById(id)!.CaseNumber);
    }
}
