using System.Windows.Forms;
using TowBill;

// AppPaths.Root is one static folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TowBill.Tests;

/// <summary>The program's services on a fresh data folder, as Program.Main makes them.</summary>
public static class TestApp
{
    public static AppServices Fresh()
    {
        AppPaths.Root = Path.Combine(Path.GetTempPath(), "towbill-tests", Guid.NewGuid().ToString("N"));
        return new AppServices();
    }

    /// <summary>Every control under the form, at any depth.</summary>
    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
