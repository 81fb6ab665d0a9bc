/*
 * Runs the VIN decoder, bug-report sender, update checker and license refresh against a local
 * StandInServer. xUnit builds a new instance for each test, so every test gets its own temp folder
 * and a server on a freshly chosen loopback port. The four URL environment variables are pointed
 * at that server, and Dispose stops it and restores them. The server keeps sent bug reports in
 * BugFile and serves LatestFile, which tests read and write directly.
 */
using System.Net;
using System.Net.Sockets;
using StandIns;
using TowBill.Billing;
using TowBill.Services;

namespace TowBill.Tests;

/// <summary>The program's outside calls, pointed by its settings at the stand-ins in stubs/.</summary>
public sealed class StandInTests : IDisposable
{
    private static readonly string[] Settings =
        { "TOWBILL_VPIC_URL", "TOWBILL_BILLING_URL", "TOWBILL_BUG_REPORT_URL", "TOWBILL_UPDATE_URL" };

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "towbill-standins", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured during field initialisation, before the constructor overwrites the variables. A
    /// null written back on Dispose removes a variable that was unset.
    /// </summary>
    private readonly string?[] _saved = Settings.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly StandInServer _server;

    public StandInTests()
    {
        Directory.CreateDirectory(_dir);
        // Port 0 lets the OS pick a free port. The listener is stopped right away so StandInServer
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new StandInServer(port, BugFile, LatestFile);

        var root = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("TOWBILL_VPIC_URL", root + "api/");
        Environment.SetEnvironmentVariable("TOWBILL_BILLING_URL", root + "billing");
        Environment.SetEnvironmentVariable("TOWBILL_BUG_REPORT_URL", root + "bugs");
        Environment.SetEnvironmentVariable("TOWBILL_UPDATE_URL", root + "updates/latest.json");
    }

    private string BugFile => Path.Combine(_dir, "bug-reports.txt");
    private string LatestFile => Path.Combine(_dir, "latest.json");

    public void Dispose()
    {
        _server.Dispose();
        for (var i = 0; i < Settings.Length; i++)
            Environment.SetEnvironmentVariable(Settings[i], _saved[i]);
    }

    [Fact]
    public async Task VinDecodeFillsYearMakeAndModelAndFailsForAnUnknownMaker()
    {
        var vin = new VinDecodeService();

        var tesla = await vin.DecodeAsync("5yj3e1ea2kf317000");
        Assert.True(tesla.Success, tesla.Message);
        Assert.Equal(("2019", "TESLA", "Model 3"), (tesla.Year, tesla.Make, tesla.Model));
        Assert.Equal("2003", (await vin.DecodeAsync("1HGCM82633A004352")).Year);

        // An unknown maker prefix gives Success false and a message naming the first three
        // characters.
        var unknown = await vin.DecodeAsync("1M8GDM9AXKP042788");
        Assert.False(unknown.Success);
        Assert.Contains("1M8 is not known", unknown.Message);
        Assert.Equal("", unknown.Year);
    }

    [Fact]
    public async Task BugReportIsSentAndKeptAndOneWithoutSummaryIsRefused()
    {
        await BugReportService.SendAsync(new BugReportRequest { Summary = "Print does nothing", ReplyEmail = "a@b.example" });
        var kept = File.ReadAllText(BugFile);
        Assert.Contains("Print does nothing", kept);
        Assert.Contains("a@b.example", kept);

        // A whitespace-only summary makes SendAsync throw InvalidOperationException whose message
        // carries the 400 status.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => BugReportService.SendAsync(new BugReportRequest { Summary = " " }));
        Assert.Contains("(400)", ex.Message);
    }

    [Fact]
    public async Task UpdateCheckOffersOnlyANewerVersion()
    {
        // Nothing has been written to LatestFile yet, so no update is offered.
        Assert.Null(await UpdateChecker.CheckAsync());

        File.WriteAllText(LatestFile, "{\"version\":\"0.3.5\",\"url\":\"http://127.0.0.1/setup.exe\",\"notes\":\"Fixes.\"}");
        var info = await UpdateChecker.CheckAsync();
        Assert.Equal("0.3.5", info?.Version);

        // A leading "v" is accepted, and a version that is not newer than the running program
        // gives null.
        File.WriteAllText(LatestFile, "{\"version\":\"v0.3.4\"}");
        Assert.Null(await UpdateChecker.CheckAsync());
    }

    [Fact]
    public async Task LicenseRefreshRegistersAndReadsTrial()
    {
        // Called to point AppPaths.Root at a new folder, so the license starts from an empty data
        // folder.
        TestApp.Fresh();
        var license = new LicenseService();

        var snap = await license.RefreshAsync("Lot Nine");

        Assert.Equal(LicenseStatus.Trial, snap.Status);
        Assert.True(snap.CanUseApp);
        Assert.True(snap.ApiReachable, snap.Message);
        Assert.StartsWith("TB", snap.ReferralCode);
        // The refresh also keeps the access token it received in license.State.
        Assert.False(string.IsNullOrEmpty(license.State.AccessToken));
    }
}
