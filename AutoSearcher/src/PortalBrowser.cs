/*
 * Drives one hidden WebView2 browser window per portal source ("OLX", "OTOMOTO", "Marketplace") to
 * read listing and search pages as trimmed HTML snapshots, and lets the user open a visible
 * session in that same window to sign in. ReadCore is the main path: it classifies the URL, takes
 * the source's gate, checks cached robots.txt rules, navigates through the per-host throttle in
 * Navigate, polls Snapshot until a source-specific marker appears, and then optionally reveals a
 * VIN, expands a detail page or scrolls. CheckAccess turns login and verification pages into
 * exceptions so they are never read as empty results. The windows, robots cache and navigation
 * timestamps are shared per source or host. The offline smoke methods load supplied HTML into the
 * same windows for probing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AutoSearcher;

/// <summary>
/// Implements the core browser interface over WebView2; a disposed instance refuses to create
/// windows, and windows already created stay in the dictionary until Dispose.
/// </summary>
sealed class PortalBrowser : AutoSearcher.Core.IPortalBrowser, IDisposable
{
    // Marketplace item-page snapshot script (Resources/MarketplaceDetailSnapshot.js).
    static readonly string detailScript = ReadDetailScript();

    /// <summary>
    /// dataFolder is the root for each source's WebView2 user-data folder (browser/&lt;source&gt;)
    /// and for the local fixture; settings is a delegate, so every read sees the current settings.
    /// </summary>
    string dataFolder; Func<AutoSearcher.Core.AppSettings> settings;
    /// <summary>
    /// Falls back to SyncDiagnostics.None when no diagnostics are passed, so calls on sync never
    /// need a null check.
    /// </summary>
    private readonly AutoSearcher.Core.SyncDiagnostics sync;
    /// <summary>
    /// One single-slot semaphore per source serializes all browser work on that source's window;
    /// ShowAsync and ReadCore share it, and a source outside these three keys would throw on
    /// lookup.
    /// </summary>
    readonly Dictionary<string, SemaphoreSlim> gates = new()
    {
        ["OLX"] = new(1, 1), ["Marketplace"] = new(1, 1), ["OTOMOTO"] = new(1, 1)
    };
    /// <summary>
    /// Windows are created lazily by Window and reused for the life of this object, keeping each
    /// source's cookies and session.
    /// </summary>
    readonly Dictionary<string, BrowserWindow> windows = [];
    /// <summary>
    /// robots.txt text per host with the time it was read; ReadCore refetches it once it is older
    /// than six hours.
    /// </summary>
    private readonly Dictionary<string, (string Text, DateTimeOffset Read)> robots = [];
    /// <summary>
    /// Time of the last navigation per host, used by Navigate to keep at least four seconds between
    /// requests to the same host.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> lastNavigation = [];
    bool disposed;

    public PortalBrowser(string dataFolder, Func<AutoSearcher.Core.AppSettings> settings,
        AutoSearcher.Core.SyncDiagnostics? diagnostics = null)
    {
        this.dataFolder=dataFolder;this.settings=settings;sync=diagnostics??AutoSearcher.Core.SyncDiagnostics.None;
    }

    /// <summary>
    /// Reads an embedded text resource whose manifest name is the assembly's AutoSearcher prefix
    /// plus the given name.
    /// </summary>
    static string ReadResource(string name)
    {
        using var stream = typeof(PortalBrowser).Assembly.GetManifestResourceStream($"AutoSearcher.{name}")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    static string ReadDetailScript()
    {
        using var stream = typeof(PortalBrowser).Assembly.GetManifestResourceStream("AutoSearcher.MarketplaceDetailSnapshot.js")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public event Action<string>? Progress;
    public event Action<string>? SessionClosed;

    /// <summary>
    /// Returns the cached window for a source or builds one and initializes its WebView2 core; the
    /// window is stored before the awaits and removed and disposed on any failure, so a later call
    /// can try again.
    /// </summary>
    async Task<BrowserWindow> Window(string source)
    {
        if (disposed) throw new ObjectDisposedException(nameof(PortalBrowser));
        if (windows.TryGetValue(source, out var window)) return window;
        window = new BrowserWindow(source);
        windows[source] = window;
        // Forwards a session close to SessionClosed only while this object is not disposed.
        window.SessionEnded += () =>
        {
            if (!disposed) SessionClosed?.Invoke(source);
        };
        // Reading both Handle properties forces the form and view handles to exist before the
        // WebView2 core is initialized.
        _ = window.Handle; _ = window.View.Handle;
        try
        {
            sync.Write("browser.runtime.start", ("source", source));
            // These Chromium switches keep timers and rendering running while the window is parked
            // off-screen and not focused.
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                "--disable-backgrounding-occluded-windows");
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, Path.Combine(dataFolder, "browser", source), options);
            await window.View.EnsureCoreWebView2Async(env);
            // Configure installs the navigation and permission filters before Park shows the
            // window off-screen.
            window.Configure(); window.Park();
            sync.Write("browser.runtime.ready", ("version", env.BrowserVersionString));
        }
        catch(Exception caught) when (caught is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
            || caught is System.Runtime.InteropServices.COMException)
        {
            sync.Error("browser.runtime.failed", caught);
            windows.Remove(source);window.Dispose();
            throw new AutoSearcher.Core.PortalException(
                "Nie można uruchomić przeglądarki. Zainstaluj lub napraw Microsoft Edge WebView2 Runtime (przycisk w Ustawieniach).");
        }
        catch { windows.Remove(source);window.Dispose();throw; }
        return window;
    }

    /// <summary>
    /// Opens the source's window as a visible session; with login set for Marketplace it goes to
    /// the sign-in page, otherwise it loads the portal's catalog URL only when nothing but about:
    /// is loaded.
    /// </summary>
    public async Task ShowAsync(string source, bool login = false)
    {
        if (source is not ("OLX" or "Marketplace" or "OTOMOTO"))
            throw new ArgumentException("Wybierz OLX, OTOMOTO albo Marketplace.");
        var gate = gates[source];
        // A zero timeout makes this fail at once instead of waiting when a scan already holds the
        // gate.
        if (!await gate.WaitAsync(0))
            throw new InvalidOperationException(
                "Trwa skan przeglądarkowy. Poczekaj na jego zakończenie przed konfiguracją sesji.");
        try
        {
            var window = await Window(source);
            // The gate is released right after the session opens; while the window stays visible,
            // ReadCore rejects scans through SessionVisible.
            window.OpenSession();
            if (login && source == "Marketplace")
                window.View.Source = new Uri("https://www.facebook.com/login/?next="
                    + Uri.EscapeDataString("https://www.facebook.com/marketplace/category/cars/"));
            else if (window.View.Source is null || window.View.Source.Scheme == "about")
                window.View.Source = new Uri(AutoSearcher.Core.PortalCatalog.All
                    .Single(p => p.Name == source).Url);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The three public readers only differ in what they pass to ReadCore: Marketplace search setup
    /// with scrolls, plain scrolls, or no scrolls with an optional VIN reveal.
    /// </summary>
    public Task<AutoSearcher.Core.BrowserDocument> ReadMarketplaceAsync(AutoSearcher.Core.MarketplaceSearch search,
        int scrolls, CancellationToken ct)=>ReadCore(search.StartUrl,scrolls,ct,search);

    public Task<AutoSearcher.Core.BrowserDocument> ReadAsync(Uri url, int scrolls, CancellationToken ct)
        => ReadCore(url,scrolls,ct);

    public Task<AutoSearcher.Core.BrowserDocument> ReadListingAsync(Uri url,bool revealVin,CancellationToken ct)
        =>ReadCore(url,0,ct,revealVin:revealVin);

    static readonly string vinRevealScript = ReadResource("ListingVinReveal.js");

    async Task<AutoSearcher.Core.BrowserDocument> ReadCore(Uri url, int scrolls, CancellationToken ct,
        AutoSearcher.Core.MarketplaceSearch? search = null,bool revealVin=false)
    {
        // Only the exact www hosts map to OLX and OTOMOTO; any other host is classed as
        // Marketplace and left to BrowserUrls.Validate.
        string source = url.Host switch { "www.olx.pl" => "OLX", "www.otomoto.pl"=>"OTOMOTO", _ => "Marketplace" };
        // Validate before the general browser acquires its gate.
        if(source=="OTOMOTO"){AutoSearcher.Core.PortalParsing.Url(url.AbsoluteUri,"www.otomoto.pl");
            // The ID pattern accepts only paths of the form /osobowe/oferta/<slug>-ID<letters or
            // digits>.html.
            AutoSearcher.Core.PortalParsing.Id(url.AbsoluteUri,@"^/osobowe/oferta/.+-ID([a-zA-Z0-9]+)\.html$");}
        else AutoSearcher.Core.BrowserUrls.Validate(url.AbsoluteUri, source,false);
        // A Marketplace item page gets a shorter marker wait and an extra expand step below.
        bool detailUrl=source=="Marketplace"&&url.AbsolutePath.StartsWith("/marketplace/item/");
        var operation=System.Diagnostics.Stopwatch.StartNew();
        sync.Write("browser.read.start",("source",source),("kind",AutoSearcher.Core.SyncDiagnostics.RequestKind(url)),("scrolls",scrolls),("revealVin",revealVin));
        var gate = gates[source];
        await gate.WaitAsync(ct);
        try
        {
            var window=await Window(source);
            if (window.SessionVisible) throw new AutoSearcher.Core.PortalSetupException(
                "Sesja portalu jest otwarta do konfiguracji. Zamknij jej okno przyciskiem „Gotowe”, aby wznowić skanowanie.");
            // robots.txt is loaded through the same window and throttle, and ExecuteScriptAsync
            // returns the body text as a JSON string, hence the deserialize.
            if (!robots.TryGetValue(url.Host, out var rules)
                || DateTimeOffset.UtcNow - rules.Read > TimeSpan.FromHours(6))
            {
                await Navigate(window, new Uri(url.GetLeftPart(UriPartial.Authority) + "/robots.txt"), ct);
                string robotsText = JsonSerializer.Deserialize<string>(
                    await window.View.CoreWebView2.ExecuteScriptAsync("document.body.innerText")) ?? "";
                rules = (robotsText, DateTimeOffset.UtcNow);
                // A page without any User-agent line is treated as unreadable rules and is not
                // cached, so the next read tries again.
                if (!rules.Text.Contains("User-agent:", StringComparison.OrdinalIgnoreCase))
                    throw new AutoSearcher.Core.PortalException("Nie udało się odczytać zasad dostępu portalu.");
                robots[url.Host] = rules;
            }
            // Marketplace alone can override a robots.txt refusal, and only when it is listed in
            // the current settings' AuthorizedSources.
            bool marketplaceAuthorized = source == "Marketplace"
                && settings().AuthorizedSources.Contains("Marketplace");
            // The path and query are unescaped before matching against the rules for the
            // AutoSearcher agent.
            if (!AutoSearcher.Core.RobotsRules.Allows(rules.Text, Uri.UnescapeDataString(url.PathAndQuery),
                "AutoSearcher") && !marketplaceAuthorized)
                throw new AutoSearcher.Core.PortalException(
                    "Portal wyklucza automatyczny odczyt tego adresu. Brak skonfigurowanego uprawnionego dostępu.");
            Progress?.Invoke($"Ładuję {source} w przeglądarce…");
            await Navigate(window, url, ct);
            // Without a search, Marketplace pages only get overlays dismissed, with CheckAccess
            // run on a fresh snapshot as the access check.
            if (source == "Marketplace" && search is null)
                await MarketplacePreparation.DismissOverlays(
                    window.View.CoreWebView2.ExecuteScriptAsync,
                    async () => CheckAccess(await Snapshot(window,false,false)), ct, detailUrl);
            string? marketplaceResult = null;
            // With a search, MarketplacePreparation.Run applies the search on the loaded page,
            // forwards its progress text, and its result later replaces the document's Text.
            if (search is not null)
            {
                Progress?.Invoke($"Ustawiam Marketplace: {search.Scope}…");
                var setupResult = await MarketplacePreparation.Run(search,
                    window.View.CoreWebView2.ExecuteScriptAsync,
                    async () => CheckAccess(await Snapshot(window,false,false)), ct, text =>
                    {
                        Progress?.Invoke(text);
                    });
                marketplaceResult = setupResult;
                Progress?.Invoke($"Marketplace: {setupResult}. Odczytuję oferty…");
            }
            // Polling waits at most 20 × 500 ms (10 s) on a Marketplace item page and 360 × 1000
            // ms (6 min) otherwise; when the limit runs out the last snapshot is used as it is.
            var document = await Snapshot(window,false,false);int attempts=0,attemptLimit=detailUrl?20:360;
            // Markers per case: advert-vin for OTOMOTO, a card or parameter block for OLX, the
            // detail attribute on a Marketplace item page, and any item link on other Marketplace
            // pages.
            while(attempts<attemptLimit&&(source=="OTOMOTO"?!document.Html.Contains("advert-vin"):
                source=="OLX"?!document.Html.Contains("l-card")&&!document.Html.Contains("ad-parameters-container"):
                detailUrl?!document.Html.Contains("data-fenlaren-marketplace-detail"):!document.Html.Contains("/marketplace/item/")))
            {await Task.Delay(detailUrl?500:1000,ct);document=await Snapshot(window,false,false);attempts++;}
            CheckAccess(document);
            sync.Write("browser.snapshot",("attempts",attempts),("characters",document.Html.Length));
            // The reveal script runs only for OLX and OTOMOTO, and polling follows only if it
            // returns the JSON literal true: up to six snapshots 500 ms apart, stopping once
            // ReadVin finds a VIN.
            if(revealVin&&(source=="OTOMOTO"||source=="OLX")&&(await window.View.CoreWebView2.ExecuteScriptAsync(vinRevealScript))=="true")
            {for(int attempt=0;attempt<6;attempt++){await Task.Delay(500,ct);document=await Snapshot(window,false,false);CheckAccess(document);
                    if(AutoSearcher.Core.ListingMaintenance.ReadVin(document)!=null)break;}
            }
            if(detailUrl)
            {   // Expand the full description and parameter table of this candidate only.
                // The snapshot with expandDetail set is run only for its effect on the page; the
                // 750 ms delay lets the expanded content render before the snapshot that is kept.
                await Snapshot(window,false,true);await Task.Delay(750,ct);
                document=await Snapshot(window,false,false);CheckAccess(document);
            }
            // Each scroll appends the new snapshot's HTML to the accumulated HTML rather than
            // replacing it, so cards seen earlier stay in the result.
            for (int i = 0; i < scrolls; i++)
            {
                ct.ThrowIfCancellationRequested();
                await window.View.CoreWebView2.ExecuteScriptAsync(
                    "window.scrollTo(0, document.documentElement.scrollHeight)");
                await Task.Delay(3000, ct);
                var next = await Snapshot(window,false,false);
                CheckAccess(next);
                document = document with { Html = document.Html + next.Html };
                sync.Write("browser.scroll", ("index", i + 1), ("characters", next.Html.Length));
            }
            return document with { Text = marketplaceResult ?? document.Text };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            sync.Write("browser.cancelled");
            windows.TryGetValue(source, out var activeWindow);
            activeWindow?.View.CoreWebView2.Stop();
            throw;
        }
        catch(Exception caught)
        {
            sync.Error("browser.failed", caught);
            throw;
        }
        finally{sync.Write("browser.read.end",("elapsedMs",operation.ElapsedMilliseconds));gate.Release();}
    }

    /// <summary>
    /// Navigates and waits for that navigation to complete, failing with PortalException on
    /// timeout, access refusal, HTTP errors or network failure; event handlers are attached only
    /// for the duration of the call.
    /// </summary>
    async Task Navigate(BrowserWindow window, Uri url, CancellationToken ct)
    {
        var key = url.Host;
        // Example: a navigation to the same host 1.5 s ago gives 4 − 1.5 = 2.5 s of delay; a host
        // never visited reads the default timestamp, so the interval is far negative and there is
        // no wait.
        var interval = TimeSpan.FromSeconds(4) - (DateTimeOffset.UtcNow -
            lastNavigation.GetValueOrDefault(key));
        if (interval > TimeSpan.Zero) await Task.Delay(interval, ct);
        lastNavigation[key] = DateTimeOffset.UtcNow;
        var tcs = new TaskCompletionSource<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // retryAfter starts at one hour and is only raised, so the pause reported on a refusal is
        // never shorter than an hour.
        var retryAfter = TimeSpan.FromHours(1); ulong navigationId = 0;
        // Only the id of the latest starting navigation is kept, and Completed ignores everything
        // before one has started.
        void Starting(object? s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
            => navigationId = e.NavigationId;  // ignore redirects/iframes from an older navigation
        void Completed(object? s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        { if (navigationId != 0 && e.NavigationId == navigationId) tcs.TrySetResult(e); }
        void Response(object? s, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            // Only responses for the requested URL or the current page are considered, and only
            // 429 with a Retry-After header.
            if (e.Request.Uri != url.AbsoluteUri && e.Request.Uri != window.View.CoreWebView2.Source) return;
            if (e.Response.StatusCode != 429 || !e.Response.Headers.Contains("Retry-After")) return;
            string value = e.Response.Headers.GetHeader("Retry-After");
            // Retry-After is read as seconds first (e.g. "7200" gives two hours), otherwise as a
            // date minus now; anything unparsable gives zero and leaves retryAfter at one hour.
            TimeSpan parsedDelay = double.TryParse(value, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out double seconds) && seconds >= 0
                && seconds <= TimeSpan.MaxValue.TotalSeconds
                ? TimeSpan.FromSeconds(seconds)
                : DateTimeOffset.TryParse(value, out var at) ? at - DateTimeOffset.UtcNow : TimeSpan.Zero;
            if (parsedDelay > retryAfter) retryAfter = parsedDelay;
        }
        window.View.NavigationStarting += Starting;
        window.View.NavigationCompleted += Completed;
        window.View.CoreWebView2.WebResourceResponseReceived += Response;
        try
        {
            var operation=System.Diagnostics.Stopwatch.StartNew();
            sync.Write("browser.navigation.start",("host",url.Host),("kind",AutoSearcher.Core.SyncDiagnostics.RequestKind(url)));
            window.View.CoreWebView2.Navigate(url.AbsoluteUri);
            // Waits 40 s at most; the timeout surfaces as TimeoutException and is converted below.
            var completed = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(40), ct);
            sync.Write("browser.navigation.end",("httpStatus",completed.HttpStatusCode),
                ("success",completed.IsSuccess),("webError",completed.WebErrorStatus.ToString()),
                ("elapsedMs",operation.ElapsedMilliseconds));
            // 401, 403 and 429 carry retryAfter so callers can pause automatic attempts; other 4xx
            // and 5xx codes carry the status and final URL instead.
            if (completed.HttpStatusCode is 401 or 403 or 429)
                throw new AutoSearcher.Core.PortalException(
                    $"Portal odmówił dostępu w przeglądarce (HTTP {completed.HttpStatusCode}). " +
                    "Automatyczne próby wstrzymano.", retryAfter, completed.HttpStatusCode);
            if (completed.HttpStatusCode >= 400) throw new AutoSearcher.Core.PortalException(
                $"Portal zwrócił HTTP {completed.HttpStatusCode}.",
                statusCode: completed.HttpStatusCode,
                responseUrl: window.View.CoreWebView2.Source);
            if (!completed.IsSuccess) throw new AutoSearcher.Core.PortalException(
                "Przeglądarka nie mogła otworzyć portalu: " + completed.WebErrorStatus.ToString());
        }
        catch (OperationCanceledException)
        {
            window.View.CoreWebView2.Stop(); throw;
        }
        catch (TimeoutException)
        {
            window.View.CoreWebView2.Stop();
            throw new AutoSearcher.Core.PortalException("Portal nie zakończył ładowania w przeglądarce.");
        }
        finally
        {
            window.View.NavigationStarting -= Starting;
            window.View.NavigationCompleted -= Completed;
            window.View.CoreWebView2.WebResourceResponseReceived -= Response;
        }
    }

    /// <summary>
    /// Throws when a snapshot shows a login or verification page; login is checked first, so a page
    /// matching both is reported as a setup problem without a retry delay.
    /// </summary>
    static void CheckAccess(AutoSearcher.Core.BrowserDocument page)
    {
        Uri url = new(page.Url);
        if (url.Host == "accounts.olx.pl" || Regex.IsMatch(url.AbsolutePath, @"/login(/|\.php|$)")
            || Regex.IsMatch(page.Title, @"zaloguj si[eę]|log in to facebook", RegexOptions.IgnoreCase))
            throw new AutoSearcher.Core.PortalSetupException(
                "Portal wymaga logowania. Otwórz jego sesję w Ustawieniach, zaloguj się i naciśnij Gotowe.");
        // Verification/CAPTCHA pages must not be interpreted as an empty set of offers.
        if (Regex.IsMatch(url.AbsolutePath, @"/(checkpoint|challenge|captcha)(/|\.php|$)")
            || Regex.IsMatch(page.Title, @"captcha|access denied|verify.*human|security check",
                RegexOptions.IgnoreCase))
            throw new AutoSearcher.Core.PortalException(
                "Portal wymaga logowania lub weryfikacji. Otwórz sesję w Ustawieniach; program nie wykonuje tej czynności samodzielnie.",
                TimeSpan.FromHours(1));
    }

    // Snapshot only relevant containers rather than every element of a potentially
    // large portal document. This keeps repeated visible-session reads responsive.
    static async Task<AutoSearcher.Core.BrowserDocument> Snapshot(BrowserWindow window,
        bool localDetail = false,bool expandDetail=false)
    {
        // localDetail is passed as true only when the window is in LocalDocumentMode.
        string detailCall = $"{detailScript}({(localDetail && window.LocalDocumentMode ? "true" : "false")},{(expandDetail?"true":"false")})";
        var result = await window.View.CoreWebView2.ExecuteScriptAsync(detailCall);
        // When the detail script returns anything but null its document is used directly;
        // otherwise the generic selector script below runs.
        if (result != "null")
            return AutoSearcher.Core.Json.Read<AutoSearcher.Core.BrowserDocument>(result);
        const string offerSelectors =
            "h1, meta[property=\"og:image\"], [data-testid=\"advert-vin\"], [data-testid=\"vin\"], " +
            "[data-testid=\"ad_description\"], [data-testid=\"advert-description\"], [data-cy=\"l-card\"], " +
            "[data-testid=\"offer_title\"], [data-testid=\"ad-parameters-container\"], " +
            "[data-testid=\"ad-price-container\"], [data-testid=\"breadcrumbs\"], " +
            "[data-testid=\"pagination-forward\"], a[href*=\"/marketplace/item/\"]";
        // Keeps at most 700 matching elements that are rendered and not hidden (meta tags always
        // pass), copies each one's first image URL into data-preview-image, strips script, media
        // and form elements, and drops every attribute outside the listed set.
        string script = $@"(() => {{
  const selectors = '{offerSelectors}';
  const fragments = Array.from(document.querySelectorAll(selectors))
    .filter(e=>e.tagName==='META' || (e.getClientRects().length && getComputedStyle(e).visibility!=='hidden'))
    .slice(0,700).map(e => {{
    const c=e.cloneNode(true);
    const image=e.querySelector(""img"");
    const photo=image?.currentSrc || image?.src;
    if(photo)c.setAttribute(""data-preview-image"",photo);
    // Keep rendered line boundaries of Marketplace cards for price/title parsing.
    if(e.tagName==='A' && e.href.includes('/marketplace/item/')) c.textContent=e.innerText;
    c.querySelectorAll('script,style,img,svg,iframe,input,button').forEach(n=>n.remove());
    [c,...c.querySelectorAll('*')].forEach(n=>Array.from(n.attributes).forEach(a=>{{
      if(!['href','data-cy','data-testid','id','aria-label','data-preview-image','property','content'].includes(a.name))n.removeAttribute(a.name);
    }}));
    return c.outerHTML;
  }});
  return {{url:location.href,title:document.title,html:fragments.join('\n'),text:''}};
}})()";
        return AutoSearcher.Core.Json.Read<AutoSearcher.Core.BrowserDocument>(await window.View.CoreWebView2.ExecuteScriptAsync(script));
    }

    /// <summary>
    /// Sets disposed first so Window refuses new windows and session-end events stop reaching
    /// SessionClosed, then disposes every window and gate.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        foreach (var window in windows.Values) window.Dispose();
        foreach (var gate in gates.Values) gate.Dispose();
    }

    // Probe-only hooks: page control metrics and a visual snapshot.
    internal async Task CaptureProbe(string source,string path)
    {
        // Does nothing when the source has no window yet; otherwise writes a PNG to path and a
        // JSON file beside it with the same name.
        if(!windows.TryGetValue(source,out var w))return;
        using var fs = File.Create(path);await w.View.CoreWebView2.CapturePreviewAsync(
            Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png,fs);
        // The JSON lists up to 100 focusable or clickable elements with non-zero size, each with
        // its label, bounds and whether it sits in a dialog or hidden subtree.
        var controls=JsonSerializer.Deserialize<string>(await w.View.CoreWebView2.ExecuteScriptAsync(
            "JSON.stringify({path:location.pathname,controls:[...document.querySelectorAll('input,button,[role=\"button\"],[role=\"link\"],[role=\"option\"],[tabindex=\"0\"]')].map(e=>({tag:e.tagName,label:e.getAttribute('aria-label')||e.getAttribute('placeholder')||e.innerText,rect:e.getBoundingClientRect().toJSON(),dialog:!!e.closest('[role=\"dialog\"]'),hidden:!!e.closest('[hidden],[inert],[aria-hidden=\"true\"]')})).filter(e=>e.rect.width&&e.rect.height).slice(0,100)})"));
        File.WriteAllText(Path.ChangeExtension(path,"json"),controls);
    }

    /// <summary>
    /// Runs MarketplacePreparation against supplied HTML served from a local folder through the
    /// Marketplace window, using a fixed search profile with a make and model only when withModel
    /// is set.
    /// </summary>
    internal async Task<AutoSearcher.Core.BrowserDocument> OfflineMarketplaceSetupSmokeAsync(string html,
        bool withModel = false)
    {
        // LocalDocumentMode restricts the window to local URLs, and the finally block restores it
        // and removes the host mapping even when setup fails.
        var window = await Window("Marketplace");window.LocalDocumentMode = true;
        try
        {
            // File-backed content can share the WebView2 Marketplace origin; the fixture
            // therefore uses an unresolvable HTTPS host mapped to this process-local folder.
            string root = Path.Combine(dataFolder, "local-setup-fixture");Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root,"index.html"),html);
            window.View.CoreWebView2.SetVirtualHostNameToFolderMapping("fenlaren-test.invalid", root,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            // Navigate still applies the per-host throttle and HTTP checks, but robots.txt and the
            // source gate are not involved here.
            await Navigate(window,new Uri("https://fenlaren-test.invalid/index.html"),default);
            AutoSearcher.Core.SearchProfile profile = new()
            {City = "Gliwice", RadiusKm = 180, Bodies = ["Kombi"],
                Price = new AutoSearcher.Core.RangeFilter(10000, 70000, false, false),
                Make = withModel ? "Ford" : "", Model = withModel ? "Focus" : ""};
            // The access check is a no-op because the fixture page has no login state.
            string result=await MarketplacePreparation.Run(AutoSearcher.Core.MarketplaceSearch.From(profile),
                window.View.CoreWebView2.ExecuteScriptAsync,()=>Task.CompletedTask);
            var document=await Snapshot(window);
            return document with{Text=result};
        }
        finally
        {
            window.LocalDocumentMode = false;window.View.CoreWebView2.ClearVirtualHostNameToFolderMapping("fenlaren-test.invalid");
        }
    }

    /// <summary>
    /// Loads supplied HTML into the OLX window with NavigateToString and returns its snapshot,
    /// optionally after running the VIN reveal script.
    /// </summary>
    internal async Task<AutoSearcher.Core.BrowserDocument> OfflineSmokeAsync(string html,
        bool marketplaceDetail = false,bool revealVin=false)
    {
        var window = await Window("OLX"); window.LocalDocumentMode = true;
        // Own completion tracking is needed because Navigate works with a URL rather than an HTML
        // string; a failed navigation faults the task with the WebView error.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ulong navigationId = 0;
        void Starting(object? sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
            => navigationId = e.NavigationId;
        void Completed(object? sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            if (navigationId == 0 || e.NavigationId != navigationId) return;
            if (e.IsSuccess) ready.TrySetResult();
            else ready.TrySetException(
                new InvalidOperationException("Local WebView navigation: " + e.WebErrorStatus));
        }
        window.View.NavigationStarting += Starting; window.View.NavigationCompleted += Completed;
        try
        {
            window.View.CoreWebView2.NavigateToString(html);
            // Waits 15 s at most; a timeout escapes as TimeoutException.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(15));
            if(revealVin){await window.View.CoreWebView2.ExecuteScriptAsync(vinRevealScript);await Task.Delay(100);}
            var document = await Snapshot(window, marketplaceDetail, marketplaceDetail);
            // Retries up to 20 times 250 ms apart (about 5 s) while the HTML is empty; retries
            // never pass expandDetail.
            for (int i = 0; i < 20 && string.IsNullOrEmpty(document.Html); i++)
            { await Task.Delay(250); document = await Snapshot(window, marketplaceDetail, false); }
            return document;
        }
        finally
        { window.LocalDocumentMode = false; window.View.NavigationStarting -= Starting; window.View.NavigationCompleted -= Completed; }
    }

    /// <summary>
    /// The form hosting one source's WebView2: parked off-screen while scans run and shown centered
    /// as a session when the user needs to sign in.
    /// </summary>
    sealed class BrowserWindow : Form
    {
        /// <summary>
        /// While set, the navigation filter in Configure allows only local documents and the test
        /// host.
        /// </summary>
        public bool LocalDocumentMode;
        readonly TextBox address;
        readonly string source;
        bool background = true;
        public Microsoft.Web.WebView2.WinForms.WebView2 View { get; }
        /// <summary>
        /// True only for a shown window that is not parked, which is what blocks ReadCore.
        /// </summary>
        public bool SessionVisible => Visible && !background;
        /// <summary>
        /// A parked window is shown without taking focus.
        /// </summary>
        protected override bool ShowWithoutActivation => background;
        public event Action? SessionEnded;
        // The WinForms window remains allocated so WebView2 can stay alive, but it is parked
        // outside the desktop; Close() hides the same instance again for later reuse.
        public void Park()
        {
            // SessionEnded fires only when a visible session is parked, not on the first park
            // after creation.
            bool wasVisible = SessionVisible; background = true;
            ShowInTaskbar = false;StartPosition = FormStartPosition.Manual;
            // Moves the window to −30000,−30000 and shows it if needed, so the WebView stays alive
            // but is off every normal screen.
            Location = new Point(-30000, -30000);if (!Visible) Show();
            if (wasVisible) SessionEnded?.Invoke();
        }
        public void OpenSession()
        {
            // Centers on the primary working area; Math.Max keeps the top-left corner inside it
            // when the window is larger. Example: a 1920×1040 area and a 1150×850 window give left
            // 385 and top 95.
            background=false;ShowInTaskbar=true;WindowState=FormWindowState.Normal;
            var area=Screen.PrimaryScreen!.WorkingArea;
            Location=new Point(area.Left+Math.Max(0,(area.Width-Width)/2),area.Top+Math.Max(0,(area.Height-Height)/2));
            Show();Activate();
        }
        public BrowserWindow(string source)
        {
            View = new()
            {
                Dock = DockStyle.Fill
            };
            address = new TextBox
            {
                Dock = DockStyle.Top,
                ReadOnly = true,
                Height = 30
            };
            background = true; this.source = source;
            Text = "FenlaRen · sesja " + source; Size = new(1150, 850);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(View); Controls.Add(address);
            // Done parks the window rather than closing it, like the close button below.
            var bar = Ui.Flow(Ui.Label("Zaloguj się w razie potrzeby. Marketplace ustawi " +
                "wyszukiwanie z profilu po zamknięciu sesji.", 9, false),
                Ui.Button("Kopiuj adres (opcjonalnie)", () =>
                    Clipboard.SetText(View.Source?.AbsoluteUri ?? "")),
                Ui.Button("Gotowe — zamknij sesję", Park));
            bar.Dock = DockStyle.Bottom; Controls.Add(bar);
            // A user close is cancelled and turned into Park, so the WebView2 and its session
            // survive; other close reasons proceed.
            FormClosing += (_, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Park(); }
            };
        }

        /// <summary>
        /// Must run after the WebView2 core exists, since every setting and handler here is on
        /// CoreWebView2.
        /// </summary>
        public void Configure()
        {
            // Deny every permission prompt and download. No silent sign-in.
            var core=View.CoreWebView2;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // No debugging-control plane inside the user's browser session.
            core.Settings.AreDevToolsEnabled=false;
            core.PermissionRequested += (_, e) => e.State =
                Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // New windows are never opened; an allowed target loads in this same view instead.
            core.NewWindowRequested += (_, e) => { e.Handled = true; if (Allowed(e.Uri)) core.Navigate(e.Uri); };
            core.NavigationStarting += (_, e) =>
            {
                bool local=e.Uri.StartsWith("about:blank",StringComparison.Ordinal)
                    ||e.Uri.StartsWith("data:text/html",StringComparison.Ordinal)
                    ||(Uri.TryCreate(e.Uri,UriKind.Absolute,out var localUri)
                    &&localUri.Scheme=="https"&&localUri.Host=="fenlaren-test.invalid");
                // In local mode only about:blank, data HTML and the test host pass; otherwise only
                // exact about:blank or a URL accepted by Allowed.
                if (LocalDocumentMode ? !local : e.Uri != "about:blank" && !Allowed(e.Uri)) e.Cancel = true;
            };
            // Mirrors the current URL into the read-only address bar.
            core.SourceChanged += (_, _) => address.Text = core.Source;
        }
        bool Allowed(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0
            && (source switch { "OLX" => uri.Host is "www.olx.pl" or "accounts.olx.pl",
            "OTOMOTO"=>uri.Host is "www.otomoto.pl" or "login.otomoto.pl",_ => uri.Host == "www.facebook.com" });
    }
}
