using AutoSearcher.Core;

namespace AutoSearcher;

/// <summary>
/// --portal-smoke: one live read of a portal page through the browser, parsed as the scan would
/// parse it. Writes browser-local-dom.json and browser-result.json; a failure is written by the
/// caller.
/// </summary>
internal static class PortalSmoke
{
    public static async Task Run(PortalBrowser browser, string folder, string url)
    {
        var uri = new Uri(url);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        // OTOMOTO is read in the browser only for offer pages, for their VIN (the scan reads the offer
        // itself over HTTP, and the snapshot holds none of its data); OLX and Marketplace also for
        // search pages.
        var document = uri.Host == "www.otomoto.pl"
            ? await browser.ReadListingAsync(uri, true, timeout.Token)
            : await browser.ReadAsync(uri, 0, timeout.Token);
        File.WriteAllText(Path.Combine(folder, "browser-local-dom.json"), Json.Write(document));
        List<Listing> listings = uri.Host switch
        {
            "www.otomoto.pl" => [],
            "www.olx.pl" => document.Html.Contains("ad-parameters-container") ? [OlxAdapter.ParseDetail(document)] : OlxAdapter.ParsePage(document).Listings,
            _ => MarketplaceAdapter.ParsePage(document),
        };
        string? vin = ListingMaintenance.ReadVin(document);
        if (listings.Count == 0 && vin == null) throw new PortalException("Portal nie pokazał ofert pod tym adresem: " + url);
        File.WriteAllText(Path.Combine(folder, "browser-result.json"), Json.Write(new { Count = listings.Count, Vin = vin, Listings = listings }));
    }
}
