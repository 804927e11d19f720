/*
 * Drives a smoke test of the main form's loading indicators across a scan's lifecycle: running,
 * cancelled, emptied by profile deletion, completed and failed. A temporary store, a scheduler
 * with two portal adapters and a real MainForm share state, and the form is sampled through
 * CaptureLoadingFrame after each stage. Each stage must finish before the next starts, because
 * they reuse the same store and scheduler. Any failed check is held until cleanup has closed the
 * form, then rethrown.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

internal static partial class LoadingUiSmoke
{
    internal static async Task Run(string output)
    {
        // A GUID in "N" format gives a fresh database file on every run, so earlier runs leave no
        // profiles or settings behind.
        using var store = new Store(Path.Combine(output, $"loading-{Guid.NewGuid():N}.db"));
        var names = PortalCatalog.All.Select(p => p.Name).ToArray();
        var profile = new SearchProfile { Name = "Test animacji", Sources = names };
        store.SaveProfile(profile);
        // The second profile reuses the first profile's name but has only one source; its Id is
        // later handed to the Immediate adapter.
        var waitingProfile = new SearchProfile { Name = profile.Name, Sources = ["OTOMOTO"] };
        store.SaveProfile(waitingProfile);
        // Every catalog portal is authorized and first-run is switched off, so the scan can reach
        // all sources.
        store.SaveSettings(new AppSettings { FirstRun = false, AuthorizedSources = names });
        var waiting = new Waiting();
        var immediate = new Immediate { WaitProfileId = waitingProfile.Id };
        INotifier notifier = new Silent();
        // Adapter order in this array is the order the scheduler receives them.
        var scheduler = new Scheduler(store, new IPortalAdapter[] { immediate, waiting }, notifier);
        using var portal = new PortalBrowser(output, store.Settings);
        using var signal = new EventWaitHandle(false, EventResetMode.AutoReset);
        using var form = new MainForm(store, scheduler, notifier, output, signal, false, true, portal, null);
        using var cancellation = new CancellationTokenSource();
        form.Show();
        // The scan is started but not awaited, so the form can be sampled while it is still in
        // progress.
        var active = scheduler.ScanAsync(force: true, cancellation.Token);
        Exception? failure = null;
        try
        {
            var first = form.CaptureLoadingFrame(Path.Combine(output, "loading-frame-1.png"));
            // The delay lets the animation advance, so the two captured angles must differ.
            await Task.Delay(220);
            var second = form.CaptureLoadingFrame(Path.Combine(output, "loading-frame-2.png"));
            if (!first.Visible || !first.Running || first.Angle == second.Angle || first.LoadingRows != 2 || !first.Status.Contains("Skanowanie równoległe"))
                throw new InvalidOperationException("Nieprawidłowy stan animacji pobierania.");
            // The expected figures agree: 5 of 7 checks is about 71.4%, shown as 71, which leaves
            // 29% remaining.
            if (first.Progress != 71 || !first.Label.Contains("5/7 kontroli") || !first.Label.Contains("29% pozostało"))
                throw new InvalidOperationException("Pasek nie pokazuje postępu całej kolejki profili i portali.");
            if (first.ScanButtonEnabled || first.ScanMenuEnabled)
                throw new InvalidOperationException("Przycisk sprawdzania pozostał aktywny podczas skanu.");
            cancellation.Cancel();
            // Only cancellation is swallowed here; any other scan error reaches the outer catch.
            try { await active; } catch (OperationCanceledException) { }
            var stopped = form.CaptureLoadingFrame(Path.Combine(output, "loading-idle.png"));
            if (stopped.Visible || stopped.Running || stopped.LoadingRows != 0)
                throw new InvalidOperationException("Animacja nie zgasła po anulowaniu skanu.");
            if (stopped.Progress != 71 || !stopped.Label.StartsWith("Przerwano"))
                throw new InvalidOperationException("Anulowany skan nie może pokazywać zakończenia.");
            if (!stopped.ScanButtonEnabled || !stopped.ScanMenuEnabled)
                throw new InvalidOperationException("Przycisk sprawdzania nie został przywrócony po anulowaniu.");

            // This scan runs without a token, and all profiles are deleted while it is in flight.
            var removed = scheduler.ScanAsync(force: true, default);
            foreach (var profileToRemove in store.Profiles()) store.DeleteProfile(profileToRemove.Id);
            // If the scan has not finished within three seconds, WaitAsync throws a
            // TimeoutException, which the outer catch records as a failure.
            await removed.WaitAsync(TimeSpan.FromSeconds(3));
            var removedState = form.CaptureLoadingFrame(Path.Combine(output, "loading-profiles-removed.png"));
            if (removedState.Visible || removedState.Running || removedState.LoadingRows != 0 || removedState.Progress != 0
                || !removedState.Label.Contains("Brak aktywnych profili"))
                throw new InvalidOperationException("Usunięcie profili nie zatrzymało skanu i wskaźników pobierania.");
            if (!removedState.ScanButtonEnabled || !removedState.ScanMenuEnabled)
                throw new InvalidOperationException("Przycisk sprawdzania nie został przywrócony po usunięciu profili.");

            // A single fresh profile is added, so a full scan can run to the end and reach 100%
            // progress.
            store.SaveProfile(new SearchProfile { Sources = ["OTOMOTO"] });
            await scheduler.ScanAsync(force: true, default);
            var completed = form.CaptureLoadingFrame(Path.Combine(output, "loading-complete.png"));
            if (!completed.ScanButtonEnabled || !completed.ScanMenuEnabled || completed.Progress != 100)
                throw new InvalidOperationException("Przycisk nie został przywrócony po zakończeniu skanu.");

            // With the adapter set to fail, the scan must still re-enable the scan controls and
            // report exactly one problem check.
            immediate.Fail = true;
            await scheduler.ScanAsync(force: true, default);
            var failed = form.CaptureLoadingFrame(Path.Combine(output, "loading-failure.png"));
            if (!failed.ScanButtonEnabled || !failed.ScanMenuEnabled || scheduler.ProblemChecks != 1)
                throw new InvalidOperationException("Przycisk nie został przywrócony po błędzie portalu.");
            // The JSON summary is written only after every check has passed.
            File.WriteAllText(Path.Combine(output, "loading-test.json"), Json.Write(new
            {
                ok = true,
                firstAngle = first.Angle,
                secondAngle = second.Angle,
                firstMode = first.LoadingRows,
                firstStatus = first.Status,
                firstFill = first.Progress,
                firstLabel = first.Label,
                cancelledLabel = stopped.Label,
                cancellationStopsAnimation = !stopped.Running && !stopped.Visible,
                profilesRemovedLabel = removedState.Label,
                profilesRemovalStopsScan =
                    !scheduler.IsRunning && !removedState.Running && !removedState.Visible,
            }));
        }
        catch (Exception ex) { failure = ex; }
        // Cleanup runs on every path. If a check failed early, this cancels the first scan before
        // it is awaited.
        cancellation.Cancel();
        try { await active; } catch (OperationCanceledException) { }
        // The form is closed before any rethrow, so a failure cannot leave it open.
        form.ExitForTest();
        // ExceptionDispatchInfo rethrows the recorded exception with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
    /// <summary>
    /// Discards every notice, so the scans raise no visible notifications.
    /// </summary>
    private sealed class Silent : INotifier { public void Show(Notice notice) { } }
}
