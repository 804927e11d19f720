using System.Diagnostics;

namespace AutoSearcher.Tests;

public class PortalBrowserTests
{
    [Fact]
    public void BrowserSmokeReadsTheListingsOfASavedOlxPage()
    {
        string data = Path.Combine(Path.GetTempPath(), "as-browser-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        string page = Path.Combine(data, "olx.html");
        File.WriteAllText(page, """
            <!doctype html><html lang="pl"><head><meta charset="utf-8"><title>Samochody osobowe - OLX.pl</title></head><body>
            <div data-cy="l-card"><a data-testid="card-title-link" href="/d/oferta/ford-focus-CID5-IDabc123.html" aria-label="Ford Focus">Ford Focus</a>
             <p data-testid="ad-price">45 000 zł</p><p data-testid="location-date">Wrocław, Krzyki - Dzisiaj o 10:00</p><span>2019 - 120 000 km</span>
             <img src="https://ireland.apollo.olxcdn.com/v1/files/abc/image"></div>
            <div data-cy="l-card" style="display:none"><a data-testid="card-title-link" href="/d/oferta/ukryte-CID5-IDhidden1.html">Ukryte</a></div>
            <div data-cy="l-card"><a href="/d/oferta/kia-ceed-CID5-IDdef456.html">Kia Ceed</a>
             <p data-testid="ad-price">62 900 zł</p><p data-testid="location-date">Opole - Wczoraj</p><span>2020 - 54 300 km</span></div>
            </body></html>
            """);
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{ProgramStartTests.Exe}\" --browser-smoke \"{page}\" --data \"{data}\"") { UseShellExecute = false });
        Assert.True(program!.WaitForExit(180_000), "The program did not end its browser check.");
        string error = Path.Combine(data, "browser-error.txt");
        Assert.False(File.Exists(error), File.Exists(error) ? File.ReadAllText(error) : "");
        var result = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "browser-result.json"))).RootElement;
        // The hidden card is not rendered, so the browser's snapshot leaves it out.
        var listings = result.GetProperty("Listings").EnumerateArray().Select(l => (l.GetProperty("SourceId").GetString(), l.GetProperty("Title").GetString(),
            l.GetProperty("Price").GetInt32(), l.GetProperty("City").GetString(), l.GetProperty("Year").GetInt32(), l.GetProperty("Mileage").GetInt32())).ToList();
        Assert.Equal([("abc123", "Ford Focus", 45000, "Wrocław", 2019, 120000), ("def456", "Kia Ceed", 62900, "Opole", 2020, 54300)], listings);
        Assert.Equal("https://ireland.apollo.olxcdn.com/v1/files/abc/image", result.GetProperty("Listings")[0].GetProperty("PhotoUrl").GetString());
    }
}
