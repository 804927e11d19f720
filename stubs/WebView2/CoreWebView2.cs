// Stand-in for Microsoft.Web.WebView2.Core. The Edge WebView2 runtime does not exist on Linux/Mono, so
// the work goes to Debian's headless Chromium (/usr/bin/chromium) through PuppeteerSharp. Only the
// members the program calls. CoreWebView2Environment.CreateAsync starts one Chromium per user data
// folder (its --user-data-dir), with the options' AdditionalBrowserArguments and the
// WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS variable; without /usr/bin/chromium it fails with
// WebView2RuntimeNotFoundException, as the real library does without its runtime. Chromium is closed
// when the program exits (a Chromium left on the folder by a killed run is ended). Each CoreWebView2 is
// one page of that browser. Its events are raised on the thread that created it (the WinForms UI
// thread), as the real control does. Requests are intercepted: a main-frame navigation raises
// NavigationStarting (Cancel aborts it), then the WebResourceRequested filters (a handler's Response
// answers) and the virtual host mappings (the folder's files) are applied. NavigationCompleted follows
// the main document's response and the load event, or the request's failure. Headless Chromium
// denies permission prompts by itself, so PermissionRequested is never raised; a download raises
// DownloadStarting and Cancel stops it; a popup raises NewWindowRequested and is closed, as no window
// can show it.
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException : Exception
{
    public WebView2RuntimeNotFoundException() : base("Couldn't find a compatible Webview2 Runtime installation to host WebViews.") { }
}

public class CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
{
    public string AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
}

public class CoreWebView2Environment
{
    const string Chromium = "/usr/bin/chromium";
    static readonly Dictionary<string, Task<CoreWebView2Environment>> started = [];
    internal IBrowser Browser { get; private set; }
    CoreWebView2Environment() { }

    /// <summary>
    /// browserExecutableFolder is ignored here, unlike WebView2, which loads the runtime from that
    /// folder when one is given; only /usr/bin/chromium is used.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        if (!File.Exists(Chromium)) return Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException());
        string folder = userDataFolder == null ? null : Path.GetFullPath(userDataFolder);
        lock (started)
            return started.TryGetValue(folder ?? "", out var running) && !running.IsFaulted ? running : started[folder ?? ""] = Launch(folder, options);
    }

    static async Task<CoreWebView2Environment> Launch(string folder, CoreWebView2EnvironmentOptions options)
    {
        string arguments = "--disable-background-networking --disable-component-update --disable-sync --no-first-run --disable-quic "
            + (Environment.UserName == "root" ? "--no-sandbox " : "") + options?.AdditionalBrowserArguments + " "
            + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
        if (folder != null) EndLeftOver(folder);
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = Chromium, Headless = true, UserDataDir = folder, DefaultViewport = null,
            Args = arguments.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
        });
        // Closed, not killed, at exit, so Chromium writes the session's cookies to the profile.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { browser.CloseAsync().Wait(5000); } catch (AggregateException) { } };
        return new() { Browser = browser, BrowserVersionString = (await browser.GetVersionAsync()).Split('/').Last() };
    }

    // A Chromium of a run that was killed or crashed outlives it and keeps the folder locked. The program
    // runs once per data folder, so a Chromium already on this folder is such a leftover: it is ended.
    static void EndLeftOver(string folder)
    {
        foreach (string process in Directory.GetDirectories("/proc"))
            try { if (File.ReadAllText(process + "/cmdline").Split('\0').Contains("--user-data-dir=" + folder)) Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill(); }
            catch (Exception e) when (e is IOException or FormatException or ArgumentException or InvalidOperationException or UnauthorizedAccessException) { }
    }

    public string BrowserVersionString { get; private set; }
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);
}

public class CoreWebView2
{
    const string WebViewScript = """
        (() => { const target = new EventTarget(); window.chrome = window.chrome || {};
          window.chrome.webview = { postMessage: m => __webview2Post(location.href, JSON.stringify(m)),
            addEventListener: (...a) => target.addEventListener(...a), removeEventListener: (...a) => target.removeEventListener(...a),
            __receive: data => target.dispatchEvent(new MessageEvent('message', { data })) }; })()
        """;
    readonly SynchronizationContext ui;
    Dictionary<string, string> hosts = new(StringComparer.OrdinalIgnoreCase);
    (Regex Uri, CoreWebView2WebResourceContext Context)[] filters = [];
    readonly HashSet<string> cancelledDownloads = [];
    IRequest current; int status; ulong navigation;
    internal readonly IPage Page;
    internal event Action<Bitmap> Frame;

    CoreWebView2(CoreWebView2Environment environment, IPage page, SynchronizationContext context)
    { Environment = environment; Page = page; ui = context; Settings = new(page); }

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment)
    {
        var context = SynchronizationContext.Current ?? new();
        var page = await environment.Browser.NewPageAsync();
        var core = new CoreWebView2(environment, page, context);
        page.Request += (_, e) => core.OnRequest(e.Request);
        page.Response += (_, e) => core.Post(() => core.OnResponse(e.Response));
        page.RequestFailed += (_, e) => core.Post(() => { if (e.Request == core.current) core.Complete(false, Error(e.Request.FailureText)); });
        page.Load += (_, _) => core.Post(() => { if (core.current != null && core.status != 0) core.Complete(true, CoreWebView2WebErrorStatus.Unknown); });
        page.FrameNavigated += (_, e) => { if (e.Frame == page.MainFrame) core.Post(() => core.SourceChanged?.Invoke(core, new())); };
        page.Popup += (_, e) => e.PopupPage.CloseAsync();
        page.Client.MessageReceived += (_, e) => core.OnMessage(e.MessageID, e.MessageData);
        await page.ExposeFunctionAsync<string, string, bool>("__webview2Post", (source, json) =>
        {
            core.Post(() => core.WebMessageReceived?.Invoke(core, new() { Source = source, WebMessageAsJson = json }));
            return true;
        });
        await page.EvaluateExpressionOnNewDocumentAsync(WebViewScript);
        await page.SetRequestInterceptionAsync(true);
        await core.Send("Browser.setDownloadBehavior", new { behavior = "default", eventsEnabled = true });
        await core.Send("Page.startScreencast", new { format = "jpeg", quality = 85 });
        return core;
    }

    void Post(Action action) { try { ui.Post(_ => action(), null); } catch (InvalidOperationException) { } }
    Task<JsonElement?> Send(string method, object arguments = null) => Page.Client.SendAsync(method, arguments);

    void OnRequest(IRequest request)
    {
        bool main = request.IsNavigationRequest && request.Frame == Page.MainFrame;
        // Requests are sorted only into Image and Other, unlike WebView2, which also reports
        // Document, Script, Stylesheet, Fetch and other contexts; a filter added for one of those
        // never matches here.
        var context = request.ResourceType is ResourceType.Image or ResourceType.Img ? CoreWebView2WebResourceContext.Image : CoreWebView2WebResourceContext.Other;
        bool filtered = filters.Any(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context) && f.Uri.IsMatch(request.Url));
        string folder = Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) && hosts.TryGetValue(uri.Host, out var mapped) ? mapped : null;
        if (!main && !filtered && folder == null) { _ = request.ContinueAsync(); return; }
        Post(async () =>
        {
            try
            {
                if (main)
                {
                    if (request.RedirectChain.Length == 0) navigation++;
                    current = request; status = 0;
                    var starting = new CoreWebView2NavigationStartingEventArgs { Uri = request.Url, NavigationId = navigation };
                    NavigationStarting?.Invoke(this, starting);
                    if (starting.Cancel) { await request.AbortAsync(RequestAbortErrorCode.Aborted); return; }
                }
                var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = request.Url }, ResourceContext = context };
                if (filtered) WebResourceRequested?.Invoke(this, requested);
                await (requested.Response != null ? request.RespondAsync(requested.Response.Data())
                    : folder != null ? request.RespondAsync(Serve(folder, uri)) : request.ContinueAsync());
            }
            catch (PuppeteerException) { } // the page went on or closed
        });
    }

    void OnResponse(IResponse response)
    {
        if (response.Request == current) status = (int)response.Status;
        var view = new CoreWebView2WebResourceResponseView { StatusCode = (int)response.Status };
        foreach (var header in response.Headers) view.Headers.Values[header.Key] = header.Value;
        WebResourceResponseReceived?.Invoke(this, new() { Request = new() { Uri = response.Request.Url }, Response = view });
    }

    void Complete(bool success, CoreWebView2WebErrorStatus error)
    {
        current = null;
        NavigationCompleted?.Invoke(this, new() { IsSuccess = success && status < 400, HttpStatusCode = status, WebErrorStatus = error, NavigationId = navigation });
    }

    static CoreWebView2WebErrorStatus Error(string text) => text switch
    {
        "net::ERR_ABORTED" => CoreWebView2WebErrorStatus.OperationCanceled,
        "net::ERR_NAME_NOT_RESOLVED" => CoreWebView2WebErrorStatus.HostNameNotResolved,
        "net::ERR_CONNECTION_REFUSED" => CoreWebView2WebErrorStatus.CannotConnect,
        "net::ERR_TIMED_OUT" or "net::ERR_CONNECTION_TIMED_OUT" => CoreWebView2WebErrorStatus.Timeout,
        _ when text.StartsWith("net::ERR_CERT_") => CoreWebView2WebErrorStatus.CertificateIsInvalid,
        _ => CoreWebView2WebErrorStatus.UnexpectedError
    };

    static ResponseData Serve(string folder, Uri uri)
    {
        string path = Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
        string type = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8",
            ".json" => "application/json", ".png" => "image/png", ".svg" => "image/svg+xml", ".txt" => "text/plain; charset=utf-8", _ => "application/octet-stream"
        };
        return File.Exists(path) ? new() { Status = HttpStatusCode.OK, BodyData = File.ReadAllBytes(path), ContentType = type }
            : new() { Status = HttpStatusCode.NotFound, Body = "" };
    }

    // CDP events of the page's session: popups, downloads and the screencast frames the control paints.
    void OnMessage(string method, JsonElement data)
    {
        switch (method)
        {
            case "Page.windowOpen":
                Post(() => NewWindowRequested?.Invoke(this, new() { Uri = data.GetProperty("url").GetString(), IsUserInitiated = data.GetProperty("userGesture").GetBoolean() }));
                break;
            case "Browser.downloadWillBegin":
                string guid = data.GetProperty("guid").GetString();
                Post(() =>
                {
                    var args = new CoreWebView2DownloadStartingEventArgs();
                    DownloadStarting?.Invoke(this, args);
                    if (args.Cancel) { cancelledDownloads.Add(guid); _ = Send("Browser.cancelDownload", new { guid }); }
                });
                break;
            case "Browser.downloadProgress" when data.GetProperty("state").GetString() == "completed":
                // A small file can finish before the handler cancels it.
                string done = data.GetProperty("guid").GetString(), file = data.TryGetProperty("filePath", out var p) ? p.GetString() : null;
                Post(() => { if (cancelledDownloads.Remove(done) && file != null) File.Delete(file); });
                break;
            case "Page.screencastFrame":
                _ = Send("Page.screencastFrameAck", new { sessionId = data.GetProperty("sessionId").GetInt32() });
                var frame = new Bitmap(new MemoryStream(Convert.FromBase64String(data.GetProperty("data").GetString())));
                Post(() => Frame?.Invoke(frame));
                break;
        }
    }

    internal Task Resize(Size size) => Page.SetViewportAsync(new ViewPortOptions { Width = size.Width, Height = size.Height });

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; }
    public string Source => Page.Url;
    public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public void Navigate(string uri) => _ = Send("Page.navigate", new { url = new Uri(uri).AbsoluteUri });
    public void NavigateToString(string htmlContent) => Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
    public void Stop() => _ = Send("Page.stopLoading");

    // The script's completion value as JSON, as WebView2 gives it: "null" for undefined, for values
    // JSON cannot hold and when the script throws.
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        JsonElement reply;
        try { reply = (await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true })).Value; }
        catch (MessageException e) when (e.Message.Contains("reference chain") || e.Message.Contains("by value")) { return "null"; }
        return !reply.TryGetProperty("exceptionDetails", out _) && reply.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        // The format argument is ignored and the image is always PNG, whereas WebView2 also writes
        // JPEG when asked.
        byte[] png = await Page.ScreenshotDataAsync(new ScreenshotOptions { Type = ScreenshotType.Png });
        await imageStream.WriteAsync(png, 0, png.Length);
    }

    /// <summary>
    /// accessKind is ignored and every mapped file is served whatever the requesting origin, while
    /// WebView2 uses it to deny or limit access from other origins.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        => hosts = new(hosts, hosts.Comparer) { [hostName] = folderPath };
    public void ClearVirtualHostNameToFolderMapping(string hostName)
    { var next = new Dictionary<string, string>(hosts, hosts.Comparer); next.Remove(hostName); hosts = next; }
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        => filters = [.. filters, (new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"), resourceContext)];
    public void PostWebMessageAsJson(string webMessageAsJson) => _ = Send("Runtime.evaluate", new { expression = $"window.chrome.webview.__receive({webMessageAsJson})" });
}

public class CoreWebView2Settings
{
    readonly IPage page; string userAgent;
    internal CoreWebView2Settings(IPage page) => this.page = page;
    /// <summary>
    /// These flags are only stored and change nothing in Chromium here, whereas WebView2 applies
    /// them to the page; of the settings only UserAgent reaches the browser.
    /// </summary>
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    /// <summary>
    /// The getter gives null until a value is set, unlike WebView2, which returns the browser's
    /// default user agent.
    /// </summary>
    public string UserAgent { get => userAgent; set { userAgent = value; _ = page.SetUserAgentAsync(value); } }
}

public enum CoreWebView2CapturePreviewImageFormat { Png = 0 }
public enum CoreWebView2HostResourceAccessKind { Allow = 1, DenyCors = 2 }
public enum CoreWebView2WebResourceContext { All = 0, Image = 3, Other = 16 }
/// <summary>
/// Only Deny is defined, while WebView2 also has Default and Allow.
/// </summary>
public enum CoreWebView2PermissionState { Deny = 2 }
public enum CoreWebView2WebErrorStatus { Unknown = 0, CertificateIsInvalid = 5, Timeout = 7, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14, UnexpectedError = 16 }

public class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; }
}

public class CoreWebView2WebResourceResponse
{
    internal readonly Stream Content; internal readonly int StatusCode; internal readonly string ReasonPhrase, Headers;
    internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    { Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers; }

    internal ResponseData Data()
    {
        // ReasonPhrase is not passed on, unlike WebView2, which sends it with the status code.
        var body = new MemoryStream(); Content?.CopyTo(body);
        var data = new ResponseData { Status = (HttpStatusCode)StatusCode, BodyData = body.ToArray(), Headers = [] };
        foreach (string line in (Headers ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            if (line.IndexOf(':') is > 0 and var colon) data.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
        return data;
    }
}

public class CoreWebView2WebResourceResponseView
{
    public int StatusCode { get; internal set; }
    public CoreWebView2HttpResponseHeaders Headers { get; } = new();
}

public class CoreWebView2HttpResponseHeaders
{
    internal readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
    internal CoreWebView2HttpResponseHeaders() { }
    public bool Contains(string name) => Values.ContainsKey(name);
    public string GetHeader(string name) => Values[name];
}

public class CoreWebView2SourceChangedEventArgs : EventArgs { }

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public ulong NavigationId { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
    public int HttpStatusCode { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    public ulong NavigationId { get; internal set; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceResponseView Response { get; internal set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
}

public class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

public class CoreWebView2DownloadStartingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    /// <summary>
    /// Handled is never read: the popup is closed whatever the handler sets, while in WebView2
    /// setting Handled only suppresses the default new window.
    /// </summary>
    public bool Handled { get; set; }
    public bool IsUserInitiated { get; internal set; }
}
