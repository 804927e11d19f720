/*
 * Builds OTOMOTO search URLs from a SearchProfile and turns the JSON in a page's __NEXT_DATA__
 * script into Listing objects. SearchUrl maps profile fields onto path segments and query
 * parameters. ParseResults finds the search result inside urqlState, works out the next page link
 * from offset and page size, and passes each ad node to ParseAdvert. ParseDetail passes a detail
 * page's advert node to the same ParseAdvert with detail set, which changes the JSON paths read
 * for parameters, price, photo and location. Missing or malformed data raises PortalException
 * instead of returning an empty result.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace AutoSearcher.Core;

public sealed class OtomotoAdapter : PagedPortalAdapter
{
    public OtomotoAdapter(PortalHttp http, Func<List<Listing>>? knownListings = null) : base(http, knownListings) { }
    public override string Name => "OTOMOTO";

    public override Uri BuildSearchUrl(SearchProfile p) => SearchUrl(p);
    public static Uri SearchUrl(SearchProfile p)
    {
        var n = Normalize.Text;
        var path = "https://www.otomoto.pl/osobowe";
        // Spaces in the normalized make become hyphens, so a make that normalizes to "alfa romeo"
        // gives the segment alfa-romeo.
        if (!string.IsNullOrWhiteSpace(p.Make)) path += "/" + n(p.Make).Replace(' ', '-');
        // A model is added only after a make, so a profile with a model but no make filters on
        // neither.
        if (!string.IsNullOrWhiteSpace(p.Make) && !string.IsNullOrWhiteSpace(p.Model))
            path += "/" + n(p.Model).Replace(' ', '-');
        var q = new List<string> { "search[order]=created_at_first:desc" };
        // Only bounds that are set add a parameter, and invariant culture keeps a dot as the
        // decimal separator; Price with Min 20000 and no Max adds only
        // search[filter_float_price:from]=20000.
        void Range(string field, RangeFilter r) { if (r.Min != null) q.Add($"search[filter_float_{field}:from]={r.Min.Value.ToString(CultureInfo.InvariantCulture)}"); if (r.Max != null) q.Add($"search[filter_float_{field}:to]={r.Max.Value.ToString(CultureInfo.InvariantCulture)}"); }
        Range("year", p.Year); Range("price", p.Price); Range("mileage", p.Mileage); Range("engine_power", p.Power); Range("engine_capacity", p.Capacity);
        // Body, gearbox and fuel filters apply only when exactly one value is chosen; zero or
        // several values send no filter, and a body name not listed here adds nothing.
        if (p.Bodies.Length == 1 && p.Bodies[0] == "Kombi") q.Add("search[filter_enum_body_type][0]=combi");
        if (p.Bodies.Length == 1 && p.Bodies[0] == "SUV") q.Add("search[filter_enum_body_type][0]=suv");
        if (p.Bodies.Length == 1 && p.Bodies[0] == "Hatchback") q.Add("search[filter_enum_body_type][0]=compact");
        if (p.Bodies.Length == 1 && p.Bodies[0] == "Sedan") q.Add("search[filter_enum_body_type][0]=sedan");
        if (p.Bodies.Length == 1 && p.Bodies[0] == "Coupe") q.Add("search[filter_enum_body_type][0]=coupe");
        if (p.Bodies.Length == 1 && p.Bodies[0] == "Kabriolet") q.Add("search[filter_enum_body_type][0]=cabrio");
        if (p.Bodies.Length == 1 && p.Bodies[0] == "Minivan") q.Add("search[filter_enum_body_type][0]=minivan");
        // Any single gearbox other than "Manualna" is sent as automatic.
        if (p.Gearboxes.Length == 1) q.Add("search[filter_enum_gearbox][0]=" + (p.Gearboxes[0] == "Manualna" ? "manual" : "automatic"));
        if (p.Fuels.Length == 1)
        {
            // A fuel name not in this switch maps to null and sends no fuel filter.
            var f = p.Fuels[0] switch { "Benzyna" => "petrol", "Diesel" => "diesel", "Hybryda" => "hybrid", "Hybryda Plug-in" => "plugin-hybrid", "Benzyna + LPG" => "petrol-lpg", "Elektryczny" => "electric", _ => null };
            if (f is not null) q.Add("search[filter_enum_fuel_type][0]=" + f);
        }
        // Null sends no damage filter; true and false send 1 and 0.
        if (p.Damaged is bool d) q.Add("search[filter_enum_damaged]=" + (d ? "1" : "0"));
        return new(path + "?" + string.Join('&', q));
    }

    /// <summary>
    /// Uses a fixed base URL, so a next link built here points at the plain listings path; only the
    /// listings are returned.
    /// </summary>
    public static List<Listing> ParsePage(string html) => ParseResults(html, new("https://www.otomoto.pl/osobowe")).Listings;
    public override PortalPage ReadPage(string html, Uri url) => ParseResults(html, url);
    public static PortalPage ParseResults(string html, Uri url)
    {
        // urqlState holds cached query results under keys that are not checked; the loop uses the
        // first entry whose data contains advertSearch.edges.
        var data = Nodes.Script(html, "__NEXT_DATA__")["props"]?["pageProps"]?["urqlState"] as JsonObject
            ?? throw new PortalException("OTOMOTO: brak danych wyników.");
        foreach (var kv in data)
        {
            // The data value is itself a JSON string and is parsed a second time; a missing value
            // parses as an empty object and is skipped.
            var gql = JsonNode.Parse(Nodes.S(kv.Value, "data") ?? "{}")?["advertSearch"];
            if (gql?["edges"] is not JsonArray ads) continue;
            // An edge without a node throws instead of being dropped, so no ads are lost without
            // notice.
            var listings = ads.Select(e => e?["node"] is { } n ? ParseAdvert(n, false) : throw new PortalException("OTOMOTO: nieznana oferta.")).ToList();
            var total = (int?)Nodes.N(gql, "totalCount");
            var size = (int?)Nodes.N(gql["pageInfo"], "pageSize");
            var offset = (int?)Nodes.N(gql["pageInfo"], "currentOffset");
            // A positive page size also keeps the page division below from dividing by zero.
            if (total is null || size is null or <= 0 || offset is null) throw new PortalException("OTOMOTO: nieznany format paginacji.");
            Uri? next = null;
            // offset / size is the zero-based current page, so +2 gives the one-based next page:
            // offset 32, size 32, total 100 gives 64 < 100 and page=3, replacing any earlier page
            // parameter.
            if (offset + size < total)
            {
                var q = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Where(x => !x.StartsWith("page=", StringComparison.Ordinal)).ToList();
                q.Add("page=" + (offset / size + 2));
                next = new UriBuilder(url) { Query = string.Join('&', q) }.Uri;
            }
            return new(listings, next, total);
        }
        // Reached when no urqlState entry has edges, which is treated as a format change rather
        // than zero results.
        throw new PortalException("OTOMOTO: zmieniony format wyników; nie uznajemy tego za brak ofert.");
    }

    public override Listing ReadDetail(string html) => ParseDetail(html);
    public static Listing ParseDetail(string html)
    {
        var advert = Nodes.Script(html, "__NEXT_DATA__")["props"]?["pageProps"]?["advert"]
            ?? throw new PortalException("OTOMOTO: brak danych ogłoszenia.");
        return ParseAdvert(advert, true);
    }

    static Listing ParseAdvert(JsonNode n, bool detail)
    {
        // If a key appears twice, only its first parameter entry is kept.
        var parameters = n[detail ? "details" : "parameters"] as JsonArray ?? [];
        var ps = parameters.Where(x => Nodes.S(x, "key") != null).GroupBy(x => Nodes.S(x, "key")!).ToDictionary(g => g.Key, g => g.First()!);
        if (string.IsNullOrEmpty(Nodes.S(n, "id")) || string.IsNullOrEmpty(Nodes.S(n, "title")))
            throw new PortalException("OTOMOTO: niepełne dane oferty.");
        // Results read displayValue; details prefer the first label in parametersDict and fall
        // back to the raw value.
        string? raw(string k)
        {
            if (!detail) return Nodes.S(ps.GetValueOrDefault(k), "displayValue");
            var p = n["parametersDict"]?[k];
            return Nodes.S(p?["values"]?.AsArray().FirstOrDefault(), "label") ?? Nodes.S(ps.GetValueOrDefault(k), "value");
        }
        // Currency falls back to "?"; on detail pages showNet true means net, on results isGross
        // true means gross, and a missing flag gives unknown.
        var l = new Listing
        {
            Source = "OTOMOTO",
            SourceId = Nodes.S(n, "id")!,
            Url = PortalParsing.Url(Nodes.S(n, "url"), "www.otomoto.pl"),
            Title = Nodes.S(n, "title")!,
            PhotoUrl = detail ? ListingPhoto.First(n["images"]?["photos"]) : ListingPhoto.Url(Nodes.S(n["thumbnail"], "x2") ?? Nodes.S(n["thumbnail"], "x1")),
            Make = raw("make"),
            Model = raw("model"),
            Year = Normalize.Number(raw("year")),
            Mileage = Normalize.Number(raw("mileage")),
            Power = Normalize.Number(raw("engine_power")),
            Capacity = Normalize.Number(raw("engine_capacity")),
            Gearbox = Normalize.Gearbox(raw("gearbox")),
            Fuel = Normalize.Fuel(raw("fuel_type")),
            Body = Normalize.Body(raw("body_type")),
            Price = detail ? Nodes.N(n["price"], "value") : Nodes.N(n["price"]?["amount"], "value"),
            Currency = (detail ? Nodes.S(n["price"], "currency") : Nodes.S(n["price"]?["amount"], "currencyCode")) ?? "?",
            PriceKind = detail ? (Nodes.B(n["advertPriceForPriceDrop"], "showNet") is { } showNet ? (showNet ? "net" : "gross") : "unknown") : (Nodes.B(n["price"], "isGross") is { } gross ? (gross ? "gross" : "net") : "unknown"),
            City = detail ? Nodes.S(n["seller"]?["location"], "city") : Nodes.S(n["location"]?["city"], "name"),
            Latitude = detail ? (double?)Nodes.N(n["seller"]?["location"]?["map"], "latitude") : null,
            Longitude = detail ? (double?)Nodes.N(n["seller"]?["location"]?["map"], "longitude") : null,
            Damaged = PortalParsing.YesNo(raw("damaged")),
            Vin = Normalize.Vin(raw("vin")),
            Published = DateTimeOffset.TryParse(Nodes.S(n, "originalCreatedAt") ?? Nodes.S(n, "createdAt"), out var pub) ? pub : null,
        };
        // Price labels exist only on detail pages and are checked together with the title.
        PortalParsing.PriceWarnings(l, l.Title + " " + (detail ? n["price"]?["labels"]?.ToJsonString() : ""));
        // A leasing concession whose label contains "cesja" replaces PriceKind, because the shown
        // price may not be a full purchase price.
        if (PortalParsing.YesNo(raw("leasing_concession")) == true && Normalize.Text(Nodes.S(ps.GetValueOrDefault("leasing_concession"), "label")).Contains("cesja"))
            l.PriceKind = "cesja leasingu / do weryfikacji";
        return l;
    }
}
