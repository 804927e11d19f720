// Stand-in for the WinForms control of Microsoft.Web.WebView2.WinForms. The Edge WebView2 runtime does
// not exist on Linux/Mono; the page lives in headless Chromium (see CoreWebView2.cs). Only the members the
// program calls. The control paints the page's screencast frames, with the page's viewport kept at the
// control's size, and passes the user's mouse, wheel and keys on to the page, so a person can use it.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;
using PuppeteerSharp.Input;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    Bitmap frame;
    Task input = Task.CompletedTask;

    public CoreWebView2 CoreWebView2 { get; private set; }

    // Null until a browser is attached; setting it navigates that browser (the app sets it only after
    // EnsureCoreWebView2Async succeeded).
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
        var core = await CoreWebView2.CreateAsync(environment ?? await CoreWebView2Environment.CreateAsync());
        core.NavigationStarting += (_, e) => NavigationStarting?.Invoke(this, e);
        core.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        core.Frame += next => { frame?.Dispose(); frame = next; Invalidate(); };
        CoreWebView2 = core;
        if (ClientSize is { Width: > 0, Height: > 0 } size) await core.Resize(size);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (ClientSize is { Width: > 0, Height: > 0 } size) _ = CoreWebView2?.Resize(size);
    }

    // Unbuffered: Mono's double buffering shows nothing here. The frame covers the control, so the
    // background is painted only until the first frame.
    protected override void OnPaintBackground(PaintEventArgs e) { if (frame == null) base.OnPaintBackground(e); }
    protected override void OnPaint(PaintEventArgs e) { if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0); }

    // Input goes to the page in the order it came.
    void Send(Func<IPage, Task> action)
    {
        if (CoreWebView2?.Page is { } page) input = input.ContinueWith(_ => action(page)).Unwrap();
    }

    static MouseButton Button(MouseButtons button) => button switch { MouseButtons.Right => MouseButton.Right, MouseButtons.Middle => MouseButton.Middle, _ => MouseButton.Left };
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Send(p => p.Mouse.MoveAsync(e.X, e.Y)); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e); Focus();
        Send(async p => { await p.Mouse.MoveAsync(e.X, e.Y); await p.Mouse.DownAsync(new() { Button = Button(e.Button), Count = e.Clicks }); });
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Send(p => p.Mouse.UpAsync(new() { Button = Button(e.Button), Count = e.Clicks })); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Send(p => p.Mouse.WheelAsync(0, -e.Delta)); }

    protected override bool IsInputKey(Keys keyData) => true;
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        string key = e.KeyCode switch
        {
            Keys.Enter => "Enter", Keys.Back => "Backspace", Keys.Tab => "Tab", Keys.Escape => "Escape", Keys.Delete => "Delete",
            Keys.Left => "ArrowLeft", Keys.Right => "ArrowRight", Keys.Up => "ArrowUp", Keys.Down => "ArrowDown",
            Keys.Home => "Home", Keys.End => "End", Keys.PageUp => "PageUp", Keys.PageDown => "PageDown", _ => null
        };
        if (key != null) Send(p => p.Keyboard.PressAsync(key));
        else if (e.Control && e.KeyCode == Keys.V && Clipboard.GetText() is { Length: > 0 } text) Send(p => p.Keyboard.SendCharacterAsync(text));
    }
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (!char.IsControl(e.KeyChar)) Send(p => p.Keyboard.SendCharacterAsync(e.KeyChar.ToString()));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _ = CoreWebView2?.Page.CloseAsync(); frame?.Dispose(); }
        base.Dispose(disposing);
    }
}
