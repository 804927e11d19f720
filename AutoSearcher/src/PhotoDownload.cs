/*
 * Fetches an image from a URL that ListingPhoto.Url accepts and turns it into a GDI+ Bitmap no
 * larger than 720 by 480. LoadAsync checks the status, declared length and media type, then
 * streams the body into memory under an 8 MiB cap. It hands the bytes to Decode on the thread
 * pool. Decode uses SkiaSharp to reject empty images or those over 24 million pixels, scales large
 * ones down while keeping the aspect ratio, and goes through PNG into a Bitmap. Any rejection
 * returns null; cancellation throws.
 */
using System.Drawing;
using SkiaSharp;
using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// Downloads listing images with size limits, decodes them and scales them
/// into a preview bitmap.
/// </summary>
internal static class PhotoDownload
{
    private const int MaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// This one client is shared by all calls. With redirects off, a 3xx response is not followed
    /// and fails the success-status check.
    /// </summary>
    private static readonly HttpClient client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    internal static async Task<Bitmap?> LoadAsync(string url, CancellationToken ct)
    {
        if (ListingPhoto.Url(url) == null) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.ParseAdd("image/webp,image/jpeg,image/png");
        using var response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode ||
            response.Content.Headers.ContentLength > MaxBytes ||
            response.Content.Headers.ContentType?.MediaType?.StartsWith(
                "image/", StringComparison.OrdinalIgnoreCase) != true)
            return null;
        using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var data = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The size is checked again while reading, because a missing or wrong Content-Length
            // header passes the earlier check.
            if (data.Length + read > MaxBytes) return null;
            await data.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        return await Task.Run(() => Decode(data.ToArray(), ct), ct).ConfigureAwait(false);
    }

    internal static Bitmap? Decode(byte[] bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var encoded = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(encoded);
        if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0 ||
            (long)codec.Info.Width * codec.Info.Height > 24000000)
            return null;
        using var source = SKBitmap.Decode(codec);
        if (source == null) return null;
        // For example, 1440x960 gives min(1, min(0.5, 0.5)) = 0.5, so the result is 720x480;
        // smaller images keep a scale of 1 and are never enlarged.
        double scale = Math.Min(1, Math.Min(
            720d / source.Width,
            480d / source.Height));
        using var scaled = source.Resize(new SKImageInfo(
            Math.Max(1, (int)(source.Width * scale)),
            Math.Max(1, (int)(source.Height * scale))), new SKSamplingOptions(
                SKFilterMode.Linear));
        if (scaled == null) return null;
        using var encodedPng = scaled.Encode(SKEncodedImageFormat.Png, 100);
        using var pngStream = encodedPng.AsStream();
        // The image is copied into a new Bitmap because a GDI+ image made from a stream needs that
        // stream kept open, and this stream is disposed when the method returns.
        using var image = Image.FromStream(pngStream);
        ct.ThrowIfCancellationRequested();
        return new Bitmap(image);
    }
}
