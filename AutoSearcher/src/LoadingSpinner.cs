using System.Drawing.Drawing2D;

namespace AutoSearcher;

/// <summary>
/// Busy indicator: a light ring with an arc that starts at Angle degrees. Draw also paints it
/// inside grid cells.
/// </summary>
internal sealed class LoadingSpinner : Control
{
    public int Angle { get; set; }

    public LoadingSpinner() { DoubleBuffered = true; }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The largest centred square, 8 px from the edges.
        var size = Math.Min(ClientSize.Width, ClientSize.Height) - 16;
        Draw(e.Graphics, new Rectangle((ClientSize.Width - size) / 2, (ClientSize.Height - size) / 2, size, size), Angle);
    }

    public static void Draw(Graphics g, Rectangle bounds, int angle)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The ring is an eighth of the size thick, at least 2 px.
        using var ring = new Pen(Color.FromArgb(209, 222, 218), Math.Max(2, bounds.Width / 8f));
        using var arc = new Pen(Ui.Accent, ring.Width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawEllipse(ring, bounds);
        g.DrawArc(arc, bounds, angle, 100);
        g.SmoothingMode = smoothing;
    }
}
