using AutoSearcher.Core;

namespace AutoSearcher;

internal sealed partial class MainForm
{
    // Every picture of the main window goes through this (see Compat.CaptureScreen).
    public new void DrawToBitmap(Bitmap bitmap, Rectangle targetBounds) => this.CaptureScreen(bitmap, targetBounds);

    /// <summary>
    /// Points the preview at the listing from a fixed spot over the grid, then waits past the
    /// 500 ms hover delay and a quick download.
    /// </summary>
    private async Task HoverAndWaitAsync(Listing listing)
    {
        photoPreview!.Track(listing, PointToScreen(new Point(380, 330)));
        await Task.Delay(800);
    }

    /// <summary>
    /// Polls the map page 100 × 50 ms = 5 s until the condition is true, through the map's own
    /// thread; afterwards it fails with the page state.
    /// </summary>
    private static async Task WaitForMapState(VehicleMapForm map, string condition, string description)
    {
        Task<string> Script(string code) => (Task<string>)map.Invoke(() => map.MapTestScript(code));
        for (var i = 0; i < 100; i++)
        {
            if (await Script(condition) == "true") return;
            await Task.Delay(50);
        }
        throw new Exception("Test mapy: " + description + "; " + await Script("JSON.stringify(window.fenlarenMap.state())"));
    }
}
