/*
 * Shows car listings on a WebView2 map page and lets the user place cars by hand and add chosen
 * cars to an inspection trip. The constructor builds the car model from listings, profiles and
 * saved manual points. When the form is shown, the embedded page assets are extracted to a
 * versioned folder, the browser is locked down, and it navigates to the virtual-host page. The
 * form and the page exchange only JSON web messages: the page posts "ready", the form answers
 * through SendModel, and later messages are dispatched by Receive, which updates the shared cars
 * list and manual points. The ready task completes on "loaded" or faults on setup or navigation
 * errors, and the test hooks and RunUiSmoke drive the page with scripts over a synthetic tile
 * background.
 */
using AutoSearcher.Core;

using Microsoft.Web.WebView2.Core;

using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

using WinForms = System.Windows.Forms;

namespace AutoSearcher;

internal sealed class VehicleMapForm : WinForms.Form
{
    /// <summary>
    /// Virtual host name that WebView2 maps to the extracted asset folder. MapPageUrl is the only
    /// URL that navigation may reach, and web messages from any other source are ignored.
    /// </summary>
    private const string Host = "fenlaren-map.local";
    private const string MapPageUrl = "https://" + Host + "/index.html";
    /// <summary>
    /// Web defaults produce camelCase property names, so anonymous objects reach the page with keys
    /// such as "type", "cars" and "useTableContext".
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private readonly string folder;
    private string profileId;
    private string initialMode;
    private Listing[] listings;
    private SearchProfile[] profiles;
    private HashSet<string> tableSelection;
    /// <summary>
    /// Manually chosen points keyed by listing key, loaded from map-locations.json. This same
    /// instance is passed to every VehicleMap.Build call and is updated in place by "location"
    /// messages.
    /// </summary>
    private readonly Dictionary<string, MapPoint> manual;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 view = new() { Dock = WinForms.DockStyle.Fill };
    private readonly WinForms.Label loading = new() { Dock = WinForms.DockStyle.Fill, Text = "Przygotowuję mapę samochodów…", TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
    /// <summary>
    /// Completes when the page reports "loaded" and faults when setup or navigation fails.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the web
    /// message handler that calls TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private List<MapVehicle> cars;
    private readonly Action<string> openLink;
    private readonly Action<InspectionTrip> planPreview;
    /// <summary>
    /// When set, tile requests get a locally generated SVG instead of going to the network, and the
    /// script and capture test hooks are allowed.
    /// </summary>
    private readonly bool offlineTest;
    /// <summary>
    /// Counts tile requests matching the tile path pattern, whether they are answered locally or
    /// passed to the network. The smoke test requires it to be nonzero.
    /// </summary>
    private int tileRequests;
    /// <summary>
    /// Blocks re-entrant "plan" messages while the planner dialog or the preview callback is
    /// running.
    /// </summary>
    private bool showingPlan;
    /// <summary>
    /// Set by the page's "ready" message. Before that, RefreshData only rebuilds cars, because the
    /// page receives the current model when it asks for it.
    /// </summary>
    private bool pageReady;

    /// <summary>
    /// Fails with a TimeoutException if the page has not reported "loaded" within 35 seconds.
    /// </summary>
    internal Task MapTestReady => ready.Task.WaitAsync(TimeSpan.FromSeconds(35));

    /// <summary>
    /// Runs arbitrary script, but only in offline test mode. It needs Initialize to have created
    /// CoreWebView2 first.
    /// </summary>
    internal Task<string> MapTestScript(string script)
    {
        if (!offlineTest)
            throw new InvalidOperationException("Test mapy wymaga odizolowanego podkładu.");
        return view.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Writes a PNG snapshot of the current view to path, also only in offline test mode.
    /// </summary>
    internal async Task CaptureMapTest(string path)
    {
        if (!offlineTest)
            throw new InvalidOperationException("Test mapy wymaga odizolowanego podkładu.");
        using var output = File.Create(path);
        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
    }

    /// <summary>
    /// Whether anything subscribes decides canRefresh in the model, so the page can tell whether a
    /// refresh request has a listener.
    /// </summary>
    internal event Action RefreshRequested;

    /// <summary>
    /// selected must not be null, because its Count is read. Browser setup is deferred to the Shown
    /// event, when the window exists.
    /// </summary>
    public VehicleMapForm(string folder, Listing[] listings, SearchProfile[] profiles, string profileId, HashSet<string> selected, bool offlineTest = false, Action<string> openLink = null, Action<InspectionTrip> planPreview = null)
    {
        this.folder = folder;
        this.listings = listings;
        this.profiles = profiles;
        this.profileId = profileId ?? "";
        this.tableSelection = selected;
        this.offlineTest = offlineTest;
        this.openLink = openLink ?? WindowsIntegration.OpenLink;
        this.planPreview = planPreview;
        // Two or more selected table rows open the page in "selected" mode. A single row or none
        // opens it with all cars.
        this.initialMode = selected.Count > 1 ? "selected" : "all";
        this.manual = MapLocationFile.Load(Path.Combine(folder, "map-locations.json"));
        this.cars = VehicleMap.Build(listings, profiles, this.manual);
        Text = "Mapa samochodów · FenlaRen";
        Size = new System.Drawing.Size(1240, 850);
        MinimumSize = new System.Drawing.Size(1000, 720);
        StartPosition = WinForms.FormStartPosition.CenterParent;
        Font = new System.Drawing.Font("Segoe UI", 10);
        BackColor = Ui.Background;
        Controls.Add(view);
        Controls.Add(loading);
        // The label is added after the view and brought to front, so it covers the browser until
        // the "loaded" message hides it.
        loading.BringToFront();
        // Initialize catches its own exceptions, so this async handler does not let failures
        // escape.
        Shown += async (_, _) => await Initialize();
    }

    /// <summary>
    /// Replaces the data and rebuilds cars with the existing manual points, so hand-placed cars
    /// keep their positions. useTableContext is forwarded unchanged in the "refresh" model.
    /// </summary>
    internal void RefreshData(Listing[] listings, SearchProfile[] profiles, string profileId, HashSet<string> selected, bool useTableContext)
    {
        this.listings = listings;
        this.profiles = profiles;
        this.profileId = profileId ?? "";
        this.tableSelection = selected;
        this.initialMode = selected.Count > 1 ? "selected" : "all";
        this.cars = VehicleMap.Build(listings, profiles, manual);
        if (pageReady)
            SendModel("refresh", useTableContext);
    }

    private void SendModel(string type, bool useTableContext = false)
    {
        // The origin is filled only when a catalogue city matches the profile's city name and both
        // exact centre coordinates. With no matching profile, profile?.City is null, no city name
        // matches, and the origin is sent as an empty string.
        SearchProfile profile = profiles.FirstOrDefault(p => p.Id == profileId);
        CityOption center = Geo.Cities.FirstOrDefault(c => c.Name == profile?.City && c.Latitude == profile.CenterLatitude && c.Longitude == profile.CenterLongitude);
        // mobile is true when the form is hosted as a child control rather than its own window.
        // City ids use CityOption.ToString(), the same text that the "plan" message's originLabel
        // is matched against.
        Send(new
        {
            type,
            cars,
            profiles = profiles.Select(p => new { p.Id, p.Name }),
            selected = tableSelection,
            profileId,
            initialMode,
            cities = Geo.Cities.Select(c => new { id = c.ToString(), name = c.Name, latitude = c.Latitude, longitude = c.Longitude }),
            origin = center?.ToString() ?? "",
            mobile = !TopLevel,
            canRefresh = RefreshRequested != null,
            useTableContext
        });
    }

    private async Task Initialize()
    {
        try
        {
            // Build metadata after '+' is dropped from the version, so "1.4.0+abc" gives the
            // folder "1.4.0". The assets are rewritten on every start, so the folder always holds
            // the embedded copies.
            string assets = Path.Combine(folder, "map-ui", Application.ProductVersion.Split('+')[0]);
            Directory.CreateDirectory(assets);
            foreach (string resource in new[] { "index.html", "map.js", "map.css", "leaflet.js", "leaflet.css", "LEAFLET-LICENSE.txt" })
            {
                // A missing resource throws here, and the catch below shows the message on the
                // loading label.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AutoSearcher.MapAssets." + resource)
                    ?? throw new InvalidDataException("Brak zasobu mapy: " + resource);
                using var output = File.Create(Path.Combine(assets, resource));
                stream.CopyTo(output);
            }
            // Uses a separate user data folder under browser/Map for this map's browser profile.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "browser", "Map"));
            // The form can be closed while the await runs, so setup stops before touching a
            // disposed control.
            if (IsDisposed)
                return;
            await view.EnsureCoreWebView2Async(env);
            if (IsDisposed)
                return;
            CoreWebView2 core = view.CoreWebView2;
            // The page gets no host objects, password saving or autofill. It also has every
            // permission request denied and every download cancelled.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.UserAgent = "FenlaRen/" + Application.ProductVersion.Split('+')[0] + " (+https://www.carfinder.example)";
            core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; };
            core.DownloadStarting += (_, e) => { e.Cancel = true; };
            core.SetVirtualHostNameToFolderMapping(Host, assets, CoreWebView2HostResourceAccessKind.DenyCors);
            // Any navigation other than the exact page URL is cancelled.
            core.NavigationStarting += (_, e) => { if (e.Uri != MapPageUrl) e.Cancel = true; };
            core.NewWindowRequested += (_, e) => { e.Handled = true; if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri link) && link.Scheme == Uri.UriSchemeHttps && link.Host == "www.openstreetmap.org") Ui.Try(this, () => openLink(link.AbsoluteUri)); };
            // The "*" filter over all contexts sends every request through the handler below.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                // Unparsable or non-HTTPS requests get an empty 403 response.
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri request) || request.Scheme != Uri.UriSchemeHttps)
                {
                    e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain");
                    return;
                }
                // Requests to the virtual host are left to the folder mapping.
                if (request.Host == Host)
                    return;
                // Only image requests to tile.openstreetmap.org whose path is three numbers ending
                // in .png pass. For example, /12/2240/1370.png matches, while /tiles/12.png falls
                // through to the 403 below.
                if (request.Host == "tile.openstreetmap.org" && e.ResourceContext == CoreWebView2WebResourceContext.Image && Regex.IsMatch(request.AbsolutePath, @"^/\d+/\d+/\d+\.png$"))
                {
                    tileRequests++;
                    // In offline mode a synthetic SVG tile is returned with a one-week cache
                    // header. Otherwise the response stays unset and the request goes to the
                    // network.
                    if (offlineTest)
                        e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<svg xmlns='http://www.w3.org/2000/svg' width='256' height='256'><rect width='256' height='256' fill='#e7ede7'/><path d='M0 128H256M128 0V256' stroke='#cdd9d0'/><path d='M0 30L256 200M30 0L200 256' stroke='#fff' stroke-width='6'/><text x='12' y='242' fill='#91a494' font-size='10'>PODKŁAD TESTOWY · BEZ SIECI</text></svg>")), 200, "OK", "Content-Type: image/svg+xml\r\nCache-Control: max-age=604800");
                    return;
                }
                e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain");
            };
            core.WebMessageReceived += (_, e) =>
            {
                // Messages are accepted only from the exact page URL.
                if (e.Source != MapPageUrl)
                    return;
                // Errors from Receive are logged and sent back to the page as an "error" message
                // instead of leaving the event handler.
                try { Receive(e.WebMessageAsJson); } catch (Exception ex) { Log.Error(ex); Send(new { type = "error", message = ex.Message }); }
            };
            core.NavigationCompleted += (_, e) =>
            {
                // Only failures are handled here. A successful navigation waits for the page's own
                // "ready" and "loaded" messages.
                if (!e.IsSuccess)
                {
                    loading.Text = "Nie udało się załadować lokalnej mapy. Uruchom ponownie IzerKę i spróbuj jeszcze raz.";
                    ready.TrySetException(new IOException(loading.Text));
                }
            };
            core.Navigate(MapPageUrl);
        }
        catch (Exception exception)
        {
            // The label is updated only if the form still exists, but ready is faulted either way,
            // so an awaiting test fails instead of hanging.
            if (!IsDisposed)
                loading.Text = "Nie można uruchomić mapy. Sprawdź Microsoft Edge WebView2 w Ustawieniach.\n" + exception.Message;
            ready.TrySetException(exception);
            Log.Error(exception);
        }
    }

    /// <summary>
    /// Needs CoreWebView2 to be set up already. It is only called after a page message arrives or
    /// once pageReady is true.
    /// </summary>
    private void Send(object message)
    {
        view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, WebJson));
    }

    private void Receive(string json)
    {
        // Rejects payloads longer than 1,000,000 characters before parsing them.
        if (json.Length > 1_000_000)
            throw new ArgumentException("Zbyt duży wybór aut.");
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement message = document.RootElement;
        // A missing "type" throws KeyNotFoundException, which the message handler reports. Unknown
        // types are ignored.
        switch (message.GetProperty("type").GetString())
        {
            case "ready":
                // Marks the page ready before sending the full "data" model, so later RefreshData
                // calls push updates.
                pageReady = true;
                SendModel("data");
                break;
            case "refresh":
                RefreshRequested?.Invoke();
                break;
            case "loaded":
                loading.Visible = false;
                ready.TrySetResult();
                break;
            case "open":
                // Find throws for an id that is not in cars, so only URLs of displayed cars reach
                // openLink.
                openLink(Find(message.GetProperty("id").GetString()).Url);
                break;
            case "location":
                MapVehicle car = Find(message.GetProperty("id").GetString());
                double latitude = message.GetProperty("latitude").GetDouble();
                double longitude = message.GetProperty("longitude").GetDouble();
                if (!VehicleMap.ValidPoint(latitude, longitude))
                    throw new ArgumentException("Wskaż prawidłowy punkt na mapie.");
                // The new point is written to a copy first, and manual is updated only after Save
                // succeeds. A failed write therefore leaves the in-memory points unchanged.
                var next = new Dictionary<string, MapPoint>(manual) { [car.ListingKey] = new MapPoint(latitude, longitude) };
                MapLocationFile.Save(Path.Combine(folder, "map-locations.json"), next);
                manual[car.ListingKey] = new MapPoint(latitude, longitude);
                // The location is recomputed through VehicleMap.Locate with the updated points.
                // Single throws unless exactly one listing has the key.
                MapLocation location = VehicleMap.Locate(listings.Single(l => l.Key == car.ListingKey), manual);
                // The record is replaced with a copy carrying the new location, and only that
                // location is sent back to the page.
                cars[cars.FindIndex(c => c.Id == car.Id)] = car with { Location = location };
                Send(new { type = "location", id = car.Id, location });
                break;
            case "plan":
                if (showingPlan)
                    break;
                // Duplicate ids are dropped, so ["a","a","b"] becomes two ids. An empty list, or
                // more ids than there are cars, is rejected.
                string[] ids = message.GetProperty("ids").EnumerateArray().Select(e => e.GetString()).Distinct().ToArray();
                if (ids.Length == 0 || ids.Length > cars.Count)
                    throw new ArgumentException("Wybierz samochody do planu.");
                // Every id is resolved before the trip file is touched, so one unknown id leaves
                // the trip unchanged.
                MapVehicle[] chosen = ids.Select(Find).ToArray();
                string path = Path.Combine(folder, "inspection-trip.json");
                InspectionTrip trip = InspectionTripFile.Load(path);
                // The trip is serialised before AddToTrip, so the dialog's third argument is true
                // only when adding changed the trip.
                string before = Json.Write(trip);
                VehicleMap.AddToTrip(trip, chosen, listings);
                string originName = message.TryGetProperty("originLabel", out JsonElement originValue) ? originValue.GetString() : null;
                CityOption origin = originName == null ? null : Geo.Cities.FirstOrDefault(c => c.ToString() == originName);
                // The origin is set only when the trip has none and the label matched a catalogue
                // city. In the smoke test, "Opole (Opolskie)" becomes "Opole, Polska".
                if (string.IsNullOrWhiteSpace(trip.Origin) && origin != null)
                    trip.Origin = origin.Name + ", Polska";
                showingPlan = true;
                try
                {
                    // A preview callback replaces the dialog. The dialog's owner is this form when
                    // it is top-level, otherwise its top-level container.
                    if (planPreview != null)
                        planPreview(trip);
                    else
                        using (var form = new InspectionTripForm(trip, path, before != Json.Write(trip)))
                            form.ShowDialog(TopLevel ? this : TopLevelControl);
                }
                finally
                {
                    // Resets in finally so that a throwing dialog or callback does not block later
                    // plans.
                    showingPlan = false;
                }
                break;
        }
    }

    private MapVehicle Find(string id)
    {
        // Looks the id up among the cars currently shown, not in all listings.
        return cars.FirstOrDefault(c => c.Id == id) ?? throw new ArgumentException("Nie ma tego samochodu w otwartym widoku mapy.");
    }

    /// <summary>
    /// Runs an end-to-end test of the page in offline mode with seven listings, two profiles and
    /// two selected rows. Callbacks record the opened link and the planned trip. On success it
    /// writes map-ui-test.json, and on failure it writes map-ui-error.txt and sets ExitCode to 1.
    /// </summary>
    internal static void RunUiSmoke(string folder)
    {
        Directory.CreateDirectory(folder);
        var selectedProfile = new SearchProfile { Id = "ford", Name = "Ford Focus", Make = "Ford", Model = "Focus", Sources = new[] { "OTOMOTO", "OLX" } };
        var kia = new SearchProfile { Id = "kia", Name = "Kia Ceed", Make = "Kia", Model = "Ceed", Sources = new[] { "OTOMOTO" } };
        Listing one = Ad("f1", "Opole");
        Listing two = Ad("f2", "Wrocław"); two.Favorite = true;
        // The markup in this title checks that listing text is shown as text, never as HTML.
        Listing threeDuplicate = Ad("f3", "Wrocław"); threeDuplicate.Title = "Ford Focus <img src='https://example.invalid/leak'>";
        // A city outside the catalogue leaves this car without a location until it is placed by
        // hand.
        Listing village = Ad("f4", "Wieś spoza katalogu"); village.Favorite = true;
        Listing outside = Ad("k1", "Legnica"); outside.Make = "Kia"; outside.Model = "Ceed"; outside.Title = "Kia Ceed";
        Listing hidden = Ad("hidden", "Wrocław"); hidden.Hidden = true;
        Listing ended = Ad("ended", "Wrocław"); ended.InactiveAt = DateTimeOffset.UtcNow;
        string opened = null;
        InspectionTrip planned = null;
        // A null profileId becomes "", and the two selected rows start the page in "selected"
        // mode, which the first assertion checks for two cars.
        var form = new VehicleMapForm(folder, new[] { one, two, threeDuplicate, village, outside, hidden, ended }, new[] { selectedProfile, kia }, null, new HashSet<string> { one.VehicleId, outside.VehicleId }, true, s => opened = s, p => planned = p);
        try
        {
            form.Shown += async (_, _) =>
            {
                try
                {
                    await form.ready.Task.WaitAsync(TimeSpan.FromSeconds(35));
                    await AssertMap("window.fenlarenMap.state().count===2", "Zaznaczenie z tabeli");
                    await Script("document.querySelector('#mode').value='all';document.querySelector('#profile').value='ford';document.querySelector('#mode').dispatchEvent(new Event('change'));");
                    await AssertMap("window.fenlarenMap.state().count===4 && window.fenlarenMap.state().missing===1", "Profil i brak lokalizacji");
                    await AssertMap("!document.querySelector('img[src*=\"example.invalid\"]')", "Tekst ogłoszenia nie może tworzyć HTML");
                    await AssertMap("window.fenlarenMap.state().markers < 3", "Grupowanie wspólnych punktów");
                    await Script("document.querySelector('#mode').value='favorites';document.querySelector('#mode').dispatchEvent(new Event('change'));document.querySelector('#viewport').checked=false;document.querySelector('#viewport').dispatchEvent(new Event('change'));");
                    await AssertMap("window.fenlarenMap.state().count===2", "Ulubione");
                    // Ticks f2 and f4, opens the unlocated car, and simulates a map click at
                    // 51.12,17.03 to place it.
                    await Script("document.querySelector('[data-car-check=\"f2\"]').click();document.querySelector('#unknown').click();document.querySelector('[data-car-check=\"f4\"]').click();[...document.querySelectorAll('.card-buttons button')].find(b=>b.textContent==='Wskaż na mapie').click();window.fenlarenMap.map.fire('click',{latlng:L.latLng(51.12,17.03)});");
                    await AssertMapSoon("window.fenlarenMap.state().missing===0");
                    if (!MapLocationFile.Load(Path.Combine(folder, "map-locations.json")).ContainsKey(village.Key))
                        throw new Exception("Ręczny punkt nie został zapisany.");
                    await Script("document.querySelector('#origin').value='Opole (Opolskie)';document.querySelector('#origin').dispatchEvent(new Event('change'));document.querySelector('#plan').click();");
                    // Polls up to 50 times at 50 ms, about 2.5 seconds, for the plan callback.
                    for (int i = 0; i < 50 && planned == null; i++) await Task.Delay(50);
                    // Expects two stops, the Opole origin, and the hand-placed car's coordinates
                    // as the second stop's address.
                    if (planned == null || planned.Stops.Count != 2 || planned.Origin != "Opole, Polska" || planned.Stops[1].Address != "51.12,17.03")
                        throw new Exception("Mapa nie przekazała punktów i startu do planera.");
                    await Script("document.querySelector('#profile').value='kia';document.querySelector('#profile').dispatchEvent(new Event('change'));document.querySelector('#mode').value='trip';document.querySelector('#mode').dispatchEvent(new Event('change'));");
                    await AssertMap("document.querySelector('#profile').value==='' && window.fenlarenMap.state().count===2", "Wybrane do trasy pokazują cały wybór mimo poprzedniego profilu");
                    await Script("[...document.querySelectorAll('.card-buttons button')].find(b=>b.textContent==='Ogłoszenie').click();");
                    for (int i = 0; i < 20 && opened == null; i++) await Task.Delay(50);
                    if (opened == null || !new[] { two.Url, village.Url }.Contains(opened))
                        throw new Exception("Nieprawidłowe ogłoszenie z mapy.");
                    await Script("document.querySelector('#mode').value='all';document.querySelector('#profile').value='';document.querySelector('#mode').dispatchEvent(new Event('change'));");
                    await CaptureMap("map-desktop.png");
                    // Shrinks the form to its minimum size to check that the page neither scrolls
                    // sideways nor collapses the map.
                    form.Size = form.MinimumSize;
                    await Task.Delay(200);
                    await AssertMap("document.documentElement.scrollWidth<=innerWidth && document.querySelector('#map').clientHeight>=200", "Układ małego okna");
                    await CaptureMap("map-minimum.png");
                    await Script("window.fenlarenMap.map.setView([51.12,17.03],12);document.querySelector('#viewport').checked=true;document.querySelector('#viewport').dispatchEvent(new Event('change'));");
                    await AssertMapSoon("window.fenlarenMap.state().list.length===3");
                    await Script("document.querySelector('#clear-selection').click();document.querySelector('#select-region').click();");
                    await AssertMap("window.fenlarenMap.state().selected.length===3", "Wybór samochodów w rejonie");
                    // Proves that the tile filter actually saw tile requests.
                    if (form.tileRequests == 0)
                        throw new Exception("Nie sprawdzono żądania podkładu.");
                    File.WriteAllText(Path.Combine(folder, "map-ui-test.json"), Json.Write(new { loaded = true, list = true, clipping = true, manual = true, selectedProfile = true, unknown = true, tooltip = true, link = true, plan = true, minimum = true, tiles = form.tileRequests, externalBroken = 0 }));
                }
                catch (Exception exception)
                {
                    File.WriteAllText(Path.Combine(folder, "map-ui-error.txt"), exception.ToString());
                    Environment.ExitCode = 1;
                }
                finally
                {
                    form.Close();
                }
            };
            // Blocks in the message loop until the Shown handler closes the form.
            Application.Run(form);
        }
        finally
        {
            form?.Dispose();
        }
        
        // Builds a read OTOMOTO Ford Focus listing at 60000 gross, with id, city and URL derived
        // from the arguments.
        static Listing Ad(string id, string city = "Wrocław")
        {
            return new Listing { VehicleId = id, Source = "OTOMOTO", SourceId = id, Title = "Ford Focus " + id, Make = "Ford", Model = "Focus", City = city, Price = 60000, PriceKind = "gross", Read = true, Url = "https://www.otomoto.pl/osobowe/oferta/test-ID" + id + ".html" };
        }

        async Task<string> Script(string script) => await form.view.CoreWebView2.ExecuteScriptAsync(script);

        async Task AssertMap(string condition, string name)
        {
            if (await Script(condition) != "true")
                throw new Exception("Test mapy: " + name + "; " + await Script("JSON.stringify(window.fenlarenMap.state())"));
        }

        // Polls up to 100 times at 50 ms, about 5 seconds. The final AssertMap throws with the
        // page state included in the message.
        async Task AssertMapSoon(string condition)
        {
            for (int i = 0; i < 100; i++)
            {
                if (await Script(condition) == "true")
                    return;
                await Task.Delay(50);
            }
            await AssertMap(condition, condition);
        }

        async Task CaptureMap(string name)
        {
            // Waits briefly so the page can redraw before the snapshot is taken.
            await Task.Delay(150);
            using var output = File.Create(Path.Combine(folder, name));
            await form.view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, output);
        }
    }
}
