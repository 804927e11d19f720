using System.Net;
using AutoSearcher.Core;

namespace AutoSearcher.Tests;

/// <summary>Serves robots.txt and one OTOMOTO results page built from the given cars.</summary>
sealed class OtomotoServer((string Id, string Title, int Price)[] cars) : HttpMessageHandler
{
    public readonly List<string> Requests = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request.RequestUri!.AbsoluteUri);
        string body = request.RequestUri.AbsolutePath == "/robots.txt" ? "User-agent: *\nAllow: /\n" : Page();
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
    string Page()
    {
        object Param(string key, string value) => new { key, displayValue = value };
        var edges = cars.Select(c => new { node = new { id = c.Id, title = c.Title, url = $"https://www.otomoto.pl/osobowe/oferta/ford-focus-ID{c.Id}.html", createdAt = "2025-01-02T10:00:00Z",
            price = new { amount = new { value = c.Price.ToString(), currencyCode = "PLN" }, isGross = true }, location = new { city = new { name = "Wrocław" } },
            parameters = new[] { Param("make", "Ford"), Param("model", "Focus"), Param("year", "2019"), Param("mileage", "120 000 km"), Param("gearbox", "Manualna"), Param("fuel_type", "Benzyna") } } });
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
    internal static Store NewStore() => new(Path.Combine(Path.GetTempPath(), "as-test-" + Guid.NewGuid().ToString("N"), "autosearcher.db"));

    static async Task<RecordingNotifier> Scan(Store store, OtomotoServer server)
    {
        var notifier = new RecordingNotifier();
        using var http = new PortalHttp(server, store.Settings);
        await new Scheduler(store, [new OtomotoAdapter(http, store.Listings)], notifier).ScanAsync(true, CancellationToken.None);
        return notifier;
    }

    [Fact]
    public async Task ScanStoresCarsThenNotifiesNewCarAndPriceDrop()
    {
        using var store = NewStore();
        store.SaveProfile(new SearchProfile { Name = "Focus", Make = "Ford", Model = "Focus", Sources = ["OTOMOTO"], Price = new(null, 60000) });
        var first = await Scan(store, new([("6abc12", "Ford Focus 1.5", 45000)]));
        Assert.Equal("Pierwsze sprawdzenie: Focus", Assert.Single(first.Shown).Title);
        Assert.Equal(45000, Assert.Single(store.Listings()).Price);

        var server = new OtomotoServer([("6abc12", "Ford Focus 1.5", 42000), ("7def34", "Ford Focus kombi", 39000)]);
        var second = await Scan(store, server);
        Assert.Equal(["https://www.otomoto.pl/robots.txt", "https://www.otomoto.pl/osobowe/ford/focus?search[order]=created_at_first:desc&search[filter_float_price:to]=60000"],
            server.Requests.Select(Uri.UnescapeDataString));
        Assert.Contains(second.Shown, n => n.Key.StartsWith("new:") && n.Title.StartsWith("Ford Focus kombi"));
        Assert.Contains(second.Shown, n => n.Key.StartsWith("price:OTOMOTO:6abc12:") && n.Title == "Spadek ceny: Ford Focus 1.5");
        Assert.Equal(2, store.Listings().Count);
    }
}
