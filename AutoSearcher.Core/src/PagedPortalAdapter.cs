/*
 * Runs a paged search on one portal and returns the listings it found as a ScanResult. Subclasses
 * build the search URL and parse search and detail pages, and ScanAsync fetches pages through
 * PortalHttp until pagination ends, a page repeats or the page limit is hit. Each new card is
 * merged with the stored row that has the same key and source. Some cards also get a detail-page
 * read, up to a fixed number per scan. After that, up to six of the oldest stored rows that were
 * not seen in this scan are re-read, and the result is marked partial if any detail reads were
 * deferred.
 */
using System.Runtime.CompilerServices;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

public abstract class PagedPortalAdapter : IPortalAdapter
{
    /// <summary>
    /// Set by the constructor; ScanAsync uses it with the null-forgiving operator.
    /// </summary>
    private PortalHttp? http;
    private Func<List<Listing>>? knownListings;
    /// <summary>
    /// Uses the same per-scan cap as DetailCache.PerScanLimit, so the adapter and the cache agree
    /// on the limit.
    /// </summary>
    private const int DetailLimitPerScan = DetailCache.PerScanLimit;

    protected PagedPortalAdapter(PortalHttp http, Func<List<Listing>>? knownListings = null)
    {
        this.http = http; this.knownListings = knownListings;
    }

    public abstract string Name { get; }
    public System.Action<string>? ScanProgress { get; set; }
    public SyncDiagnostics? Diagnostics { get; set; } = SyncDiagnostics.None;
    public abstract Uri BuildSearchUrl(SearchProfile profile);
    public abstract PortalPage ReadPage(string html, Uri url);
    public abstract Listing ReadDetail(string html);

    /// <summary>
    /// By default this defers to DetailCache.NeedsRead; subclasses can override it to force or skip
    /// detail reads.
    /// </summary>
    protected virtual bool NeedsDetail(Listing current, Listing? known, SearchProfile profile, DateTimeOffset now) =>
        DetailCache.NeedsRead(current, known, profile, now);

    public async Task<ScanResult> ScanAsync(SearchProfile profile, int maxPages, CancellationToken ct)
    {
        var url = this.BuildSearchUrl(profile);
        // visited holds the absolute URLs of fetched pages, so a Next link that points back ends
        // the loop. seen holds listing keys across all pages of this scan.
        var visited = new HashSet<string>();
        var seen = new HashSet<string>();
        var listings = new List<Listing>();
        // Stored listings are read once at the start and kept only for this adapter's Name.
        // Without a provider the list is empty.
        var known = (knownListings?.Invoke() ?? []).Where(item => item.Source == Name).ToList();
        var pages = 0;
        var deepReads = 0;
        var deferredReads = 0;
        var complete = false;
        string stopReason = "";

        while (true)
        {
            if (!visited.Add(url.AbsoluteUri))
            {
                stopReason = "portal powtórzył adres strony";
                break;
            }

            ScanProgress?.Invoke($"pobieram stronę {pages + 1}/{maxPages}, zapis do bazy po zakończeniu źródła");
            var page = ReadPage(await http!.GetAsync(url, ct).ConfigureAwait(false), url);
            pages++;
            // seen.Add returns false for keys already met in this scan, so fresh keeps only first
            // occurrences and also records them.
            var fresh = page.Listings.Where(item => seen.Add(item.Key)).ToList();
            Diagnostics!.Write("page.parsed", ("page", pages), ("cards", page.Listings.Count),
                ("fresh", fresh.Count), ("total", page.Total), ("hasNext", page.Next is not null));
            // A page that has cards but none new means the portal is repeating results. An empty
            // page does not stop the loop here.
            if (page.Listings.Count > 0 && fresh.Count == 0)
            {
                stopReason = "portal powtórzył wyniki";
                break;
            }

            // OrderBy on a bool puts false first, so cards not already stored as Matched come
            // first and get the detail budget. The stable sort keeps page order within each group.
            foreach (var item in fresh.OrderBy(item => known.Any(k => k.Key == item.Key && Matcher.Evaluate(profile, k).Kind == MatchKind.Matched)))
            {
                var previous = known.FirstOrDefault(k => k.Key == item.Key);
                var current = DetailCache.Merge(item, previous, DateTimeOffset.UtcNow);
                // Once deepReads reaches the cap, later cards that need details are counted as
                // deferred and kept with only their merged search-card data.
                if (NeedsDetail(current, previous, profile, DateTimeOffset.UtcNow) && deepReads < DetailLimitPerScan)
                {
                    deepReads++;
                    ScanProgress?.Invoke($"strona {pages}/{maxPages}, {seen.Count} ofert; szczegóły {deepReads}/{DetailLimitPerScan}");
                    try
                    {
                        var detail = DetailCache.Read(ReadDetail(await http.GetAsync(new Uri(current.Url), ct).ConfigureAwait(false)));
                        if (detail.Key != current.Key)
                            throw new PortalException($"{Name}: strona szczegółowa dotyczy innego ogłoszenia.");
                        // Values the detail page lacks fall back to the ones from the search card
                        // or stored row.
                        detail.Published ??= current.Published;
                        detail.PhotoUrl ??= current.PhotoUrl;
                        current = detail;
                    }
                    catch (PortalException error) when (IsGone(error))
                    {
                        // A 404 or 410 detail page drops the card from the results, though its key
                        // stays in seen.
                        continue;
                    }
                    catch (PortalException error)
                    {
                        // The card being read is kept alongside everything collected so far before
                        // the partial result is returned.
                        listings.Add(current);
                        return new(listings, false, $"{Name}: przerwany odczyt szczegółów. {error.Message}", error);
                    }
                }
                else if (NeedsDetail(current, previous, profile, DateTimeOffset.UtcNow))
                    deferredReads++;
                listings.Add(current);
            }

            if (page.Next is null)
            {
                // The scan is complete when the portal gave no total or the unique count reached
                // it. For example, total 120 with 100 seen gives an incomplete scan.
                complete = page.Total is not int total || seen.Count >= total;
                stopReason = complete ? "koniec wyników" : "brak dalszej paginacji mimo większej liczby wyników";
                break;
            }
            // This is checked after the page is processed, so a maxPages of 3 reads three pages.
            if (pages >= maxPages)
            {
                stopReason = $"limit {maxPages} stron";
                break;
            }
            // The next page must stay on the host of the current page.
            if (page.Next.Host != url.Host)
                throw new PortalException($"{Name}: nieprawidłowy adres kolejnej strony.");
            url = page.Next;
        }

        // Refresh the oldest known rows of the searched portal.
        var refreshed = 0;
        // Candidates are visible, active, not seen in this scan and not rejected by the profile.
        // They are taken oldest LastSeen first, at most six.
        var refreshCandidates = known
            .Where(item =>
                !item.Hidden &&
                !item.InactiveAt.HasValue &&
                !seen.Contains(item.Key) &&
                Matcher.Evaluate(profile, item).Kind != MatchKind.Rejected)
            .OrderBy(l => l.LastSeen).Take(6);
        // A refresh failure other than 404 or 410 ends the scan with the listings read so far.
        foreach (var item in refreshCandidates)
        {
            try
            {
                ScanProgress?.Invoke($"odświeżam wcześniejsze oferty: {refreshed + 1}/6");
                var fresh = DetailCache.Read(ReadDetail(await http!.GetAsync(new Uri(item.Url), ct).ConfigureAwait(false)));
                if (fresh.Key != item.Key)
                    throw new PortalException($"{Name}: zmieniony identyfikator wcześniejszej oferty.");
                // Only Published is carried over from the stored row here.
                fresh.Published ??= item.Published;
                listings.Add(fresh);
                refreshed++;
            }
            catch (PortalException error) when (IsGone(error))
            {
                // A stale known row may disappear while the search is being refreshed.
            }
            catch (PortalException error)
            {
                return new(listings, false, $"{Name}: przerwany odczyt wcześniejszych ofert. {error.Message}", error);
            }
        }

        if (deferredReads > 0)
        {
            // Deferred detail reads make the result partial even when pagination ended normally.
            complete = false;
            stopReason += $"; szczegóły {deferredReads} ofert oczekują na kolejne skany";
        }
        Diagnostics!.Write("adapter.summary", ("pages", pages), ("details", deepReads),
            ("deferred", deferredReads), ("refreshed", refreshed), ("reason", stopReason));
        return new(listings, complete,
            $"{(complete ? "Pełny" : "Częściowy")} skan: {seen.Count} ofert, {pages} stron ({stopReason}). Odświeżono {refreshed} wcześniejszych ofert.");
    }

    /// <summary>
    /// Gone pages are recognized from the message text, not from StatusCode.
    /// </summary>
    private static bool IsGone(PortalException error) =>
        error.Message.Contains("HTTP 404", StringComparison.Ordinal) ||
        error.Message.Contains("HTTP 410", StringComparison.Ordinal);
}
