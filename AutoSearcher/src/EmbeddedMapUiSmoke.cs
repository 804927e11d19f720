/*
 * Runs a UI smoke test of the embedded map against a fresh, uniquely named database with first run
 * and photo preview turned off, no portal adapters and a notifier that discards every notice. Once
 * the main form is shown, VerifyEmbeddedMap is awaited; any exception is written to a text file
 * and sets exit code 1. ExitForTest runs in both cases.
 */
using AutoSearcher.Core;

namespace AutoSearcher;

internal static class EmbeddedMapUiSmoke
{
    internal static void Run(string folder)
    {
        using Store storage = new(Path.Combine(folder, "embedded-map-" + Guid.NewGuid().ToString("N") + ".db"));
        storage.SaveSettings(new AppSettings { FirstRun = false, ShowPhotoPreview = false });
        Silent notifier = new();
        Scheduler scheduler = new(storage, Array.Empty<IPortalAdapter>(), notifier);
        using PortalBrowser browser = new(folder, storage.Settings);
        using EventWaitHandle openEvent = new(false, EventResetMode.AutoReset);
        using MainForm form = new(storage, scheduler, notifier, folder, openEvent,
            false, true, browser);
        form.Shown += async (_, _) =>
        {
            try
            {
                await form.VerifyEmbeddedMap(folder);
            }
            catch (Exception exception)
            {
                File.WriteAllText(Path.Combine(folder, "embedded-map-error.txt"), exception.ToString());
                Environment.ExitCode = 1;
            }
            finally { form.ExitForTest(); }
        };
        Application.Run(form);
    }

    private sealed class Silent : INotifier
    {
        public void Show(Notice notice) { }
    }
}
