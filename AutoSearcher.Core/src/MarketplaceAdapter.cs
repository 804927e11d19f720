/*
 * Turns a Marketplace results page into listings and tops up part of them with detail pages.
 * ScanAsync loads one results page, either by an automatic search built from the profile or from
 * the profile's own search URL. ParsePage turns the link cards into listings. DetailCache then
 * merges each listing with the stored Marketplace listings passed in through the knownListings
 * delegate. Only the listings DetailCache marks as needing a read are fetched, oldest first and at
 * most DetailLimit per scan. Every result is reported as incomplete, so listings not yet read stay
 * pending for later scans.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Linq;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

public sealed class MarketplaceAdapter : IPortalAdapter
{
    private IPortalBrowser browser;
    /// <summary>
    /// Supplies previously stored listings of all sources; ScanAsync keeps only Marketplace ones,
    /// and a null delegate behaves like an empty store.
    /// </summary>
    private Func<List<Listing>>? knownListings;
    /// <summary>
    /// Caps detail-page reads per scan; candidates beyond it are counted as pending in the summary.
    /// </summary>
    public const int DetailLimit = 12;

    public MarketplaceAdapter(IPortalBrowser browser, Func<List<Listing>>? knownListings = null)
    {
        this.browser = browser; this.knownListings = knownListings;
    }

    public string Name => "Marketplace";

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

    public string? ConfigurationError(SearchProfile p)
    {
        return MarketplaceSearch.ConfigurationError(p);
    }

    /// <summary>
    /// Every anchor pointing at an item path counts as a card, so the parser depends on link
    /// structure rather than CSS classes.
    /// </summary>
    public static List<Listing> ParsePage(BrowserDocument page)
    {
        BrowserUrls.Validate(page.Url, "Marketplace");
        HtmlDocument document = PortalParsing.Document(page.Html);
        List<Listing> listings = new List<Listing>();
        IEnumerable<HtmlNode> links = document.DocumentNode.SelectNodes("//a[contains(@href,'/marketplace/item/')]");
        foreach (HtmlNode link in links ?? Enumerable.Empty<HtmlNode>())
        {
            // The href is resolved against the page URL, so relative links work, and is then
            // checked again by the same validator as the page.
            Uri url = BrowserUrls.Validate(new Uri(new Uri(page.Url), WebUtility.HtmlDecode(link.GetAttributeValue("href", ""))).AbsoluteUri, "Marketplace");
            // Visible text is split into trimmed non-empty lines; the price is parsed from these
            // lines, or from the aria-label when the link has no text.
            string[] lines = WebUtility.HtmlDecode(link.InnerText).Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            string label = WebUtility.HtmlDecode(link.GetAttributeValue("aria-label", ""));
            string text = ((lines.Length != 0) ? string.Join("\n", lines) : label);
            (decimal? price, string currencyCode) = BrowserUrls.Price(text);
            string labelTitle = label.Split(',')[0].Trim();
            string? title;
            Listing listing;
            // Prefers the first comma-separated part of aria-label when it also appears as a
            // visible line and is not a price. For example, label "Audi A4, 45 000 zł" with lines
            // "45 000 zł", "Audi A4", "Kraków, PL" gives the title "Audi A4".
            if (lines.Contains(labelTitle) && !BrowserUrls.Price(labelTitle).Item1.HasValue)
            {
                title = labelTitle;
            }
            else
            {
                // Otherwise takes the first line that has no price, contains a letter and is not
                // one of the listed badge phrases such as "sponsored".
                title = lines.FirstOrDefault((string s) =>
                {
                    (decimal? linePrice, _) = BrowserUrls.Price(s);
                    return !linePrice.HasValue && Regex.IsMatch(s, "[\\p{L}]") && !Regex.IsMatch(Normalize.Text(s), "^(zamieszczone przed chwila|just listed|nowe ogloszenie|sponsorowane|sponsored)$");
                });
            }
            // Last resort is the label's first part even when it did not match a line; cards that
            // still lack a title are skipped.
            if (string.IsNullOrWhiteSpace(title))
            {
                title = label.Split(',')[0].Trim();
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                listing = new Listing
                {
                    Source = "Marketplace",
                    SourceId = BrowserUrls.Id(url.AbsoluteUri, "Marketplace"),
                    Url = Normalize.CanonicalUrl(url.AbsoluteUri),
                    Title = title,
                    Price = price,
                    Currency = currencyCode,
                    PriceKind = "unknown"
                };
                listing.PhotoUrl = ListingPhoto.Card(link);
                listing.ModelYear = VehicleIdentity.TitleModelYear(title);
                // A final line that is neither the title nor a price is read as the location, and
                // its part before the first comma becomes City ("Kraków, PL" gives "Kraków").
                if (lines.Length > 1 && lines[^1] != title && !BrowserUrls.Price(lines[^1]).Item1.HasValue)
                {
                    listing.City = lines[^1].Split(',')[0].Trim();
                }
                PortalParsing.PriceWarnings(listing, text);
                listings.Add(listing);
            }
        }
        // No readable card throws instead of returning an empty list, so a login or location wall
        // is never taken as "no offers".
        if (listings.Count == 0)
        {
            throw new PortalException("Marketplace: brak czytelnych kart. Otwórz sesję portalu, sprawdź logowanie i lokalizację. Nie traktujemy tej strony jako pustego wyniku.");
        }

        // Duplicate cards for the same listing collapse to their first occurrence.
        return listings.DistinctBy((Listing l) => l.Key).ToList();
    }

    public async Task<ScanResult> ScanAsync(SearchProfile p, int maxPages, CancellationToken ct)
    {
        string? configurationError = ConfigurationError(p);
        if (configurationError != null)
        {
            throw new PortalException(configurationError);
        }

        bool automatic = string.IsNullOrWhiteSpace(p.MarketplaceSearchUrl);
        // The second argument is maxPages − 1 clamped to 0..9, so 1 gives 0 and 15 gives 9.
        BrowserDocument page = (automatic ? await browser.ReadMarketplaceAsync(MarketplaceSearch.From(p), int.Clamp(maxPages - 1, 0, 9), ct) : await browser.ReadAsync(BrowserUrls.Validate(p.MarketplaceSearchUrl, "Marketplace", true), int.Clamp(maxPages - 1, 0, 9), ct));
        List<Listing> listings = ParsePage(page);
        Diagnostics.Write("page.parsed", ("cards", listings.Count), ("automaticSearch", automatic));
        Dictionary<string, Listing> known = (knownListings?.Invoke() ?? new List<Listing>()).Where((Listing l) => l.Source == Name).ToDictionary((Listing l) => l.Key);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        for (int index = 0; index < listings.Count; index++)
        {
            // Merging happens before candidate selection so cached details fill listings that will
            // not be re-read.
            listings[index] = DetailCache.Merge(listings[index], known.GetValueOrDefault(listings[index].Key), now);
        }

        // Candidates keep their list index so parsed details replace the right entry. Ordering by
        // the stored DetailsFetchedAt puts listings never read (MinValue) first.
        List<(Listing Listing, int Index)> candidates = listings.Select((Listing l, int i) => (Listing: l, Index: i)).Where(((Listing Listing, int Index) x) => DetailCache.NeedsRead(x.Listing, known.GetValueOrDefault(x.Listing.Key), p, now)).OrderBy(((Listing Listing, int Index) x) => known.GetValueOrDefault(x.Listing.Key)?.DetailsFetchedAt ?? DateTimeOffset.MinValue).ToList();
        int read = 0;
        int failed = 0;
        Exception? failure = null;
        foreach ((Listing Listing, int Index) candidate in candidates.Take(DetailLimit))
        {
            ct.ThrowIfCancellationRequested();
            ScanProgress?.Invoke($"{listings.Count} ofert; pobieram szczegóły {read + failed + 1}/{Math.Min(candidates.Count, DetailLimit)}");
            try
            {
                BrowserDocument detail = await browser.ReadAsync(new Uri(candidate.Listing.Url), 0, ct);
                listings[candidate.Index] = MarketplaceDetails.Parse(detail, candidate.Listing);
                read++;
            }
            catch (InvalidDataException error)
            {
                // A malformed detail page is logged and counted as failed, and the loop moves on.
                failed++;
                Diagnostics.Error("detail.failed", error);
            }
            catch (PortalException error) when (error.Message.Contains("HTTP 404") || error.Message.Contains("HTTP 410"))
            {
                // A removed offer (404/410) only counts as failed; the card listing stays in the
                // results.
                failed++;
            }
            catch (Exception error) when (error is PortalException or PortalSetupException)
            {
                // Any other portal or setup error stops further detail reads but still returns
                // what was parsed, carrying the error in the result.
                failure = error;
                break;
            }
        }

        string coverage = (automatic ? $"Automatycznie: {MarketplaceSearch.From(p).Scope}. {page.Text} " : "Własny adres wyszukiwania. ");
        // Pending is candidates − read − failed, which covers both those beyond DetailLimit and
        // those skipped after a break.
        Diagnostics.Write("adapter.summary", ("details", read), ("failed", failed), ("deferred", candidates.Count - read - failed), ("reason", "partial_browser_results"));
        return new ScanResult(listings, Complete: false, $"Marketplace: {listings.Count} ofert, uzupełniono szczegóły {read}; nieodczytane {failed}; oczekujące {candidates.Count - read - failed}. {coverage}Skan częściowy. Niepodane parametry i pełna cena pozostają do weryfikacji.", failure);
    }
}
