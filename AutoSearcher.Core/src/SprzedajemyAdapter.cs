/*
 * Turns a SearchProfile into a Sprzedajemy search URL and parses result pages and single-listing
 * pages into Listing objects for the paged base adapter. ParsePage prefers the embedded JSON-LD
 * ItemList and falls back to the HTML offer cards. It then fills in year and mileage from each
 * card's attribute spans and resolves the next-page link. ParseDetail prefers a JSON-LD Vehicle or
 * Car node and otherwise builds the listing from the page title and attribute table. Either way it
 * then adds the photo, attributes, city, coordinates and price text. Basic converts a JSON-LD node
 * for both the result and detail paths.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

/// <summary>Searches by exact make and model in the path, other filters in the query.</summary>
public sealed class SprzedajemyAdapter : PagedPortalAdapter
{
    public SprzedajemyAdapter(PortalHttp http,
        Func<List<Listing>>? knownListings = null)
        : base(http, knownListings) { }

    public override string Name => "Sprzedajemy";

    /// <summary>
    /// Make and model are cleared from the profile passed to DetailCache.NeedsRead when the listing
    /// itself has no make or model. The listings built in ParsePage never set Make or Model, so
    /// this applies to every result parsed here.
    /// </summary>
    protected override bool NeedsDetail(Listing current, Listing known,
        SearchProfile profile, DateTimeOffset now)
    {
        var exact = Json.Copy(profile);
        if (string.IsNullOrWhiteSpace(current.Make)) exact.Make = "";
        if (string.IsNullOrWhiteSpace(current.Model)) exact.Model = "";
        return DetailCache.NeedsRead(current, known, exact, now);
    }

    public override Uri BuildSearchUrl(SearchProfile p) => SearchUrl(p);

    /// <summary>
    /// Make, and model only when make is also set, become path segments: the Normalize.Text output
    /// with spaces turned into hyphens. Every other filter becomes an escaped query pair. For
    /// example, Price 10000–20000 adds inp_price%5Bfrom%5D=10000&amp;inp_price%5Bto%5D=20000,
    /// because EscapeDataString also escapes the brackets.
    /// </summary>
    public static Uri SearchUrl(SearchProfile p)
    {
        const string root = "sprzedajemy.pl/motoryzacja/samochody-osobowe";
        string path = "https://" + root;
        if (!string.IsNullOrWhiteSpace(p.Make))
            path += "/" + Normalize.Text(p.Make).Replace(' ', '-');
        if (!string.IsNullOrWhiteSpace(p.Make) &&
            !string.IsNullOrWhiteSpace(p.Model))
            path += "/" + Normalize.Text(p.Model).Replace(' ', '-');

        var q = new List<string>();
        // A model without a make cannot become a path segment, so it is sent as the trimmed
        // free-text query.
        if (string.IsNullOrWhiteSpace(p.Make) &&
            !string.IsNullOrWhiteSpace(p.Model))
            Add("inp_text[v]", p.Model.Trim());
        Range("inp_price", p.Price);
        Range("inp_attribute_466", p.Year);
        Range("inp_attribute_456", p.Power);
        Range("inp_attribute_476", p.Capacity);
        // Only the upper mileage bound is sent; any minimum in the profile is dropped.
        Range("inp_attribute_471", new RangeFilter(null, p.Mileage.Max));
        // Body, fuel and gearbox filters are sent only when exactly one value is chosen and it
        // appears in the map. With several values, or an unmapped one, no filter is added and the
        // portal returns all values for that field.
        if (p.Bodies.Length == 1)
        {
            string? id = p.Bodies[0] switch
            {
                "Sedan" => "1080",
                "Hatchback" => "1081",
                "Kombi" => "1082",
                "Coupe" => "1083",
                "Kabriolet" => "1084",
                "SUV" => "1089",
                _ => null
            };
            if (id is not null) Add("inp_attribute_221[0]", id);
        }
        if (p.Fuels.Length == 1)
        {
            string? id = p.Fuels[0] switch
            {
                "Benzyna" => "1996",
                "Benzyna + LPG" => "2001",
                "Diesel" => "2011",
                "Hybryda" or "Hybryda Plug-in" => "2016",
                "Elektryczny" => "20700",
                _ => null
            };
            if (id is not null) Add("inp_attribute_481[0]", id);
        }
        if (p.Gearboxes.Length == 1)
        {
            string? id = p.Gearboxes[0] switch
            {
                "Manualna" => "2036",
                "Automatyczna" => "2041",
                _ => null
            };
            if (id is not null) Add("inp_attribute_491", id);
        }
        // Both true and false send a value; only null leaves damage unfiltered.
        if (p.Damaged.HasValue)
            Add("inp_attribute_461", p.Damaged.Value ? "1991" : "1986");

        // The "?" is added only when at least one query pair exists.
        return new Uri(path + (q.Count == 0 ? "" : "?" + string.Join('&', q)));

        void Add(string key, string value) =>
            q.Add(Uri.EscapeDataString(key) + "=" +
                  Uri.EscapeDataString(value));
        // Each bound is added on its own, so an open-ended range sends a single pair. Invariant
        // culture keeps decimal points as "." whatever the machine locale.
        void Range(string field, RangeFilter r)
        {
            if (r.Min is { } min)
                Add(field + "[from]",
                    min.ToString(CultureInfo.InvariantCulture));
            if (r.Max is { } max)
                Add(field + "[to]",
                    max.ToString(CultureInfo.InvariantCulture));
        }
    }

    public override PortalPage ReadPage(string html, Uri url) =>
        ParsePage(html, url);

    /// <summary>Reads a results page from the embedded item list or the offer cards.</summary>
    public static PortalPage ParsePage(string html, Uri url)
    {
        var doc = PortalParsing.Document(html);
        var list = PortalParsing.JsonLd(doc).FirstOrDefault(n =>
            PortalParsing.HasType(n, "ItemList"))?["itemListElement"]
            as JsonArray;
        // An ItemList element may wrap the listing in "item" or be the listing itself. A null
        // element throws instead of being skipped.
        var listings = list is null
            ? ReadCards(doc)
            : list.Select(n => Basic(n?["item"] ?? n ??
                throw new PortalException("Sprzedajemy: niepełne dane."))
              ).ToList();
        // Each listing is matched to its card by the element id "offer-" plus SourceId. When no
        // card matches, no attribute spans are read and the listing keeps its earlier values.
        foreach (var l in listings)
        {
            var card = doc.GetElementbyId("offer-" + l.SourceId);
            var attrs = card?.SelectNodes(
                ".//p[contains(concat(' ',normalize-space(@class),' '),' attributes ')]/span")
                ?? Enumerable.Empty<HtmlNode>();
            foreach (var attr in attrs)
            {
                string text = PortalParsing.Text(attr);
                int i = text.IndexOf(':');
                if (i < 0) continue;
                // The key is the Normalize.Text form of everything before the first colon, and the
                // value is the trimmed rest. Spans without a colon are skipped.
                string key = Normalize.Text(text[..i]), value = text[(i + 1)..].Trim();
                // A year is accepted only in the range 1900 to the current UTC year plus one. For
                // example, in 2025 a value of 2027 is ignored.
                if (key == "rok prod" &&
                    Normalize.Number(value) is { } year && year >= 1900 &&
                    year <= DateTime.UtcNow.Year + 1) l.Year = year;
                if (key == "przebieg") l.Mileage =
                    MarketplaceDetails.Measure(value, "distance");
            }
        }
        // A rel="next" link is preferred. Otherwise the first anchor whose text is "Następna" is
        // used.
        var next = doc.DocumentNode.SelectSingleNode("//a[@rel='next']") ??
                   doc.DocumentNode.SelectNodes("//a[@href]")?
            .FirstOrDefault(n => PortalParsing.Text(n) == "Następna");
        string? target = next?.GetAttributeValue("href", "");
        // The href is HTML-decoded and resolved against the current page URL. A missing or empty
        // href gives a null next page.
        return new PortalPage(listings,
            string.IsNullOrEmpty(target) ? null : new Uri(url, System.Net.WebUtility.HtmlDecode(target)));
    }

    private static List<Listing> ReadCards(HtmlDocument doc)
    {
        var cards = doc.DocumentNode.SelectNodes(
            "//section[contains(concat(' ',normalize-space(@class),' '),' offers ')]//li[starts-with(@id,'offer-')]");
        // A page with no offer cards counts as empty only when it shows the portal's no-results
        // heading. Any other page without cards throws, so a changed layout is not reported as
        // zero results.
        if (cards is null || cards.Count == 0)
        {
            var empty = doc.DocumentNode.SelectNodes(
                "//p[@class='head']")?.Any(n => PortalParsing.Text(n) ==
                    "Brak ofert spełniających Twoje kryteria wyszukiwania.") == true;
            if (empty) return [];
            throw new PortalException("Sprzedajemy: brak oczekiwanej listy ofert.");
        }
        return cards.Select(card =>
        {
            var link = card.SelectSingleNode(
                ".//h2[contains(concat(' ',normalize-space(@class),' '),' title ')]/a[@href]");
            string title = PortalParsing.Text(link), href = link?.GetAttributeValue("href", "") ?? "";
            if (title.Length == 0 || string.IsNullOrWhiteSpace(href))
                throw new PortalException("Sprzedajemy: niepełna karta ogłoszenia.");
            // Relative hrefs are resolved against the site root before PortalParsing.Url checks
            // the host.
            string url = PortalParsing.Url(new Uri(new Uri("https://sprzedajemy.pl"),
                System.Net.WebUtility.HtmlDecode(href)).AbsoluteUri, "sprzedajemy.pl");
            // The id comes from the trailing "-nr" plus digits of the URL. It must match the
            // card's own "offer-" id, otherwise the card is rejected.
            string id = PortalParsing.Id(url, @"-nr(\d+)$");
            if (card.Id != "offer-" + id)
                throw new PortalException("Sprzedajemy: niespójny identyfikator karty ogłoszenia.");
            string priceText = PortalParsing.Text(card.SelectSingleNode(
                ".//span[contains(concat(' ',normalize-space(@class),' '),' price ')]"));
            // Runs of whitespace in the price text are collapsed to single spaces before
            // BrowserUrls.Price parses it.
            var (price, currency) = BrowserUrls.Price(
                System.Text.RegularExpressions.Regex.Replace(priceText, @"\s+", " "));
            var l = new Listing
            {
                Source = "Sprzedajemy",
                SourceId = id,
                Url = url,
                Title = title,
                Price = price,
                Currency = currency,
                PriceKind = "unknown",
                PhotoUrl = ListingPhoto.Card(card),
                City = PortalParsing.Text(card.SelectSingleNode(
                    ".//strong[contains(concat(' ',normalize-space(@class),' '),' city ')]"))
            };
            PortalParsing.PriceWarnings(l, title + " " + priceText);
            return l;
        }).ToList();
    }

    /// <summary>
    /// Price and currency are read from the node first and then from its nested "offers" object.
    /// When neither has a currency, "?" is stored. A missing name throws.
    /// </summary>
    private static Listing Basic(JsonNode n)
    {
        string url = PortalParsing.Url(Nodes.S(n, "url"), "sprzedajemy.pl");
        string title = Nodes.S(n, "name") ??
            throw new PortalException("Sprzedajemy: brak tytułu oferty.");
        var l = new Listing
        {
            Source = "Sprzedajemy",
            SourceId = PortalParsing.Id(url, @"-nr(\d+)$"),
            Url = url,
            Title = title,
            Price = Nodes.N(n, "price") ?? Nodes.N(n["offers"], "price"),
            Currency = Nodes.S(n, "priceCurrency") ??
                       Nodes.S(n["offers"], "priceCurrency") ?? "?",
            PriceKind = "unknown",
            PhotoUrl = ListingPhoto.First(n["image"])
        };
        PortalParsing.PriceWarnings(l, l.Title);
        return l;
    }

    public override Listing ReadDetail(string html) => ParseDetail(html);

    /// <summary>Reads a single listing detail page.</summary>
    public static Listing ParseDetail(string html)
    {
        var doc = PortalParsing.Document(html);
        var car = PortalParsing.JsonLd(doc).FirstOrDefault(n =>
            PortalParsing.HasType(n, "Vehicle", "Car"));
        var attrs = PortalParsing.Attributes(doc);
        Listing l;
        if (car is not null)
        {
            l = Basic(car);
            // The brand may be an object with a name or a plain string.
            l.Make = car["brand"] is JsonObject brand ? Nodes.S(brand, "name") : Nodes.S(car, "brand");
            l.Model = Nodes.S(car, "model");
            l.Year = Normalize.Number(Nodes.S(car, "productionDate"));
            l.Fuel = Normalize.Fuel(Nodes.S(car, "fuelType"));
            l.Mileage = Nodes.N(car["mileageFromOdometer"], "value");
            l.Vin = Normalize.Vin(Nodes.S(car, "vehicleIdentificationNumber"));
        }
        else
        {
            string title = PortalParsing.Text(
                doc.DocumentNode.SelectSingleNode("//h1[contains(@class,'offerTitle')]"));
            // The fallback path needs a title and both the "marka" and "rok produkcji" attributes.
            // Without them the page is rejected rather than returning a nearly empty listing.
            if (title.Length == 0 || !attrs.ContainsKey("marka") ||
                !attrs.ContainsKey("rok produkcji"))
                throw new PortalException("Sprzedajemy: brak danych samochodu w JSON-LD i tabeli parametrów.");
            string url = PortalParsing.Url(doc.DocumentNode.SelectSingleNode(
                "//link[@rel='canonical']")?.GetAttributeValue("href", ""), "sprzedajemy.pl");
            l = new Listing
            {
                Source = "Sprzedajemy",
                SourceId = PortalParsing.Id(url, @"-nr(\d+)$"),
                Url = url,
                Title = title
            };
        }
        // The detail-page photo is preferred, and the JSON-LD image is kept only when none is
        // found.
        l.PhotoUrl = ListingPhoto.Detail(doc) ?? l.PhotoUrl;
        // Runs after the JSON-LD fields are set, on listings from both branches.
        PortalParsing.ApplyAttributes(l, attrs);
        // Any trailing commas and spaces are trimmed from the location text.
        l.City = PortalParsing.Text(doc.DocumentNode.SelectSingleNode(
            "//a[contains(@class,'locationName')] | //span[contains(@class,'locationName')]/strong"))
            .TrimEnd(',', ' ');
        string? coordinates = doc.DocumentNode.SelectSingleNode(
            "//*[@data-coordinates]")?.GetAttributeValue("data-coordinates", "");
        if (!string.IsNullOrWhiteSpace(coordinates))
        {
            try
            {
                // The attribute is HTML-decoded and single quotes become double quotes, so a value
                // like {'lat':52.1,'lng':21.0} parses as JSON. Malformed JSON is ignored, and the
                // coordinates stay unset.
                var c = JsonNode.Parse(System.Net.WebUtility.HtmlDecode(coordinates)
                    .Replace('\'', '"'));
                l.Latitude = Nodes.N(c, "lat") is { } lat ? (double)lat : null;
                l.Longitude = Nodes.N(c, "lng") is { } lon ? (double)lon : null;
            }
            catch (System.Text.Json.JsonException) { }
        }
        string priceText = PortalParsing.Text(doc.DocumentNode.SelectSingleNode(
            "//strong[contains(@class,'priceWrpWithLabel')]"));
        // The visible price text fills the price only when JSON-LD gave none.
        if (l.Price is null)
        {
            var (price, currency) = BrowserUrls.Price(
                System.Text.RegularExpressions.Regex.Replace(priceText, @"\s+", " "));
            l.Price = price;
            l.Currency = currency;
        }
        // Gross is set whenever price text is present, even when the amount came from JSON-LD.
        if (priceText.Length > 0) l.PriceKind = "gross";
        PortalParsing.PriceWarnings(l, l.Title + " " + priceText);
        return l;
    }
}
