/*
 * Checks the startup license gate and the board's case queries and grid. Program.PassLicenseGate
 * takes a callback in place of the lock dialog, so a test can see whether it ran. The board tests
 * insert cases towed a set number of days ago and compare the returned ids in order.
 */
using System.Windows.Forms;
using TowBill.Billing;
using TowBill.Forms;
using TowBill.Models;
using TowBill.Services;

namespace TowBill.Tests;

public class StartAndBoardTests
{
    [Fact]
    public void FreshLicenceIsInTrialAndLetsTheBoardOpen()
    {
        TestApp.Fresh();
        var shown = false;

        var license = new LicenseService();

        Assert.True(Program.PassLicenseGate(license, () => shown = true));
        Assert.False(shown);
        Assert.Equal(LicenseStatus.Trial, license.Snapshot().Status);
    }

    [Fact]
    public void EndedTrialIsLockedAndTheStartEndsAfterTheDialog()
    {
        TestApp.Fresh();
        // The trial ended three days ago, so the license must read as Locked.
        LicenseStore.Save(new LicenseState
        {
            TrialStartedUtc = DateTime.UtcNow.AddDays(-10),
            TrialEndsUtc = DateTime.UtcNow.AddDays(-3),
        });
        var shown = false;

        var license = new LicenseService();

        Assert.False(Program.PassLicenseGate(license, () => shown = true));
        Assert.True(shown);
        Assert.Equal(LicenseStatus.Locked, license.Snapshot().Status);
    }

    [Fact]
    public void BoardFiltersBySearchStatusAndLotAndFlagsAbandoned()
    {
        var app = TestApp.Fresh();
        long Add(string make, CaseStatus status, int daysAgo) => app.Cases.Insert(new VehicleCase
        {
            Make = make,
            Status = status,
            TowDate = DateTime.Today.AddDays(-daysAgo),
            StorageStartDate = DateTime.Today.AddDays(-daysAgo),
        }, "Case created.");
        var old = Add("Ford", CaseStatus.OnLot, 40);
        var held = Add("Toyota", CaseStatus.OnHold, 5);
        var atLimit = Add("Honda", CaseStatus.OnLot, 30);
        var released = Add("Jeep", CaseStatus.Released, 50);

        var board = app.Cases.GetBoardCases();
        // The released case is left out because onLotOnly defaults to true. The rest come newest
        // tow date first.
        Assert.Equal(new[] { held, atLimit, old }, board.Select(c => c.Id));
        // Only the 40-day case is flagged; the 30-day one is not.
        Assert.Equal(new[] { old }, board.Where(c => c.IsAbandonedFlagged).Select(c => c.Id));

        // The search is trimmed and matched against the make without regard to case.
        Assert.Equal(held, Assert.Single(app.Cases.GetBoardCases("  toy ")).Id);
        Assert.Equal(held, Assert.Single(app.Cases.GetBoardCases(statusFilter: CaseStatus.OnHold)).Id);
        // The default onLotOnly hides released cases even when their status is the filter.
        Assert.Empty(app.Cases.GetBoardCases(statusFilter: CaseStatus.Released));
        Assert.Equal(released, Assert.Single(app.Cases.GetBoardCases(statusFilter: CaseStatus.Released, onLotOnly: false)).Id);
        Assert.Equal(4, app.Cases.GetBoardCases(onLotOnly: false).Count);

        var settings = app.Settings.Get();
        settings.AbandonedDays = 4;
        app.Settings.Save(settings);
        // With AbandonedDays at 4, the 5-day held case qualifies too. Candidates come oldest tow
        // date first, and the released case stays out.
        Assert.Equal(new[] { old, atLimit, held }, app.Cases.GetAbandonedCandidates(settings).Select(c => c.Id));
    }

    [Fact]
    public void BoardShowsAPickedStatusWhateverTheLotTick()
    {
        var app = TestApp.Fresh();
        app.Cases.Insert(new VehicleCase { Status = CaseStatus.Released, TowDate = DateTime.Today, StorageStartDate = DateTime.Today }, "Case created.");
        app.Cases.Insert(new VehicleCase { Status = CaseStatus.OnLot, TowDate = DateTime.Today, StorageStartDate = DateTime.Today }, "Case created.");
        using var form = new MainForm(app, new LicenseService());
        var grid = TestApp.All(form).OfType<DataGridView>().Single();
        // Only the on-lot case shows at first.
        Assert.Equal(1, grid.Rows.Count);

        TestApp.All(form).OfType<ComboBox>().Single().SelectedItem = CaseWorkflow.StatusLabel(CaseStatus.Released);

        // Picking Released in the status box shows the released case, whatever the lot tick, with
        // its status label in column 6.
        Assert.Equal(CaseWorkflow.StatusLabel(CaseStatus.Released), grid.Rows.Cast<DataGridViewRow>().Single().Cells[6].Value);
    }
}
