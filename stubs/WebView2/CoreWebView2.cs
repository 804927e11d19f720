// Stand-in for Microsoft.Web.WebView2.Core. The Edge WebView2 runtime does not exist on Linux/Mono, so
// CoreWebView2Environment.CreateAsync fails with WebView2RuntimeNotFoundException, as the real library
// does on a machine without the runtime; no environment and hence no CoreWebView2 can be created, and
// the members that would talk to the browser process throw the same exception. Every caller of
// CreateAsync/EnsureCoreWebView2Async catches it (PortalBrowser.Window, VehicleMapForm.Initialize,
// VinBrowserForm's Shown handler), so the program starts and shows all its tabs. Only the members the
// program calls. Driving headless Chromium over the DevTools protocol is a later step.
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
    CoreWebView2Environment() { }
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
        string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        => Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException());
    public string BrowserVersionString => throw new WebView2RuntimeNotFoundException();
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        => new(content, statusCode, reasonPhrase, headers);
}

public class CoreWebView2
{
    internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public string Source => throw new WebView2RuntimeNotFoundException();
    public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public void Navigate(string uri) => throw new WebView2RuntimeNotFoundException();
    public void NavigateToString(string htmlContent) => throw new WebView2RuntimeNotFoundException();
    public void Stop() => throw new WebView2RuntimeNotFoundException();
    public Task<string> ExecuteScriptAsync(string javaScript) => throw new WebView2RuntimeNotFoundException();
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) => throw new WebView2RuntimeNotFoundException();
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => throw new WebView2RuntimeNotFoundException();
    public void ClearVirtualHostNameToFolderMapping(string hostName) => throw new WebView2RuntimeNotFoundException();
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => throw new WebView2RuntimeNotFoundException();
    public void PostWebMessageAsJson(string webMessageAsJson) => throw new WebView2RuntimeNotFoundException();
}

public class CoreWebView2Settings
{
    internal CoreWebView2Settings() { }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public string UserAgent { get; set; }
}

public enum CoreWebView2CapturePreviewImageFormat { Png = 0 }
public enum CoreWebView2HostResourceAccessKind { Allow = 1, DenyCors = 2 }
public enum CoreWebView2WebResourceContext { All = 0, Image = 3 }
public enum CoreWebView2PermissionState { Deny = 2 }
public enum CoreWebView2WebErrorStatus { Unknown = 0 }

public class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; }
}

public class CoreWebView2WebResourceResponse
{
    internal readonly Stream Content; internal readonly int StatusCode; internal readonly string ReasonPhrase, Headers;
    internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    { Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers; }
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
    public bool Handled { get; set; }
    public bool IsUserInitiated { get; internal set; }
}
