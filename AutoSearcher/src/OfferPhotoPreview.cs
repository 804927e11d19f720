using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// Shows the first photo of the car under the pointer beside the grid after a 500 ms hover. Each
/// photo address is downloaded once per preview and kept, a missing photo (null) too, so it is not
/// requested again. A download that finishes after the pointer moved on is kept but not shown;
/// disabling cancels the download in flight.
/// </summary>
internal sealed class OfferPhotoPreview : IDisposable
{
    readonly Form owner;
    readonly DataGridView grid;
    readonly Func<string, CancellationToken, Task<Bitmap?>> download;
    readonly Dictionary<string, Bitmap?> photos = [];
    readonly System.Windows.Forms.Timer delay = new() { Interval = 500 };
    readonly Popup popup = new();
    Listing? current;
    Point pointer;
    CancellationTokenSource? loading;
    bool enabled = true;

    public OfferPhotoPreview(Form owner, DataGridView grid, Func<string, CancellationToken, Task<Bitmap?>>? download)
    {
        this.owner = owner; this.grid = grid; this.download = download ?? PhotoDownload.LoadAsync;
        delay.Tick += Due;
        grid.CellMouseMove += GridMouseMove;
        grid.MouseLeave += GridMouseLeave;
    }

    public bool Enabled { get => enabled; set { enabled = value; if (!value) Reset(); } }
    public bool IsShowing => popup.Visible;
    public Image? DisplayedImage => IsShowing ? popup.Picture.Image : null;

    void GridMouseMove(object? sender, DataGridViewCellMouseEventArgs e) => Track(e.RowIndex >= 0 ? grid.Rows[e.RowIndex].Tag as Listing : null, Cursor.Position);
    void GridMouseLeave(object? sender, EventArgs e) => Track(null, Cursor.Position);

    /// <summary>
    /// The pointer is over this listing's row (null: over no row). Staying on the same listing
    /// keeps the hover delay running; a new one hides the photo and starts the delay again.
    /// </summary>
    public void Track(Listing? listing, Point screenPoint)
    {
        pointer = screenPoint;
        if (!enabled || listing?.PhotoUrl is null) { Reset(); return; }
        if (current?.Key == listing.Key) { if (IsShowing) Place(); return; }
        Reset();
        current = listing;
        delay.Start();
    }

    async void Due(object? sender, EventArgs e)
    {
        delay.Stop();
        if (current?.PhotoUrl is not { } url) return;
        if (photos.TryGetValue(url, out var known)) { if (known is not null) Show(known); return; }
        var cancel = loading = new CancellationTokenSource();
        Bitmap? photo;
        try { photo = await download(url, cancel.Token); }
        catch (Exception error) { if (!cancel.IsCancellationRequested) Log.Error(error); return; }
        finally { if (loading == cancel) loading = null; }
        if (cancel.IsCancellationRequested) { photo?.Dispose(); return; }
        photos[url] = photo;
        if (enabled && current?.PhotoUrl == url && photo is not null) Show(photo);
    }

    void Show(Bitmap photo)
    {
        popup.Picture.Image = photo;
        popup.ClientSize = photo.Size;
        Place();
        if (!popup.Visible) popup.Show(owner);
    }

    /// <summary>Below and right of the pointer, moved back inside the screen when it would leave it.</summary>
    void Place()
    {
        var area = Screen.FromPoint(pointer).WorkingArea;
        popup.Location = new Point(Math.Max(area.Left, Math.Min(pointer.X + 18, area.Right - popup.Width)), Math.Max(area.Top, Math.Min(pointer.Y + 18, area.Bottom - popup.Height)));
    }

    /// <summary>Test runs place the pointer themselves, so the real mouse over the grid is ignored.</summary>
    public void StopPointerForTest()
    {
        grid.CellMouseMove -= GridMouseMove;
        grid.MouseLeave -= GridMouseLeave;
    }

    public void Capture(string path)
    {
        using var image = new Bitmap(popup.Width, popup.Height);
        popup.CaptureScreen(image, new Rectangle(Point.Empty, popup.Size));
        image.Save(path);
    }

    /// <summary>
    /// Hides the photo and forgets the row; downloaded photos stay kept. The download in flight is
    /// cancelled from the message queue, once the code that moved on or switched the preview off
    /// has run; a result that still arrives is not shown.
    /// </summary>
    public void Reset()
    {
        delay.Stop();
        if (loading is { } pending)
        {
            loading = null;
            void Cancel() { try { pending.Cancel(); } catch (ObjectDisposedException) { } }
            if (owner.IsHandleCreated && !owner.IsDisposed) owner.BeginInvoke(Cancel); else Cancel();
        }
        current = null;
        if (popup.Visible) popup.Hide();
    }

    public void Dispose()
    {
        Reset();
        StopPointerForTest();
        delay.Dispose();
        popup.Dispose();
        foreach (var photo in photos.Values) photo?.Dispose();
    }

    sealed class Popup : Form
    {
        public readonly PictureBox Picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        public Popup()
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; TopMost = true;
            BackColor = Color.White; Padding = new Padding(1); Controls.Add(Picture);
        }
        // The photo must not take the focus from the grid.
        protected override bool ShowWithoutActivation => true;
    }
}
