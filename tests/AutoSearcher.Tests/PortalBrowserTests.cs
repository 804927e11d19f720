/*
 * Runs the built program under mono as a separate process, in one of its smoke modes, against a
 * saved HTML page. The tests cover an OLX results page, a Marketplace item page, Marketplace
 * location and price setup, and a VIN revealed by a button. Each run gets its own data folder. The
 * program must exit within the time limit and must not write browser-error.txt. Its two JSON
 * outputs are then parsed and compared with values read off the page by hand.
 */
using System.Diagnostics;

namespace AutoSearcher.Tests;

public class PortalBrowserTests
{
    /// <summary>Starts the program's browser check on a saved page and gives its browser-result.json and the page it read (browser-local-dom.json).</summary>
    static (System.Text.Json.JsonElement Result, System.Text.Json.JsonElement Page) Smoke(string mode, string html)
    {
        // A fresh folder per run keeps runs from reading each other's output files.
        string data = Path.Combine(Path.GetTempPath(), "as-browser-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        string page = Path.Combine(data, "page.html");
        File.WriteAllText(page, html);
        // The paths are quoted so that spaces in them do not split the arguments.
        using var program = Process.Start(new ProcessStartInfo("mono", $"\"{ProgramStartTests.Exe}\" {mode} \"{page}\" --data \"{data}\"") { UseShellExecute = false });
        // 180_000 ms is three minutes. WaitForExit returns false on timeout, which fails the test
        // with this message.
        Assert.True(program!.WaitForExit(180_000), "The program did not end its browser check.");
        string error = Path.Combine(data, "browser-error.txt");
        // When the error file exists, its text becomes the failure message.
        Assert.False(File.Exists(error), File.Exists(error) ? File.ReadAllText(error) : "");
        System.Text.Json.JsonElement Read(string file) => System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(data, file))).RootElement;
        return (Read("browser-result.json"), Read("browser-local-dom.json"));
    }

    [Fact]
    public void BrowserSmokeReadsTheListingsOfASavedOlxPage()
    {
        // Three cards, one of them hidden. The second card's link has no data-testid, so the id
        // must come from the href: "-IDabc123.html" gives "abc123".
        var result = Smoke("--browser-smoke", """
            <!doctype html><html lang="pl"><head><meta charset="utf-8"><title>Samochody osobowe - OLX.pl</title></head><body>
            <div data-cy="l-card"><a data-testid="card-title-link" href="/d/oferta/ford-focus-CID5-IDabc123.html" aria-label="Ford Focus">Ford Focus</a>
             <p data-testid="ad-price">45 000 zł</p><p data-testid="location-date">Wrocław, Krzyki - Dzisiaj o 10:00</p><span>2019 - 120 000 km</span>
             <img src="https://ireland.apollo.olxcdn.com/v1/files/abc/image"></div>
            <div data-cy="l-card" style="display:none"><a data-testid="card-title-link" href="/d/oferta/ukryte-CID5-IDhidden1.html">Ukryte</a></div>
            <div data-cy="l-card"><a href="/d/oferta/kia-ceed-CID5-IDdef456.html">Kia Ceed</a>
             <p data-testid="ad-price">62 900 zł</p><p data-testid="location-date">Opole - Wczoraj</p><span>2020 - 54 300 km</span></div>
            </body></html>
            """).Result;
        // The hidden card is not rendered, so the browser's snapshot leaves it out.
        var listings = result.GetProperty("Listings").EnumerateArray().Select(l => (l.GetProperty("SourceId").GetString(), l.GetProperty("Title").GetString(),
            l.GetProperty("Price").GetInt32(), l.GetProperty("City").GetString(), l.GetProperty("Year").GetInt32(), l.GetProperty("Mileage").GetInt32())).ToList();
        // The town is the text before the comma, and "120 000 km" gives 120000.
        Assert.Equal([("abc123", "Ford Focus", 45000, "Wrocław", 2019, 120000), ("def456", "Kia Ceed", 62900, "Opole", 2020, 54300)], listings);
        // The photo comes from the card's img src.
        Assert.Equal("https://ireland.apollo.olxcdn.com/v1/files/abc/image", result.GetProperty("Listings")[0].GetProperty("PhotoUrl").GetString());
    }

    [Fact]
    public void MarketplaceDetailSmokeReadsTheItemPageThroughTheSnapshotScript()
    {
        // The "Podobne oferty" section repeats mileage and gearbox with other values (99 000 km,
        // automatic). The expected values are the item's own 123456 and Manualna, read before that
        // section.
        var result = Smoke("--marketplace-detail-smoke", """
            <!doctype html><html lang="pl"><head><meta charset="utf-8"><title>2018 Ford Focus | Marketplace</title></head><body>
            <div role="main"><h1>2018 Ford Focus 1.5 Benzyna</h1><div>52 900 zł</div><div>Wrocław, PL</div>
            <h2>Informacje</h2><div>Rok produkcji</div><div>2018</div><div>Przebieg: 123 456 km</div><div>Skrzynia biegów: Manualna</div>
            <h2>Podobne oferty</h2><div>Przebieg: 99 000 km</div><div>Automatyczna skrzynia biegów</div></div>
            </body></html>
            """).Result;
        var listing = result.GetProperty("Listings")[0];
        Assert.Equal((2018, 123456, 52900, "Manualna"), (listing.GetProperty("Year").GetInt32(), listing.GetProperty("Mileage").GetInt32(),
            listing.GetProperty("Price").GetInt32(), listing.GetProperty("Gearbox").GetString()));
    }

    [Fact]
    public void MarketplaceSetupSmokeSetsTheProfilesPlaceAndPriceThenReadsTheCards()
    {
        // The inline script copies Marketplace's dialog. Clicking the location button opens it,
        // typing puts one matching option in the listbox, and Zastosuj closes it.
        var (result, page) = Smoke("--marketplace-setup-smoke", """
            <!doctype html><html lang="pl"><head><meta charset="utf-8"><title>Marketplace</title></head><body><div role="main">
            <div role="button" id="location">Lokalizacja</div>
            <div role="dialog" hidden><input type="text" aria-label="Lokalizacja"><ul role="listbox"></ul>
             <select><option value="100">100 km</option><option value="250">250 km</option><option value="500">500 km</option></select><div role="button" id="apply">Zastosuj</div></div>
            <a href="/marketplace/item/101/"><div>52 900 zł</div><div>2018 Ford Focus</div><div>Gliwice, PL</div></a>
            <a href="/marketplace/item/102/"><div>39 900 zł</div><div>2016 Kia Ceed</div><div>Katowice, PL</div></a>
            <script>
            const dialog = document.querySelector('[role=dialog]'), input = dialog.querySelector('input');
            document.getElementById('location').onclick = () => dialog.hidden = false;
            input.oninput = () => dialog.querySelector('[role=listbox]').innerHTML = '<li role="option">' + input.value + ', śląskie</li>';
            document.getElementById('apply').onclick = () => dialog.hidden = true;
            </script></div></body></html>
            """);
        // The check's profile: Gliwice, 180 km (the smallest radius that covers it is 250 km), 10 000–70 000 zł.
        Assert.Equal("Gliwice · promień 250 km · cena 10000–70000 zł", page.GetProperty("Text").GetString());
        // Card ids are the numbers in the /marketplace/item/ hrefs.
        Assert.Equal(["101", "102"], result.GetProperty("Listings").EnumerateArray().Select(l => l.GetProperty("SourceId").GetString()));
    }

    [Fact]
    public void VinButtonSmokeReadsTheVinShownAfterTheOfferPagesButton()
    {
        // The button replaces itself with a paragraph holding the VIN, so the VIN exists only
        // after a click.
        var result = Smoke("--vin-button-smoke", """
            <!doctype html><html lang="pl"><head><meta charset="utf-8"><title>Ford Focus - OLX.pl</title></head><body>
            <h4 data-testid="offer_title">Ford Focus</h4><div data-testid="ad-parameters-container"><p>Rok produkcji: 2019</p>
            <button type="button" onclick="this.outerHTML='<p>VIN: WF0XXXGCDXKA12345</p>'">Pokaż VIN</button></div>
            </body></html>
            """).Result;
        Assert.Equal("WF0XXXGCDXKA12345", result.GetProperty("Vin").GetString());
    }
}
