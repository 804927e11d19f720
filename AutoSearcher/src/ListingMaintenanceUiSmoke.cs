/*
 * Creates a throwaway Store with a unique file name under output and saves settings with FirstRun
 * off. It then opens a MainForm on a scheduler with no portal adapters, a silent notifier and a
 * PortalBrowser. It runs the maintenance check and exits the form afterwards, even when the check
 * throws.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// Runs MainForm.VerifyListingMaintenance on its own temporary database, as OfferUiSmoke does for
/// the offer checks.
/// </summary>
internal static class ListingMaintenanceUiSmoke
{
    internal static void Run(string output)
    {
        using var store = new Store(Path.Combine(output, "maintenance-" + Guid.NewGuid().ToString("N") + ".db"));
        store.SaveSettings(new AppSettings { FirstRun = false });
        var notifier = new Silent();
        using var browser = new PortalBrowser(output, store.Settings);
        using var wake = new EventWaitHandle(false, EventResetMode.AutoReset);
        using var form = new MainForm(store, new Scheduler(store, [], notifier, null), notifier, output, wake, false, true, browser);
        form.Show();
        try { form.VerifyListingMaintenance(output); }
        finally { form.ExitForTest(); }
    }

    /// <summary>
    /// Discards every notice so the check raises no notifications.
    /// </summary>
    private sealed class Silent : INotifier { public void Show(Notice notice) { } }
}
