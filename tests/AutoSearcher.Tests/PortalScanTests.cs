/*
 * Tests portal scanning end to end against fake HTTP handlers and a fake browser, with no network
 * traffic. OtomotoServer records every URL it is asked for and answers with a generated results
 * page. The Scheduler test runs three scans in a row on one temporary Store, so each scan sees the
 * listings saved by the scans before it. The Autoplac and OLX tests call a single adapter
 * directly. In both, a known listing's offer page fails with HTTP 500, and the test checks that
 * offers already found are still returned.
 */
using System.Net;
using AutoSearcher.Core;

namespace AutoSearcher.Tests;

/// <summary>Serves robots.txt and one OTOMOTO results page built from the given cars.</summary>
sealed class OtomotoServer((string Id, string Title, int Price)[] cars) : HttpMessageHandler
{
    /// <summary>
    /// Absolute URIs in arrival order, so a test can check both which pages were fetched and in
    /// what order.
    /// </summary>
    public readonly List<string> Requests = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request.RequestUri!.AbsoluteUri);
        // The robots.txt path gets an allow-all answer and every other path gets the results page,
        // so any offer-page request would also be answered with search results.
        string body = request.RequestUri.AbsolutePath == "/robots.txt" ? "User-agent: *\nAllow: /\n" : Page();
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
    string Page()
    {
        object Param(string key, string value) => new { key, displayValue = value };
        // Only id, title and price change from car to car. Make, model, year, mileage, gearbox,
        // fuel, city and creation time are the same for every edge.
        var edges = cars.Select(c => new { node = new { id = c.Id, title = c.Title, url = $"https://www.otomoto.pl/osobowe/oferta/ford-focus-ID{c.Id}.html", createdAt = "2025-01-02T10:00:00Z",
            price = new { amount = new { value = c.Price.ToString(), currencyCode = "PLN" }, isGross = true }, location = new { city = new { name = "Wrocław" } },
            parameters = new[] { Param("make", "Ford"), Param("model", "Focus"), Param("year", "2019"), Param("mileage", "120 000 km"), Param("gearbox", "Manualna"), Param("fuel_type", "Benzyna") } } });
        // The search result is written to a JSON string first and then placed as a string value
        // inside the outer object, so it ends up JSON-encoded twice inside the script tag.
        string data = Json.Write(new { advertSearch = new { totalCount = cars.Length, pageInfo = new { pageSize = 32, currentOffset = 0 }, edges } });
        return "<html><body><script id=\"__NEXT_DATA__\" type=\"application/json\">" + Json.Write(new { props = new { pageProps = new { urqlState = new { q = new { data } } } } }) + "</script></body></html>";
    }
}

sealed class RecordingNotifier : INotifier
{
    public readonly List<Notice> Shown = [];
    public void Show(Notice notice) => Shown.Add(notice);
}

public class PortalScanTests
{
    /// <summary>
    /// A new GUID-named temp folder per call keeps every test on its own empty database file.
    /// </summary>
    internal static Store NewStore() => new(Path.Combine(Path.GetTempPath(), "as-test-" + Guid.NewGuid().ToString("N"), "autosearcher.db"));

    static async Task<RecordingNotifier> Scan(Store store, OtomotoServer server)
    {
        var notifier = new RecordingNotifier();
        // The fake handler goes into PortalHttp, so the adapter's requests, robots.txt included,
        // reach OtomotoServer.
        using var http = new PortalHttp(server, store.Settings);
        await new Scheduler(store, [new OtomotoAdapter(http, store.Listings)], notifier).ScanAsync(true, CancellationToken.None);
        return notifier;
    }

    [Fact]
    public async Task ScanStoresCarsThenNotifiesNewCarAndPriceDrop()
    {
        using var store = NewStore();
        store.SaveProfile(new SearchProfile { Name = "Focus", Make = "Ford", Model = "Focus", Sources = ["OTOMOTO"], Price = new(null, 60000) });
        // On this first scan the store is empty. The only notice is the first-check one named
        // after the profile, and the car is stored at 45000.
        var first = await Scan(store, new([("6abc12", "Ford Focus 1.5", 45000)]));
        Assert.Equal("Pierwsze sprawdzenie: Focus", Assert.Single(first.Shown).Title);
        Assert.Equal(45000, Assert.Single(store.Listings()).Price);

        // 6abc12 drops from 45000 to 42000, which should give a price notice. 7def34 is unseen,
        // which should give a new-car notice.
        var server = new OtomotoServer([("6abc12", "Ford Focus 1.5", 42000), ("7def34", "Ford Focus kombi", 39000)]);
        var second = await Scan(store, server);
        // Exactly two requests: robots.txt and then one search page built from make, model and the
        // 60000 upper price. No offer pages are fetched. Both are unescaped before comparing.
        Assert.Equal(["https://www.otomoto.pl/robots.txt", "https://www.otomoto.pl/osobowe/ford/focus?search[order]=created_at_first:desc&search[filter_float_price:to]=60000"],
            server.Requests.Select(Uri.UnescapeDataString));
        Assert.Contains(second.Shown, n => n.Key.StartsWith("new:") && n.Title.StartsWith("Ford Focus kombi"));
        Assert.Contains(second.Shown, n => n.Key.StartsWith("price:OTOMOTO:6abc12:") && n.Title == "Spadek ceny: Ford Focus 1.5");
        Assert.Equal(2, store.Listings().Count);

        // The two earlier offers are gone from the results and their pages cannot be read: the new one is kept all the same.
        await Scan(store, new([("8ghi56", "Ford Focus ST", 41000)]));
        // 2 earlier listings plus 8ghi56 gives 3.
        Assert.Equal(3, store.Listings().Count);
    }

    /// <summary>Answers each request with the page given for its path, or HTTP 500 where there is none.</summary>
    sealed class Site(Func<string, string?> page) : HttpMessageHandler
    {
        /// <summary>
        /// A null page means the path is unknown and gets an HTTP 500 with an empty body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(page(request.RequestUri!.AbsolutePath) is { } body ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) } : new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("") });
    }

    static readonly SearchProfile Focus = new() { Make = "Ford", Model = "Focus" };

    [Fact]
    public async Task AutoplacScanKeepsItsOffersWhenAnEarlierOfferFailsToRefresh()
    {
        var offer = new { offer = new { id = "2", webUrl = "/oferta/ford-focus-2", title = "Ford Focus", brand = "Ford", model = "Focus", priceInfo = new { currency = "PLN", primary = new { price = 41000, brutto = true } } } };
        string search = "<script id=\"ng-state\" type=\"application/json\">" + Json.Write(new Dictionary<string, object> { ["offer-response"] = new { offerCount = 1, offerList = new[] { offer } } }) + "</script>";
        // robots.txt is empty and /oferty/ paths get the search page. Every other path, including
        // the known offer's page, gets HTTP 500.
        using var http = new PortalHttp(new Site(path => path == "/robots.txt" ? "" : path.StartsWith("/oferty/") ? search : null));
        var known = new Listing { Source = "Autoplac", SourceId = "1", Url = "https://autoplac.pl/oferta/ford-focus-1", Title = "Ford Focus", Make = "Ford", Model = "Focus" };
        // The known listing comes only from the lambda. The search finds offer 2, and refreshing
        // offer 1 fails.
        var result = await new AutoplacAdapter(http, () => [known]).ScanAsync(Focus, 1, CancellationToken.None);
        Assert.Equal("Autoplac:2", Assert.Single(result.Listings).Key);
        Assert.False(result.Complete);
        Assert.Contains("HTTP 500", result.Failure!.Message);
    }

    /// <summary>
    /// Offer page new1 carries a fuel parameter. Any other offer page throws a 500 PortalException.
    /// Every other URL gets one result card that links to new1.
    /// </summary>
    sealed class OlxBrowser : IPortalBrowser
    {
        public readonly List<string> Asked = [];
        public Task<BrowserDocument> ReadAsync(Uri url, int scrolls, CancellationToken ct)
        {
            Asked.Add(Uri.UnescapeDataString(url.AbsoluteUri));
            string html = url.AbsolutePath == "/d/oferta/ford-focus-CID5-IDnew1.html"
                ? "<h4 data-testid=\"offer_title\">Ford Focus</h4><div data-testid=\"ad-price-container\">41 000 zł</div><div data-testid=\"ad-parameters-container\"><p>Paliwo: Hybryda</p></div>"
                : url.AbsolutePath.StartsWith("/d/oferta/") ? throw new PortalException("Portal zwrócił HTTP 500.", null, 500)
                : "<div data-cy=\"l-card\"><a data-testid=\"card-title-link\" href=\"/d/oferta/ford-focus-CID5-IDnew1.html\" aria-label=\"Ford Focus\">Ford Focus</a><p data-testid=\"ad-price\">41 000 zł</p></div>";
            return Task.FromResult(new BrowserDocument(url.AbsoluteUri, "", html, ""));
        }
    }

    [Fact]
    public async Task OlxScanAsksForTheProfilesFuelAndKeepsItsOffersWhenAnEarlierOfferFailsToRefresh()
    {
        var browser = new OlxBrowser();
        using var http = new PortalHttp();
        var known = new Listing { Source = "OLX", SourceId = "old1", Url = "https://www.olx.pl/d/oferta/ford-focus-CID5-IDold1.html", Title = "Ford Focus", Make = "Ford", Model = "Focus" };
        var result = await new OlxAdapter(browser, http, () => [known]).ScanAsync(new() { Make = "Ford", Model = "Focus", Fuels = ["Hybryda"] }, 1, CancellationToken.None);
        // The first URL asked for is the search, and it must carry the profile's fuel as an OLX
        // filter.
        Assert.Contains("search[filter_enum_petrol][0]=hybrid", browser.Asked[0]);
        // The fuel comes from the new1 offer page, because the result card has no fuel.
        Assert.Equal(("OLX:new1", "Hybryda"), (Assert.Single(result.Listings).Key, result.Listings[0].Fuel));
        Assert.Contains("HTTP 500", result.Failure!.Message);
    }
}
