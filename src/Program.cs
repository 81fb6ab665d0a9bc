using TowBill.Billing;
using TowBill.Forms;

namespace TowBill;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += (_, e) =>
            MessageBox.Show(e.Exception.Message, "Tow Bill", MessageBoxButtons.OK, MessageBoxIcon.Error);

        var app = new AppServices();
        var license = new LicenseService();
        if (!PassLicenseGate(license, () =>
            {
                using var dialog = new SubscriptionForm(license);
                dialog.ShowDialog();
            }))
            return;

        Application.Run(new MainForm(app, license));
    }

    /// <summary>
    /// Refreshes the licence; when it can't be used the subscription dialog is shown, and the start
    /// goes on only if the licence can be used once the dialog closes.
    /// </summary>
    internal static bool PassLicenseGate(LicenseService license, Action showSubscription)
    {
        var snapshot = Task.Run(() => license.RefreshAsync()).GetAwaiter().GetResult();
        if (snapshot.CanUseApp) return true;
        showSubscription();
        return license.Snapshot().CanUseApp;
    }
}
