namespace AutoSearcher.Core;

public sealed partial class ListingInspector(PortalHttp http,
    IPortalBrowser browser) : IListingInspector
{
    /// <summary>
    /// OTOMOTO, OLX and Marketplace pages are read in the browser, which can press the portal's
    /// VIN button; the others over HTTP. HTTP 404 or 410 reports the page missing; any other
    /// refusal or error leaves the availability unknown, as it does not show a sale. A VIN that the
    /// page's markup does not show is taken, when asked for, from the HTTP portal's detail parser.
    /// </summary>
    public async Task<ListingInspection> Inspect(Listing listing, bool revealVin, CancellationToken ct)
    {
        var url = new Uri(listing.Url);
        try
        {
            bool viaHttp = listing.Source is "Autoplac" or "Gratka" or "Sprzedajemy";
            var page = viaHttp ? await http.GetDocumentAsync(url, ct) : await browser.ReadListingAsync(url, revealVin, ct);
            bool ended = ListingMaintenance.HasEndedNotice(page);
            var vin = ListingMaintenance.ReadVin(page);
            if (vin is null && revealVin && viaHttp) vin = DetailVin(listing.Source, page.Html);
            return new(listing.Key, listing.Url, DateTimeOffset.UtcNow, ended ? ListingAvailability.Ended : ListingAvailability.Active,
                ended ? "Portal oznaczył ogłoszenie jako zakończone." : "Ogłoszenie jest dostępne.", vin, revealVin);
        }
        catch (PortalException error) when (error.StatusCode is 404 or 410)
        {
            return new(listing.Key, listing.Url, DateTimeOffset.UtcNow, ListingAvailability.Missing, $"Strona ogłoszenia nie istnieje (HTTP {error.StatusCode}).", null, revealVin);
        }
        catch (Exception error) when (error is PortalException or PortalSetupException or HttpRequestException)
        {
            return new(listing.Key, listing.Url, DateTimeOffset.UtcNow, ListingAvailability.Unknown, error.Message, null, revealVin);
        }
    }

    static string? DetailVin(string source, string html)
    {
        try { return (source == "Autoplac" ? AutoplacAdapter.ParseDetail(html) : source == "Gratka" ? GratkaAdapter.ParseDetail(html) : SprzedajemyAdapter.ParseDetail(html)).Vin; }
        catch (Exception error) when (error is PortalException or System.Text.Json.JsonException) { return null; }
    }
}
