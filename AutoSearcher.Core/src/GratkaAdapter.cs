/*
 * Builds motogratka.pl search URLs from a search profile and turns search and detail HTML pages
 * into Listing objects. Search pages are read from the first JSON-LD Product node's nested offer
 * array, and each item goes through ParseCar. Detail pages reuse ParseCar when a JSON-LD Car node
 * exists, else fall back to the title and parameter table, and then add photo, attributes, city
 * and price details from the HTML. The instance overrides only delegate to the static methods.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AutoSearcher.Core;

/// <summary>Gratka: search page and JSON-LD car offers.</summary>
public sealed class GratkaAdapter : PagedPortalAdapter
{
    public GratkaAdapter(PortalHttp http, Func<List<Listing>>? knownListings = null) : base(http, knownListings) { }

    public override string Name => "Gratka";

    public override Uri BuildSearchUrl(SearchProfile p) => SearchUrl(p);

    /// <summary>
    /// The model becomes a path segment only after a make; spaces become hyphens. Filter names are
    /// escaped too, so a minimum year of 2015 is sent as "rok-produkcji%3Amin=2015", and "[0]"
    /// becomes "%5B0%5D".
    /// </summary>
    public static Uri SearchUrl(SearchProfile p)
    {
        const string baseUrl = "https://motogratka.pl/motoryzacja/osobowe";
        var path = baseUrl;
        if (!string.IsNullOrWhiteSpace(p.Make))
        {
            path += "/" + Normalize.Text(p.Make).Replace(' ', '-');
            if (!string.IsNullOrWhiteSpace(p.Model)) path += "/" + Normalize.Text(p.Model).Replace(' ', '-');
        }

        var pairs = new List<string>();
        void Range(string field, RangeFilter r)
        {
            if (r.Min is { } a) Add(field + ":min", a.ToString(CultureInfo.InvariantCulture));
            if (r.Max is { } b) Add(field + ":max", b.ToString(CultureInfo.InvariantCulture));
        }
        void Add(string key, string value) => pairs.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));

        Range("rok-produkcji", p.Year);
        Range("cena-calkowita", p.Price);
        Range("przebieg", p.Mileage);
        Range("moc-silnika", p.Power);
        Range("pojemnosc-silnika", p.Capacity);
        // Body, fuel and gearbox are sent only when exactly one value is chosen and it has a slug.
        // With several or unmapped values, that field is left unfiltered.
        if (p.Bodies.Length == 1 && BodySlug(p.Bodies[0]) is { } body) Add("typ-nadwozia[0]", body);
        if (p.Fuels.Length == 1 && FuelSlug(p.Fuels[0]) is { } fuel) Add("rodzaj-paliwa[0]", fuel);
        if (p.Gearboxes.Length == 1 && GearboxSlug(p.Gearboxes[0]) is { } gearbox) Add("skrzynia-biegow[0]", gearbox);
        // Only an explicit true adds a filter; false and null add nothing.
        if (p.Damaged == true) Add("stan-techniczny[0]", "uszkodzony");
        return new Uri(path + (pairs.Count == 0 ? "" : "?" + string.Join('&', pairs)));
    }

    private static string? BodySlug(string value) => value switch
    {
        "Kombi" => "kombi",
        "SUV" => "terenowe-suv",
        "Hatchback" => "hatchback",
        "Sedan" => "sedan-limuzyna-liftback",
        "Coupe" => "coupe-sportowe",
        "Kabriolet" => "cabrio-roadster",
        "Minivan" => "minivan",
        _ => null,
    };

    /// <summary>
    /// Both hybrid variants map to the same slug, so the portal cannot tell them apart.
    /// </summary>
    private static string? FuelSlug(string value) => value switch
    {
        "Benzyna" => "benzyna",
        "Diesel" => "diesel",
        "Benzyna + LPG" => "benzyna-gaz",
        "Hybryda" or "Hybryda Plug-in" => "technologia-hybrydowa",
        "Elektryczny" => "naped-elektryczny",
        _ => null,
    };

    private static string? GearboxSlug(string value) => value switch
    {
        "Manualna" => "manualna",
        "Automatyczna" => "automatyczna",
        _ => null,
    };

    public override PortalPage ReadPage(string html, Uri url) => ParsePage(html, url);

    public static PortalPage ParsePage(string html, Uri url)
    {
        var doc = PortalParsing.Document(html);
        var countText = PortalParsing.Text(doc.DocumentNode.SelectSingleNode("//*[@data-cy='listingTitle']/*[@data-cy='offersCount']"));
        // An offer count of "(0)" returns an empty page before the JSON-LD lookup, which would
        // otherwise throw when the offer list is missing.
        if (string.Equals(countText, "(0)", StringComparison.Ordinal))
            return new PortalPage([], null, 0);

        // A missing Product node or offers.offers array raises PortalException, so a changed page
        // layout surfaces as an error rather than an empty result.
        var cars = PortalParsing.JsonLd(doc).FirstOrDefault(n => PortalParsing.HasType(n, "Product"))?["offers"]?["offers"] as JsonArray
                   ?? throw new PortalException("Gratka: brak oczekiwanej listy ofert.");
        // A single element without itemOffered fails the whole page.
        var results = cars.Select(n => ParseCar(n?["itemOffered"] ?? throw new PortalException("Gratka: zmieniona oferta.")))
            .ToList();
        var nextHref = doc.DocumentNode.SelectSingleNode("//a[@data-cy='paginationNextPage']")?.GetAttributeValue("href", "");
        // The next-page href is HTML-decoded (for example "&amp;" becomes "&") and resolved
        // against the current page URL. An empty or missing link marks the last page.
        return new PortalPage(results, string.IsNullOrEmpty(nextHref) ? null : new Uri(url, WebUtility.HtmlDecode(nextHref)));
    }

    private static Listing ParseCar(JsonNode car)
    {
        // The id is the digits captured after "/oi/" or "/ob/" at the end of the URL, for example
        // "/ob/12345".
        var url = PortalParsing.Url(Nodes.S(car["offers"], "url"), "motogratka.pl");
        if (!PortalParsing.HasType(car, "Car") || Nodes.S(car, "name") is null)
            throw new PortalException("Gratka: nieznany format samochodu.");

        var power = car["vehicleEngine"]?["enginePower"];
        var capacity = car["vehicleEngine"]?["engineDisplacement"];
        // Brand may be an object with a name or a plain string. Power given in KWT is converted to
        // horsepower and rounded, so 110 kW becomes 149.56, then 150; other units are kept as is.
        // Currency falls back to "?".
        var l = new Listing
        {
            Source = "Gratka",
            SourceId = PortalParsing.Id(url, "/o[ib]/(\\d+)$"),
            Url = url,
            Title = Nodes.S(car, "name"),
            PhotoUrl = ListingPhoto.First(car["image"]),
            Make = car["brand"] is JsonObject b ? Nodes.S(b, "name") : Nodes.S(car, "brand"),
            Model = Nodes.S(car, "model"),
            Year = null, Body = Normalize.Body(Nodes.S(car, "bodyType")), Fuel = Normalize.Fuel(Nodes.S(car, "fuelType")),
            Capacity = Nodes.N(capacity, "value"),
            Power = Nodes.N(power, "value") is { } kw ? Nodes.S(power, "unitCode") == "KWT" ? Math.Round(kw * 1.359621617M) : kw : null,
            Mileage = Nodes.N(car["mileageFromOdometer"], "value"),
            Vin = Normalize.Vin(Nodes.S(car, "vehicleIdentificationNumber")),
            Price = Nodes.N(car["offers"], "price"),
            Currency = Nodes.S(car["offers"], "priceCurrency") ?? "?",
            PriceKind = "unknown"
        };
        PortalParsing.PriceWarnings(l, l.Title!);
        return l;
    }

    public override Listing ReadDetail(string html) => ParseDetail(html);

    public static Listing ParseDetail(string html)
    {
        var doc = PortalParsing.Document(html);
        var car = PortalParsing.JsonLd(doc).FirstOrDefault(n => PortalParsing.HasType(n, "Car"));
        var attrs = PortalParsing.Attributes(doc);
        Listing l;
        if (car is not null) l = ParseCar(car);
        else
        {
            var title = PortalParsing.Text(doc.DocumentNode.SelectSingleNode("//h1[@data-cy='offerTitle']"));
            // The fallback needs a title plus the year and power attributes; anything less throws.
            if (title.Length == 0 || !attrs.ContainsKey("rok produkcji") || !attrs.ContainsKey("moc silnika"))
                throw new PortalException("Gratka: brak szczegółów samochodu w JSON-LD i tabeli parametrów.");
            var url = PortalParsing.Url(doc.DocumentNode.SelectSingleNode("//link[@rel='canonical']")?.GetAttributeValue("href", ""), "motogratka.pl");
            l = new Listing
            {
                Source = "Gratka",
                SourceId = PortalParsing.Id(url, "/o[ib]/(\\d+)$"),
                Url = url,
                Title = title,
                Make = attrs.GetValueOrDefault("marka pojazdu")
            };
        }
        // The detail-page photo is preferred, and the JSON-LD image is kept only when none is
        // found.
        l.PhotoUrl = ListingPhoto.Detail(doc) ?? l.PhotoUrl;
        PortalParsing.ApplyAttributes(l, attrs);
        // Only "sprawny" sets Damaged to false here; other values leave it as it is.
        if (Normalize.Text(attrs.GetValueOrDefault("stan techniczny")) == "sprawny") l.Damaged = false;
        l.City = PortalParsing.Text(doc.DocumentNode.SelectSingleNode("//b[@data-cy='offerLocation']//a"));
        // The location attribute falls back to its first comma-separated part, so "Kraków,
        // małopolskie" becomes "Kraków".
        if (l.City.Length == 0 && attrs.GetValueOrDefault("lokalizacja") is { } loc) l.City = loc.Split(',')[0].Trim();
        var priceInfo = PortalParsing.Text(doc.DocumentNode.SelectSingleNode("//div[contains(@class,'priceInfo')]"));
        // The price text is parsed only when no price came from JSON-LD or the attributes;
        // whitespace runs are collapsed first.
        if (l.Price is null)
        {
            var (price, currency) = BrowserUrls.Price(Regex.Replace(priceInfo, "\\s+", " "));
            l.Price = price;
            l.Currency = currency;
        }
        if (priceInfo.Length > 0) l.PriceKind = "gross";
        PortalParsing.PriceWarnings(l, l.Title + " " + priceInfo);
        // This check runs after the gross marking, so the phrase "cena netto" in the description
        // overrides it.
        if (Regex.IsMatch(Normalize.Text(PortalParsing.Text(doc.DocumentNode.SelectSingleNode("//*[@data-cy='offerDescription']"))), "\\bcena netto\\b")) l.PriceKind = "net";
        return l;
    }
}
