/*
 * Runs a sequence of UI checks on the main form and then writes a JSON report. Each group of
 * checks gets a database file with a fresh name in the output folder. The first two forms share
 * one store and scheduler. The direct-link, sorting and grouping forms each get their own store
 * and scheduler, so their settings stay apart. All forms share one browser, one notifier that
 * discards notices and one auto-reset wait handle. The report is written only after every group
 * returns, so its fixed true values are reached only when no check has thrown.
 */
using System.Runtime.InteropServices;
using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// Exercises the offer list views with temporary databases and writes a
/// summary of the checks.
/// </summary>
internal static class OfferUiSmoke
{
    /// <summary>
    /// Each group of checks runs on its own form, and each form is closed before the next one is
    /// created. A check that throws ends the run before the report is written.
    /// </summary>
    internal static async Task Run(string output)
    {
        // A GUID in the file name keeps repeated runs in the same output folder from reopening an
        // earlier database.
        using var store = new Store(Path.Combine(output, "offers-" +
            Guid.NewGuid().ToString("N") + ".db"));
        // Settings are saved before any form is built, so the form starts with the first-run state
        // off and the threshold option on.
        store.SaveSettings(new AppSettings { FirstRun = false, ThresholdPercent = true });
        var notifier = new Silent();
        var scheduler = new Scheduler(store, [], notifier, null);
        using var browser = new PortalBrowser(output, store.Settings);
        using var wake = new EventWaitHandle(false, EventResetMode.AutoReset);
        using (var form = new MainForm(store, scheduler, notifier, output,
                wake, false, true, browser))
        {
            form.Show();
            // ExitForTest sits in finally so the form is shut down even when the check throws; the
            // exception still propagates and stops the run.
            try { form.VerifyOfferViews(output); }
            finally { form.ExitForTest(); }
        }
        // A new form on the same store is created only after the first one has been exited and
        // disposed, and it runs the saved-filter check.
        using (var form = new MainForm(store, scheduler, notifier, output,
                wake, false, true, browser))
        {
            form.Show();
            try { form.VerifySavedOfferFilter(); }
            finally { form.ExitForTest(); }
        }
        using var directStore = new Store(Path.Combine(output, "direct-links-" +
            Guid.NewGuid().ToString("N") + ".db"));
        directStore.SaveSettings(new AppSettings { FirstRun = false, ShowPhotoPreview = true });
        // opened collects the URLs the direct-link form passes to its open callback; groupLinks
        // does the same for the grouping form.
        var opened = new List<string>();
        var groupLinks = new List<string>();
        using (var form = new MainForm(directStore, new Scheduler(directStore, [],
                notifier, null), notifier, output, wake, false, true, browser,
                url =>
                {
                    // A URL ending in /fails makes the callback throw, so the check can exercise
                    // the path where opening a link fails; such URLs are never added to opened.
                    if (url.EndsWith("/fails"))
                        throw new InvalidOperationException(
                            "Test: nie można uruchomić przeglądarki");
                    opened.Add(url);
                }))
        {
            form.Show();
            try
            {
                form.VerifyDirectOfferOpening(output, opened);
                // The photo preview check is awaited on the same form and store, after the
                // direct-opening check has finished.
                await form.VerifyPhotoPreview(output);
            }
            finally { form.ExitForTest(); }
        }
        using var sortingStore = new Store(Path.Combine(output, "sorting-" +
            Guid.NewGuid().ToString("N") + ".db"));
        sortingStore.SaveSettings(new AppSettings { FirstRun = false });
        using (var form = new MainForm(sortingStore, new Scheduler(sortingStore,
                [], notifier, null), notifier, output, wake, false, true,
                browser))
        {
            form.Show();
            try { form.VerifyCarSorting(output); }
            finally { form.ExitForTest(); }
        }
        using var groupingStore = new Store(Path.Combine(output, "grouping-" +
            Guid.NewGuid().ToString("N") + ".db"));
        // Photo preview is switched off here, while the direct-link store turns it on.
        groupingStore.SaveSettings(new AppSettings {
            FirstRun = false,
            ShowPhotoPreview = false
        });
        using (var form = new MainForm(groupingStore, new Scheduler(
                groupingStore, [], notifier, null), notifier, output, wake,
                false, true, browser, url => groupLinks.Add(url)))
        {
            form.Show();
            try { form.VerifyCarGroups(output, groupLinks); }
            finally { form.ExitForTest(); }
        }
        // The flags and the limit of 30 are constants.
        File.WriteAllText(Path.Combine(output, "offers-ui-test.json"),
            Json.Write(new {
                byCost = true, pastSince = true, byCostRow = true,
                savedFilter = true, directOpening = true, photoButton = true,
                photoPreview = true, limit = 30,
                byKm = true, previous = true, next = true, close = true,
                photoPaging = true, photoNavigation = true, prefetch = true,
                active = true, sorting = true, groups = true }));
    }

    /// <summary>
    /// Notifier that drops every notice, so no notification appears during the run.
    /// </summary>
    private sealed class Silent : INotifier
    { public void Show(Notice n) { } }
}
