using TowBill.Data;
using TowBill.Services;

namespace TowBill;

/// <summary>
/// What the forms are handed: the repositories over one database under AppPaths.Root, the
/// document store and the VIN decoder.
/// </summary>
public sealed class AppServices
{
    public CaseRepository Cases { get; }
    public LookupRepository Lookups { get; }
    public SettingsRepository Settings { get; }
    public DocumentService Documents { get; }
    public VinDecodeService VinDecode { get; }

    public AppServices()
    {
        AppPaths.EnsureCreated();
        // The SQLite provider must be set before the first connection opens.
        SQLitePCL.Batteries_V2.Init();
        var db = new Db(Path.Combine(AppPaths.Root, "towbill.db"));
        db.Initialize();
        Settings = new SettingsRepository(db);
        Lookups = new LookupRepository(db);
        Cases = new CaseRepository(db, Settings);
        Documents = new DocumentService(Cases);
        VinDecode = new VinDecodeService();
    }
}
