/*
 * Starts the desktop program: it picks a data folder, allows one running instance per folder, and
 * then either runs a command-line smoke test or opens the main window. The data folder is the
 * argument after --data, or a default under local application data. A named mutex and a named
 * event are keyed by a hash of that folder. A second launch on the same folder sets the event and
 * exits. The normal path and the window-based smoke tests build a Store, a PortalHttp, a
 * PortalBrowser and a Scheduler over six portal adapters, then pass them to MainForm. Window-based
 * tests hook form.Shown and end by calling form.ExitForTest.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CommunityToolkit.WinUI.Notifications;
using AutoSearcher.Core;

namespace AutoSearcher;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The argument after --data is used only if it exists. For args ["--data"], the index is 0
        // and 0+1 < 1 is false, so the default folder is used.
        int dataOption = Array.IndexOf(args, "--data");
        string folder = dataOption >= 0 && dataOption + 1 < args.Length
            ? Path.GetFullPath(args[dataOption + 1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoSearcher");
        Directory.CreateDirectory(folder);
        Log.DirectoryPath = Path.Combine(folder, "logs");
        // This is checked before the Store is constructed, so it shows whether the database
        // existed before this session. Only ProductTelemetry uses it.
        bool databaseExistedAtStartup = File.Exists(Path.Combine(folder, "autosearcher.db"));
        // Upper-casing makes paths that differ only in letter case give the same key. The SHA-256
        // hex string is 64 characters, and only the first 16 are kept.
        string profileKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            folder.ToUpperInvariant()))).Substring(0, 16);
        // The "Local\\" prefix limits the name to the current session. The mutex is requested as
        // initially owned, and newInstance is false when another process already holds this name.
        using var mutex = new Mutex(true, "Local\\AutoSearcher-" + profileKey, out bool newInstance);
        using var showExisting = new EventWaitHandle(
            false, EventResetMode.AutoReset, "Local\\AutoSearcher-Open-" + profileKey);
        // The return happens before the try block, so the finally that calls ReleaseMutex never
        // runs on a mutex this process does not own. The set event is the handle MainForm later
        // receives, so the running window can react to it.
        if (!newInstance) { showExisting.Set(); return; }

        // Unhandled exceptions on the UI thread are logged and shown as a warning box, so the
        // message loop keeps running.
        Application.ThreadException += (_, e) =>
        {
            Log.Error(e.Exception);
            MessageBox.Show("Nie udało się wykonać operacji. Szczegóły zapisano w diagnostyce.", "IzerKa",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        try
        {
            // Each UI smoke test that returns here requires an explicit --data and returns before
            // the Store is opened.
            if (args.Contains("--embedded-map-ui-smoke"))
            {
                if (dataOption < 0) throw new ArgumentException("Test zakładki mapy wymaga oddzielnego --data.");
                EmbeddedMapUiSmoke.Run(folder);
                return;
            }
            if (args.Contains("--map-ui-smoke"))
            {
                if (dataOption < 0) throw new ArgumentException("Test mapy wymaga oddzielnego --data.");
                VehicleMapForm.RunUiSmoke(folder);
                return;
            }
            if (args.Contains("--trip-ui-smoke"))
            {
                if (dataOption < 0) throw new ArgumentException("Test planu oględzin wymaga oddzielnego --data.");
                // A failure here writes trip-ui-error.txt and sets exit code 1. It is not passed
                // to the outer catch, which would show a blocking message box.
                try { InspectionTripForm.VerifyUi(folder); }
                catch (Exception error)
                {
                    File.WriteAllText(Path.Combine(folder, "trip-ui-error.txt"), error.ToString());
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (args.Contains("--privacy-ui-smoke"))
            {
                if (dataOption < 0) throw new ArgumentException("Test prywatności wymaga oddzielnego --data.");
                PrivacyDialog.VerifyLayout(folder);
                return;
            }

            // The Store lives in the same folder as the logs and is disposed when the try block
            // ends, after Application.Run returns.
            using var store = new Store(Path.Combine(folder, "autosearcher.db"));
            // Splitting on '+' drops build metadata, so "1.2.0+abc" is logged as "1.2.0".
            Log.Sync.Write("session.start",
                ("version", Application.ProductVersion.Split('+')[0]),
                ("os", Environment.OSVersion.VersionString),
                ("runtime", Environment.Version.ToString()));
            using var http = new PortalHttp(null, store.Settings, Log.Sync);
            var notifier = new WindowsNotifier();
            using var browser = new PortalBrowser(folder, store.Settings, Log.Sync);
            // All adapters share the same http client, browser and store.Listings. Only the
            // adapters given the browser can read pages through it.
            var scheduler = new Scheduler(store, new IPortalAdapter[]
            {
                new OtomotoAdapter(http, store.Listings),
                new OlxAdapter(browser, http, store.Listings),
                new AutoplacAdapter(http, store.Listings),
                new GratkaAdapter(http, store.Listings),
                new SprzedajemyAdapter(http, store.Listings),
                new MarketplaceAdapter(browser, store.Listings)
            }, notifier, new ListingInspector(http, browser))
            { Diagnostics = Log.Sync };
            bool setupProbe = args.Contains("--marketplace-setup-smoke");
            bool detailProbe = args.Contains("--marketplace-detail-smoke");
            bool liveProbe = args.Contains("--portal-smoke");
            bool vinButtonProbe = args.Contains("--vin-button-smoke");
            bool vinRevealProbe = args.Contains("--vin-reveal-smoke");
            // Every browser-based probe also sets browserProbe, and browserProbe in turn makes
            // uiProbe true below.
            bool browserProbe = args.Contains("--browser-smoke") || setupProbe || detailProbe || liveProbe
                || vinButtonProbe || vinRevealProbe;
            bool vinPreview = args.Contains("--vin-preview");
            if (vinPreview && dataOption < 0)
                throw new ArgumentException("Podgląd VIN wymaga oddzielnego --data.");
            bool uiProbe = args.Contains("--ui-smoke") || browserProbe || vinPreview;
            // Protocol registration and the autostart refresh run only in normal sessions. When
            // autostart is already enabled, it is written again.
            if (!uiProbe)
            {
                WindowsIntegration.RegisterProtocol();
                if (WindowsIntegration.AutostartEnabled) WindowsIntegration.SetAutostart(true);
            }
            // The toast test runs after the Store and Scheduler are created but before telemetry
            // and the form. Success or failure is recorded in toast-test.json, and the exception
            // does not leave this block.
            if (args.Contains("--toast-smoke"))
            {
                try
                {
                    notifier.Show(new Notice("smoke-test", "IzerKa · test powiadomienia",
                        "Test gotowego programu. Kliknięcie otworzy Autoplac.",
                        "https://autoplac.pl/oferty/samochody-osobowe", DateTimeOffset.UtcNow));
                    var history = ToastNotificationManagerCompat.History.GetHistory();
                    File.WriteAllText(Path.Combine(folder, "toast-test.json"),
                        Json.Write(new { Shown = true, History = history.Count, DateTimeOffset.UtcNow }));
                }
                catch (Exception error)
                {
                    File.WriteAllText(Path.Combine(folder, "toast-test.json"),
                        Json.Write(new { Shown = false, Error = error.GetType().Name, error.Message }));
                }
                return;
            }

            using ProductTelemetry? telemetry = uiProbe ? null : new ProductTelemetry(folder,
                Application.ProductVersion.Split('+')[0], null, null, databaseExistedAtStartup);
            // With telemetry null in probe runs, both ProductEvent hooks are set to null as well.
            store.ProductEvent = telemetry == null ? null : telemetry.Track;
            scheduler.ProductEvent = telemetry == null ? null : telemetry.Track;
            using MainForm form = new(store, scheduler, notifier, folder, showExisting, args.Contains("--background"),
                uiProbe, browser, null, telemetry);
            // This handler runs once the window is shown. Its finally always calls ExitForTest,
            // even after an early return.
            if (browserProbe)
                form.Shown += async (_, _) =>
                {
                    // This value becomes the Price of the synthetic listing passed to
                    // MarketplaceDetails.Parse in the detail probe.
                    int portalPrice = 42000;
                    try
                    {
                        if (vinButtonProbe || vinRevealProbe)
                        {
                            if (dataOption < 0) throw new ArgumentException("Test VIN wymaga oddzielnego --data.");
                            // The 90-second token applies only to the live ReadListingAsync call.
                            // The offline button path does not take it.
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                            string vinOption = vinButtonProbe ? "--vin-button-smoke" : "--vin-reveal-smoke";
                            // The file or URL is the argument after the flag. If the flag is the
                            // last argument, the index is out of range, and the error ends up in
                            // browser-error.txt.
                            string path = args[Array.IndexOf(args, vinOption) + 1];
                            BrowserDocument vinDocument = vinButtonProbe
                                ? await browser.OfflineSmokeAsync(File.ReadAllText(path), false, true)
                                : await browser.ReadListingAsync(new Uri(path), true, timeout.Token);
                            File.WriteAllText(Path.Combine(folder, "browser-local-dom.json"),
                                Json.Write(vinDocument));
                            File.WriteAllText(Path.Combine(folder, "browser-result.json"),
                                Json.Write(new { vinDocument.Url, Vin = ListingMaintenance.ReadVin(vinDocument) }));
                            return;
                        }
                        if (liveProbe)
                        {
                            if (dataOption < 0) throw new ArgumentException("Test portalu wymaga oddzielnego --data.");
                            string liveUrl = args[Array.IndexOf(args, "--portal-smoke") + 1];
                            await PortalSmoke.Run(browser, folder, liveUrl);
                            return;
                        }
                        // The same precedence decides which flag's following argument is read as
                        // the HTML file: setup first, then detail, then --browser-smoke.
                        int option = Array.IndexOf(args, setupProbe ? "--marketplace-setup-smoke"
                            : detailProbe ? "--marketplace-detail-smoke" : "--browser-smoke");
                        string html = File.ReadAllText(args[option + 1]);
                        BrowserDocument document = setupProbe
                            ? await browser.OfflineMarketplaceSetupSmokeAsync(html, args.Contains("--with-model"))
                            : await browser.OfflineSmokeAsync(html, detailProbe);
                        File.WriteAllText(Path.Combine(folder, "browser-local-dom.json"), Json.Write(document));
                        // The parser is chosen in this order: the detail probe uses
                        // MarketplaceDetails; HTML containing "/marketplace/item/" uses the
                        // marketplace list parser; "ad-parameters-container" uses the OLX detail
                        // parser; anything else uses the OLX list parser. Each copy gets a fixed
                        // URL with the matching host.
                        List<Listing> result = detailProbe
                            ? [MarketplaceDetails.Parse(document with
                              { Url = "https://www.facebook.com/marketplace/item/123" }, new Listing
                              { Source = "Marketplace", SourceId = "123",
                                Url = "https://www.facebook.com/marketplace/item/123", Price = portalPrice })]
                            : html.Contains("/marketplace/item/")
                            ? MarketplaceAdapter.ParsePage(document with
                              { Url = "https://www.facebook.com/marketplace/category/vehicles" })
                            : html.Contains("ad-parameters-container")
                            ? [OlxAdapter.ParseDetail(document with
                              { Url = "https://www.olx.pl/d/oferta/test-CID5-IDlocaltest.html" })]
                            : OlxAdapter.ParsePage(document with { Url = "https://www.olx.pl/motoryzacja/samochody/" })
                                .Listings;
                        File.WriteAllText(Path.Combine(folder, "browser-result.json"),
                            Json.Write(new { Count = result.Count, Listings = result }));
                    }
                    catch (Exception error)
                    {
                        File.WriteAllText(Path.Combine(folder, "browser-error.txt"), error.ToString());
                        if (liveProbe) await browser.CaptureProbe(
                            !Uri.TryCreate(args[Array.IndexOf(args, "--portal-smoke") + 1], UriKind.Absolute, out var page) ? ""
                                : page.Host switch { "www.olx.pl" => "OLX", "www.otomoto.pl" => "OTOMOTO", _ => "Marketplace" },
                            Path.Combine(folder, "portal-error.png"));
                    }
                    finally { form.ExitForTest(); }
                };
            else if (vinPreview) form.Shown += (_, _) => form.ShowVinPreview();
            else if (uiProbe)
                form.Shown += async (_, _) =>
                {
                    // The steps run in order, and the first failure skips the rest and writes
                    // ui-error.txt.
                    try
                    {
                        form.RefreshViews();
                        form.CaptureViews(folder);
                        form.VerifyVinUi(folder);
                        form.VerifyDiagnosticsUi(folder);
                        ProfileForm.VerifyLocationForms(folder);
                        await LoadingUiSmoke.Run(folder);
                        await OfferUiSmoke.Run(folder);
                        ListingMaintenanceUiSmoke.Run(folder);
                    }
                    catch (Exception error)
                    {
                        File.WriteAllText(Path.Combine(folder, "ui-error.txt"), error.ToString());
                    }
                    finally { form.ExitForTest(); }
                };
            // This call blocks until the form closes, and only then are the using resources
            // disposed.
            Application.Run(form);
        }
        catch (Exception error)
        {
            // Startup failures show the data folder path so the user can find the database and
            // logs.
            Log.Error(error);
            MessageBox.Show("Nie można uruchomić IzerKa. " + error.Message + "\nDane: " + folder,
                "IzerKa", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { Log.Sync.Write("session.end"); mutex.ReleaseMutex(); }
    }
}
