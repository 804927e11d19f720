// Stand-in for the WinForms control of Microsoft.Web.WebView2.WinForms. The Edge WebView2 runtime does
// not exist on Linux/Mono. Only the members the program calls. Behaviour for this step: the control is
// an empty Control; EnsureCoreWebView2Async fails with WebView2RuntimeNotFoundException, because
// CoreWebView2Environment.CreateAsync does (see CoreWebView2.cs), and CoreWebView2 stays null. Every
// caller handles that failure: PortalBrowser.Window turns it into a PortalException, VehicleMapForm
// (map tab) and VinBrowserForm show their error text in the form. Driving headless Chromium over the
// DevTools protocol is a later step.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : System.Windows.Forms.Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }

    // Null until a browser is attached; setting it navigates that browser (the app sets it only after
    // EnsureCoreWebView2Async succeeded; the real control would start initialization, which fails here too).
    public Uri Source
    {
        get => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
        set => (CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is not initialized.")).Navigate(value.AbsoluteUri);
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        if (CoreWebView2 != null) return;
        var core = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
        core.NavigationStarting += (_, e) => NavigationStarting?.Invoke(this, e);
        core.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        CoreWebView2 = core;
    }
}
