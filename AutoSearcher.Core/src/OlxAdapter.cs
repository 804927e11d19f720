/*
 * Reads OLX car listings: it builds the search URL, follows pagination, parses result cards and
 * detail pages, and re-reads some stored offers. ScanAsync drives the flow. It calls SearchUrl
 * once, then repeatedly reads a page through the browser and parses it with ParsePage. For each
 * new card it decides, using DetailCache and the stored listings, whether to open the detail page
 * through Detail. Detail uses ParseDetail for OLX pages and the Otomoto parser over plain HTTP for
 * cards that link to Otomoto. It then checks that the detail belongs to the same offer. The
 * browser, HTTP client and stored-listing delegate are injected and only read here.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Linq;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

public sealed class OlxAdapter : IPortalAdapter
{
    private IPortalBrowser browser;
    private PortalHttp http;
    /// <summary>
    /// Returns stored listings of every source; ScanAsync filters them to OLX once per scan and
    /// uses that snapshot throughout.
    /// </summary>
    private Func<List<Listing>>? knownListings;

    public OlxAdapter(IPortalBrowser browser, PortalHttp http, Func<List<Listing>>? knownListings = null)
    {
        this.browser = browser; this.http = http; this.knownListings = knownListings;
    }

    public string Name => "OLX";

    public Action<string>? ScanProgress
    {
        get;
        set;
    }

    public SyncDiagnostics? Diagnostics
    {
        get;
        set;
    } = SyncDiagnostics.None;

    /// <summary>
    /// A non-empty custom search URL wins outright; the profile's filters are then not applied.
    /// </summary>
    public static Uri SearchUrl(SearchProfile p)
    {
        if (!string.IsNullOrWhiteSpace(p.OlxSearchUrl))
        {
            return BrowserUrls.Validate(p.OlxSearchUrl, "OLX", true);
        }

        string url = "https://www.olx.pl/motoryzacja/samochody/";
        if (!string.IsNullOrWhiteSpace(p.Make))
        {
            // Make becomes a path segment and Model becomes a "q-" text query segment, with spaces
            // in the normalized text turned into hyphens.
            url += Normalize.Text(p.Make!).Replace(' ', '-') + "/";
        }

        if (!string.IsNullOrWhiteSpace(p.Model))
        {
            url += "q-" + Normalize.Text(p.Model!).Replace(' ', '-') + "/";
        }

        // Results are requested newest first, so pagination reaches recent offers before older
        // ones.
        List<string> query = new List<string>
        {
            "search[order]=created_at:desc"
        };
        // Adds a from/to filter only for bounds that are set, for example a Year with only Min
        // 2015 adds just "search[filter_float_year:from]=2015". Invariant culture keeps decimal
        // points as dots.
        void Range(string field, RangeFilter range)
        {
            if (range.Min.HasValue)
            {
                query.Add("search[filter_float_" + field + ":from]=" + range.Min.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
            }

            if (range.Max.HasValue)
            {
                query.Add("search[filter_float_" + field + ":to]=" + range.Max.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
            }
        }

        // Filters only when exactly one choice is selected and it has a mapped value; picking two
        // gearboxes, or an unmapped label, adds nothing, so the portal returns all kinds.
        void Choice(string field, string[] choices, Dictionary<string, string> values)
        {
            if (choices.Length == 1 && values.TryGetValue(choices[0], out string? value))
            {
                query.Add("search[filter_enum_" + field + "][0]=" + value);
            }
        }

        Range("price", p.Price);
        Range("year", p.Year);
        Range("milage", p.Mileage);
        Range("enginepower", p.Power);
        Range("enginesize", p.Capacity);
        Choice("transmission", p.Gearboxes, new Dictionary<string, string>
        {
            ["Manualna"] = "manual",
            ["Automatyczna"] = "automatic"
        });
        Choice("petrol", p.Fuels, new Dictionary<string, string>
        {
            ["Benzyna"] = "petrol",
            ["Diesel"] = "diesel",
            ["Benzyna + LPG"] = "lpg",
            ["Hybryda"] = "hybrid",
            ["Hybryda Plug-in"] = "plugin-hybrid",
            ["Elektryczny"] = "electric"
        });
        Choice("car_body", p.Bodies, new Dictionary<string, string>
        {
            ["Kombi"] = "estate-car",
            ["Sedan"] = "sedan",
            ["Hatchback"] = "hatchback",
            ["SUV"] = "suv",
            ["Minivan"] = "mvp",
            ["Coupe"] = "coupe",
            ["Kabriolet"] = "cabriolet"
        });
        // Damaged is tri-state: null leaves condition unfiltered, true and false map to the two
        // condition values.
        if (p.Damaged.HasValue)
        {
            query.Add("search[filter_enum_condition][0]=" + (p.Damaged.Value ? "damaged" : "notdamaged"));
        }

        return new Uri(url + "?" + string.Join<string>('&', query));
    }

    public static PortalPage ParsePage(BrowserDocument page)
    {
        Uri baseUrl = BrowserUrls.Validate(page.Url, "OLX", true);
        HtmlDocument document = PortalParsing.Document(page.Html);
        HtmlNodeCollection cards = document.DocumentNode.SelectNodes("//*[@data-cy='l-card']");
        // A missing card list throws rather than yielding zero results, since it usually means a
        // cookie, login or access screen.
        if (cards == null)
        {
            throw new PortalException("OLX: brak czytelnej listy. Otwórz sesję portalu i sprawdź logowanie, zgodę cookies lub komunikat dostępu.");
        }

        List<Listing> listings = new List<Listing>();
        foreach (HtmlNode card in cards)
        {
            HtmlNode link = card.SelectSingleNode(".//a[@data-testid='card-title-link']") ?? card.SelectSingleNode(".//a[@href]");
            string href = WebUtility.HtmlDecode(link?.GetAttributeValue("href", "") ?? "");
            // One card without an address fails the whole page instead of being skipped.
            if (string.IsNullOrEmpty(href))
            {
                throw new PortalException("OLX: karta bez adresu ogłoszenia.");
            }

            Uri url = new Uri(baseUrl, href);
            bool isOtomoto = url.Host is "www.otomoto.pl" or "otomoto.pl";
            // OLX also shows Otomoto offers. Their host is normalized to www, and they get an
            // "otomoto:"-prefixed id taken from the "-ID….html" suffix so they do not clash with
            // OLX ids.
            if (isOtomoto)
            {
                url = new UriBuilder(url)
                {
                    Host = "www.otomoto.pl"
                }.Uri;
                PortalParsing.Url(url.AbsoluteUri, "www.otomoto.pl");
            }
            else
            {
                BrowserUrls.Validate(url.AbsoluteUri, "OLX");
            }

            string priceText = PortalParsing.Text(card.SelectSingleNode(".//*[@data-testid='ad-price']"));
            (decimal? price, string currencyCode) = BrowserUrls.Price(priceText);
            string title = link?.GetAttributeValue("aria-label", "") ?? "";
            if (title.Length == 0)
            {
                title = PortalParsing.Text(link);
            }

            Listing listing = new Listing
            {
                Source = "OLX",
                SourceId = (isOtomoto ? ("otomoto:" + PortalParsing.Id(url.AbsoluteUri, "-ID([a-zA-Z0-9]+)\\.html$")) : BrowserUrls.Id(url.AbsoluteUri, "OLX")),
                Url = Normalize.CanonicalUrl(url.AbsoluteUri),
                Title = title,
                Price = price,
                Currency = currencyCode,
                PriceKind = "unknown"
            };
            listing.PhotoUrl = ListingPhoto.Card(card);
            string location = PortalParsing.Text(card.SelectSingleNode(".//*[@data-testid='location-date']"));
            // Keeps the text before " - " and then before the first comma, so "Warszawa, Mokotów -
            // Odświeżono dziś" gives "Warszawa".
            listing.City = location.Split(" - ")[0].Split(',')[0].Trim();
            (decimal? year, decimal? mileage)[] facts = (from n in card.Descendants("span").Where((HtmlNode n) => !n.Ancestors("a").Any())
                                                          select Regex.Match(PortalParsing.Text(n), "^(?<year>(?:19|20)\\d{2})\\s*[-–·]\\s*(?<mileage>\\d[\\d\\s\\u00a0\\u202f.,]*)\\s*km$") into m
                                                          where m.Success
                                                          select (year: Normalize.Number(m.Groups["year"].Value), mileage: MarketplaceDetails.Measure(m.Groups["mileage"].Value + " km", "distance"))).Distinct().ToArray();
            // Year and mileage are set only when exactly one distinct pair was found and the year
            // is at most next year; ambiguous or implausible cards leave both empty.
            if (facts.Length == 1 && facts[0].year <= DateTime.UtcNow.Year + 1)
            {
                listing.Year = facts[0].year;
                listing.Mileage = facts[0].mileage;
            }
            PortalParsing.PriceWarnings(listing, title + " " + priceText);
            listings.Add(listing);
        }
        string? nextHref = document.DocumentNode.SelectSingleNode("//a[@data-testid='pagination-forward']")?.GetAttributeValue("href", "");
        // A missing or empty forward link means no next page, which ScanAsync treats as the end of
        // pagination.
        return new PortalPage(listings, string.IsNullOrEmpty(nextHref) ? null : BrowserUrls.Validate(new Uri(baseUrl, WebUtility.HtmlDecode(nextHref)).AbsoluteUri, "OLX", true));
    }

    public static Listing ParseDetail(BrowserDocument page)
    {
        Uri url = BrowserUrls.Validate(page.Url, "OLX");
        HtmlDocument document = PortalParsing.Document(page.Html);
        string title = PortalParsing.Text(document.DocumentNode.SelectSingleNode("//*[@data-testid='offer_title']"));
        HtmlNode parameters = document.DocumentNode.SelectSingleNode("//*[@data-testid='ad-parameters-container']");
        // Both the title and the parameter block are required; without them the page is rejected
        // as unreadable.
        if (title.Length == 0 || parameters == null)
        {
            throw new PortalException("OLX: szczegóły są niedostępne albo zmienił się format strony.");
        }

        Dictionary<string, string> attributes = new Dictionary<string, string>();
        // Elements are walked in reverse document order, so inner elements come before their
        // containers. With TryAdd, the first value for a key wins, so the narrowest "label: value"
        // text is kept over a parent's concatenated text.
        foreach (HtmlNode node in (from n in parameters.Descendants()
                                   where n.NodeType == HtmlNodeType.Element
                                   select n).Reverse())
        {
            string text = PortalParsing.Text(node);
            int colon = text.IndexOf(':');
            // Text with exactly one colon and a non-empty value becomes a normalized key and
            // trimmed value; text with several colons is skipped because it likely spans multiple
            // fields.
            if (colon > 0 && !text.Substring(colon + 1).Contains(':') && text.Substring(colon + 1).Trim().Length > 0)
            {
                attributes.TryAdd(Normalize.Text(text[..colon]), text[(colon + 1)..].Trim());
            }
            else if (colon < 0)
            {
                HtmlNode[] children = (from x in node.ChildNodes
                                       where x.NodeType == HtmlNodeType.Element
                                       select x).ToArray();
                // Colon-free elements with exactly two element children are read as a label cell
                // and a value cell.
                if (children.Length == 2)
                {
                    attributes.TryAdd(Normalize.Text(PortalParsing.Text(children[0])), PortalParsing.Text(children[1]));
                }
            }
        }

        string priceText = PortalParsing.Text(document.DocumentNode.SelectSingleNode("//*[@data-testid='ad-price-container']"));
        (decimal? price, string currencyCode) = BrowserUrls.Price(priceText);
        Listing listing = new Listing
        {
            Source = "OLX",
            SourceId = BrowserUrls.Id(url.AbsoluteUri, "OLX"),
            Url = Normalize.CanonicalUrl(url.AbsoluteUri),
            Title = title,
            Price = price,
            Currency = currencyCode,
            PriceKind = (price.HasValue ? "gross" : "unknown")
        };
        listing.PhotoUrl = ListingPhoto.Detail(document);
        PortalParsing.ApplyAttributes(listing, attributes);
        // A parsable engine-capacity attribute overrides what ApplyAttributes set; otherwise that
        // value is kept.
        decimal? capacity = Normalize.Number(attributes.GetValueOrDefault("poj silnika"));
        if (!capacity.HasValue)
        {
            capacity = listing.Capacity;
        }

        listing.Capacity = capacity;
        HtmlNodeCollection breadcrumbs = document.DocumentNode.SelectNodes("//*[@data-testid='breadcrumbs']//a");
        // The make is taken from the breadcrumb that links to a single-segment car category, and
        // only when the attributes gave none.
        HtmlNode? makeLink = breadcrumbs?.FirstOrDefault((HtmlNode n) => Regex.IsMatch(n.GetAttributeValue("href", ""), "/motoryzacja/samochody/[^/]+/?$"));
        if (listing.Make == null)
        {
            string makeText = PortalParsing.Text(makeLink);
            listing.Make = (makeText != null && makeText.Length > 0) ? makeText : null;
        }

        PortalParsing.PriceWarnings(listing, title + " " + priceText);
        // Rental, leasing or takeover wording in the title is checked last, so its price kind
        // overrides the value set before.
        if (Regex.IsMatch(Normalize.Text(title), "\\b(wynajem|leasing|odstapie)\\b"))
        {
            listing.PriceKind = "finansowanie / do weryfikacji";
        }

        return listing;
    }

    private async Task<Listing> Detail(Listing item, CancellationToken ct)
    {
        Listing page;
        if (new Uri(item.Url).Host == "www.otomoto.pl")
        {
            // Otomoto detail pages are fetched over plain HTTP and parsed by the Otomoto parser;
            // source and id are then reset to the card's OLX identity so the key check below
            // compares like with like.
            page = OtomotoAdapter.ParseDetail(await http.GetAsync(new Uri(item.Url), ct));
            page.Source = "OLX";
            page.SourceId = item.SourceId;
        }
        else
        {
            page = ParseDetail(await browser.ReadAsync(new Uri(item.Url), 0, ct));
        }

        // Photo and city fall back to the card's values when the detail page lacks them.
        if (page.PhotoUrl == null)
        {
            page.PhotoUrl = item.PhotoUrl;
        }

        // A detail page that resolves to a different offer, for example after a redirect, is
        // rejected rather than stored under the card's key.
        if (page.Key != item.Key)
        {
            throw new PortalException("OLX: przekierowanie do innego ogłoszenia.");
        }

        if (page.City == null)
        {
            page.City = item.City;
        }

        return DetailCache.Read(page);
    }

    public async Task<ScanResult> ScanAsync(SearchProfile p, int maxPages, CancellationToken ct)
    {
        Uri next = SearchUrl(p);
        List<Listing> all = new List<Listing>();
        HashSet<string> seen = new HashSet<string>();
        HashSet<string> visited = new HashSet<string>();
        bool complete = false;
        int pages = 0;
        List<Listing> known = (knownListings?.Invoke() ?? new List<Listing>()).Where((Listing l) => l.Source == Name).ToList();
        int details = 0;
        int deferred = 0;
        while (pages < maxPages)
        {
            // A next-page URL seen before ends the loop, which guards against pagination cycles.
            if (!visited.Add(next.AbsoluteUri))
            {
                break;
            }

            ScanProgress?.Invoke($"pobieram stronę {pages + 1}/{maxPages}");
            PortalPage page = ParsePage(await browser.ReadAsync(next, 0, ct));
            pages++;
            // seen dedupes keys across pages; a page with no new keys ends the scan without
            // marking it complete.
            List<Listing> fresh = (from l in page.Listings
                                   where seen.Add(l.Key)
                                   select l).ToList();
            Diagnostics.Write("page.parsed", ("page", pages), ("cards", page.Listings.Count), ("fresh", fresh.Count), ("hasNext", page.Next != null));
            if (fresh.Count == 0)
            {
                break;
            }

            foreach (Listing item in fresh)
            {
                Listing? cached = known.FirstOrDefault((Listing k) => k.Key == item.Key);
                Listing merged = DetailCache.Merge(item, cached, DateTimeOffset.UtcNow);
                // Listings whose cached details are still usable are kept without any request.
                if (!DetailCache.NeedsRead(merged, cached, p, DateTimeOffset.UtcNow))
                {
                    all.Add(merged);
                    continue;
                }

                // Once PerScanLimit detail reads are used, remaining listings are kept in merged
                // form and counted as deferred, which makes the scan incomplete.
                if (details >= DetailCache.PerScanLimit)
                {
                    all.Add(merged);
                    deferred++;
                    continue;
                }

                details++;
                ScanProgress?.Invoke($"strona {pages}/{maxPages}, {seen.Count} ofert; szczegóły {details}/{DetailCache.PerScanLimit}");
                try
                {
                    // A 404 or 410 leaves the listing out of the results entirely.
                    all.Add(await Detail(item, ct));
                }
                catch (PortalException error) when (error.Message.Contains("HTTP 404") || error.Message.Contains("HTTP 410"))
                {
                }
                catch (PortalException error)
                {
                    // Any other portal error stops the whole scan; the current listing is kept in
                    // merged form and the partial results are returned with the error.
                    all.Add(merged);
                    return new ScanResult(all, Complete: false, "OLX: przerwany odczyt szczegółów. " + error.Message, error);
                }
            }

            // Only reaching a page without a forward link counts as complete pagination.
            if (page.Next == null)
            {
                complete = true;
                break;
            }

            next = page.Next;
        }

        // Afterwards, up to 6 stored listings not seen this scan are re-read, oldest LastSeen
        // first. They must be visible, active and still matching the profile. 404 or 410 drops
        // one, and any other portal error ends the scan with the listings read so far.
        foreach (Listing value in (from l in known
                                   where !l.Hidden && !l.InactiveAt.HasValue && !seen.Contains(l.Key) && Matcher.Evaluate(p, l).Kind != MatchKind.Rejected
                                   orderby l.LastSeen
                                   select l).Take(6))
        {
            try
            {
                all.Add(await Detail(value, ct));
            }
            catch (PortalException error) when (error.Message.Contains("HTTP 404") || error.Message.Contains("HTTP 410"))
            {
            }
            catch (PortalException error)
            {
                return new ScanResult(all, Complete: false, "OLX: przerwany odczyt wcześniejszych ofert. " + error.Message, error);
            }
        }

        Diagnostics.Write("adapter.summary", ("pages", pages), ("details", details), ("deferred", deferred), ("paginationComplete", complete));
        // A scan is complete only when pagination ended and no detail reads were deferred; hitting
        // the page limit or a repeated page leaves it partial.
        return new ScanResult(all, complete && deferred == 0, $"OLX przez przeglądarkę: {all.Count} ofert, {pages} stron. " + (complete ? "Koniec paginacji." : "Skan częściowy — limit stron lub powtórzone wyniki.") + ((deferred > 0) ? $" Szczegóły {deferred} ofert oczekują na kolejne skany." : ""));
    }
}
