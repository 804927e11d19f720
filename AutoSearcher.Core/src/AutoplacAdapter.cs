/*
 * Builds Autoplac search addresses from a search profile, reads the Angular "ng-state" JSON
 * embedded in result and offer pages into Listing objects, and runs a paged scan. ScanAsync
 * follows each page's rel=next link, merges every new offer with a stored copy of the same key,
 * and reads offer detail pages up to DetailCache.PerScanLimit. The local result function finishes
 * every normal exit: it refreshes up to six older stored offers not seen in this scan and decides
 * completeness. The seen set, counters and the shared list are updated by both the page loop and
 * result, so result must run after the loop stops adding offers.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

/// <summary>Strona wyników i JSON oferty Angular → DTO.</summary>
public sealed class AutoplacAdapter : IPortalAdapter
{
  PortalHttp http;
  /// <summary>
  /// Supplies stored listings; ScanAsync keeps only this source's entries and uses them for merging
  /// and for the final refresh.
  /// </summary>
  Func<List<Listing>>? loadKnown;
  public AutoplacAdapter(PortalHttp http, Func<List<Listing>>? known = null) { this.http = http; loadKnown = known; }
  public string Name => "Autoplac";
  public Action<string>? ScanProgress { get; set; }
  public SyncDiagnostics Diagnostics { get; set; } = SyncDiagnostics.None;
  public static Uri SearchUrl(SearchProfile p)
  {
    var path = "https://autoplac.pl/oferty/samochody-osobowe";
    // Model becomes a path segment only when a make is also given; a model without a make is
    // dropped.
    if (!string.IsNullOrWhiteSpace(p.Make))
      path += "/" + Normalize.Text(p.Make).Replace(' ', '-');
    if (!string.IsNullOrWhiteSpace(p.Model) && !string.IsNullOrWhiteSpace(p.Make))
      path += "/" + Normalize.Text(p.Model).Replace(' ', '-');
    var q = new List<string>();
    // Adds a From or To parameter only for bounds that are set; invariant culture keeps a dot as
    // the decimal separator.
    void Range(string prefix, RangeFilter r)
    {
      if (r.Min is { } a) q.Add($"{prefix}From={a.ToString(CultureInfo.InvariantCulture)}");
      if (r.Max is { } b) q.Add($"{prefix}To={b.ToString(CultureInfo.InvariantCulture)}");
    }
    Range("year", p.Year);
    Range("mileage", p.Mileage);
    Range("enginePower", p.Power);
    Range("engineCapacity", p.Capacity);
    Range("price", p.Price);
    if (p.Bodies.Length > 0)
      q.Add("bodyTypes=" + string.Join(',', p.Bodies.Select(x => Normalize.Text(x) switch { "kombi" => "KOMBI", "kabriolet" => "CABRIO", _ => x.ToUpperInvariant() })));
    if (p.Gearboxes.Length > 0)
      q.Add("transmissionTypes=" + string.Join(',', p.Gearboxes.Select(x => x == "Manualna" ? "MANUAL" : "AUTOMATIC")));
    if (p.Fuels.Length > 0)
      q.Add("fuelTypes=" + string.Join(',', p.Fuels.Select(x => x switch { "Benzyna" => "GASOLINE", "Diesel" => "DIESEL", "Hybryda" => "HYBRID", "Elektryczny" => "EV", "Benzyna + LPG" => "LPG", _ => "PLUG_IN_HYBRID" })));
    return new Uri(path + (q.Count > 0 ? "?" + string.Join('&', q) : ""));
  }
  /// <summary>
  /// Returns the offers, the HTML-decoded next-page href or null, and the portal's offer count,
  /// which falls back to the parsed count.
  /// </summary>
  public static (List<Listing>, string?, int) ParsePage(string html)
  {
    var root = Nodes.Script(html, "ng-state");
    // Prefers the "offer-response" state entry, else the first entry whose key contains the search
    // API path, taking its body.
    var body = root["offer-response"] ?? root.AsObject().FirstOrDefault(x => x.Key.Contains("/offers/search?")).Value?["body"];
    var offers = body?["offerList"] as JsonArray;
    if (offers is null) throw new PortalException("Autoplac: brak oczekiwanej listy ofert. Parser wymaga aktualizacji.");
    var list = offers.Select(o => {
      var l = ParseOffer(o?["offer"]);
      if (l is not null) l.PhotoUrl = ListingPhoto.First(o?["photoList"]);
      return l;
    }).Where(l => l is not null).Cast<Listing>().ToList();
    // ParseOffer returns null for an offer without an id or webUrl; one such offer fails the whole
    // page instead of returning it with gaps.
    if (list.Count != offers.Count) throw new PortalException("Autoplac: część ofert ma nieznany format. Skan nie został uznany za kompletny.");
    var doc = new HtmlDocument(); doc.LoadHtml(html);
    var next = doc.DocumentNode.SelectSingleNode("//a[@rel='next']")?.GetAttributeValue("href", "");
    // The body is non-null here because a non-null offer list was read from it.
    return (list, string.IsNullOrEmpty(next) ? null : WebUtility.HtmlDecode(next), (int)(Nodes.N(body!, "offerCount") ?? list.Count));
  }
  public static Listing? ParseOffer(JsonNode? o)
  {
    if (o is null || Nodes.S(o, "id") is null || Nodes.S(o, "webUrl") is null) return null;
    var price = o["priceInfo"];
    var p = price?["primary"];
    // webUrl is resolved against the site root, so both relative and absolute values give an
    // absolute address.
    var l = new Listing { Source = "Autoplac", SourceId = Nodes.S(o, "id")!,
      Url = PortalParsing.Url(new Uri(new Uri("https://autoplac.pl"), Nodes.S(o, "webUrl")!).AbsoluteUri, "autoplac.pl") };
    l.Title = Nodes.S(o, "title") ?? "Samochód";
    l.Make = Nodes.S(o, "brand"); l.Model = Nodes.S(o, "model"); l.Year = Nodes.N(o, "productionYear"); l.Mileage = Nodes.N(o, "mileage");
    // Converts kW to horsepower, e.g. 100 kW × 1.359621617 = 135.96, rounded to 136.
    l.Power = Nodes.N(o, "enginePowerKW") is var kw && kw.HasValue ? Math.Round(kw.Value * 1.359621617m, 0) : null;
    l.Capacity = Nodes.N(o, "engineCapacity"); l.Body = Normalize.Body(Nodes.S(o, "bodyTypeText")); l.Gearbox = Normalize.Gearbox(Nodes.S(o, "transmissionTypeText")); l.Fuel = Normalize.Fuel(Nodes.S(o, "fuelTypeText"));
    // PriceKind is "gross" or "net" from the brutto flag, "unknown" when the flag is absent.
    l.Price = Nodes.N(p, "price"); l.Currency = Nodes.S(price, "currency") ?? "?"; l.PriceKind = Nodes.B(p, "brutto") is { } b ? b ? "gross" : "net" : "unknown";
    l.Damaged = Nodes.B(o, "damaged"); l.Vin = Normalize.Vin(Nodes.S(o, "vin")); l.City = Nodes.S(o["locationInfo"], "city") ?? Nodes.S(o, "city"); l.Latitude = (double?)Nodes.N(o["locationInfo"]?["coordinates"], "latitude"); l.Longitude = (double?)Nodes.N(o["locationInfo"]?["coordinates"], "longitude");
    // insertTime is Unix milliseconds; the range check keeps FromUnixTimeMilliseconds from
    // throwing on zero, negative or out-of-range values.
    if (Nodes.N(o, "insertTime") is { } ms && ms > 0 && ms < 253_402_300_799_000)
      l.Published = DateTimeOffset.FromUnixTimeMilliseconds((long)ms);
    // Whole-word, case-insensitive match on financing terms overrides the price kind, since such
    // prices need checking.
    if (Regex.IsMatch(l.Title, @"\b(cesja|odstępne|rata|raty|leasing)\b", RegexOptions.IgnoreCase)) l.PriceKind = "financing / do weryfikacji";
    return l;
  }
  public static Listing ParseDetail(string html)
  {
    // The detail page's offer sits under the state entry whose key starts with the offer API
    // address.
    var body = Nodes.Script(html, "ng-state").AsObject().FirstOrDefault(x => x.Key.StartsWith("https://api.autoplac.pl/offer/", StringComparison.Ordinal)).Value?["body"];
    var l = ParseOffer(body?["offer"]) ?? throw new PortalException("Autoplac: nie udało się odczytać szczegółów oferty.");
    l.PhotoUrl = ListingPhoto.First(body?["photoList"]);
    return l;
  }

  public async Task<ScanResult> ScanAsync(SearchProfile profile, int maxPages, CancellationToken ct)
  {
    var url = SearchUrl(profile);
    var all = new List<Listing>();
    var pages = 0;
    var seen = new HashSet<string>();
    var details = 0;
    var deferred = 0;
    // Stored offers from other sources are excluded.
    var known = (loadKnown?.Invoke() ?? new List<Listing>()).Where(l => l.Source == Name).ToList();
    async Task<ScanResult> result(bool complete, string message) {
      var refreshed = 0;
      // Deferred detail reads downgrade a full-scan message to partial wording.
      if (deferred > 0) message = message.Replace("Pełny skan:", "Częściowy skan:", StringComparison.Ordinal);
      // Refreshes up to six visible, active stored offers missing from this scan that the profile
      // does not reject, oldest LastSeen first.
      foreach (var l in known.Where(l => !l.Hidden && l.InactiveAt is null && !seen.Contains(l.Key) && Matcher.Evaluate(profile, l).Kind != MatchKind.Rejected).OrderBy(l => l.LastSeen).Take(6)) {
        ScanProgress?.Invoke($"odświeżam wcześniejsze oferty: {refreshed + 1}/6");
        // A refreshed offer is kept only if the page still resolves to the same key; its stored
        // publish time fills a missing one.
        try { var detail = DetailCache.Read(ParseDetail(await http.GetAsync(new Uri(l.Url), ct))); if (detail.Key == l.Key) { detail.Published ??= l.Published; all.Add(detail); refreshed++; } }
        catch (PortalException ex) when (ex.Message.Contains("HTTP 404") || ex.Message.Contains("HTTP 410")) { }
        catch (PortalException ex) { return new(all, false, "Autoplac: przerwany odczyt wcześniejszych ofert. " + ex.Message, ex); }
      }
      Diagnostics.Write("adapter.summary", ("pages", pages), ("details", details), ("deferred", deferred), ("refreshed", refreshed), ("partialReasons", SyncDiagnostics.PartialReasons(message)));
      // Completeness requires both the caller's verdict and zero deferred detail reads.
      return new(all, complete && deferred == 0, message + (deferred > 0 ? $" Szczegóły {deferred} ofert oczekują na kolejne skany." : "") + (refreshed > 0 ? $" Odświeżono też {refreshed} wcześniejszych ofert." : ""), null);
    }
    while (true)
    {
      ScanProgress?.Invoke($"pobieram stronę {pages + 1}/{maxPages}, zapis do bazy po zakończeniu źródła");
      var (list, next, total) = ParsePage(await http.GetAsync(url, ct));
      pages++;
      // seen.Add returns false for keys already collected, so offers repeated across pages are
      // skipped.
      var fresh = list.Where(l => seen.Add(l.Key)).ToList();
      Diagnostics.Write("page.parsed", ("page", pages), ("cards", list.Count), ("fresh", fresh.Count), ("total", total), ("hasNext", next is not null));
      // A non-empty page with no new offers means pagination is looping, so the scan ends as
      // incomplete.
      if (list.Count > 0 && fresh.Count == 0) return await result(false, "");
      foreach (var item in fresh)
      {
        var old = known.FirstOrDefault(k => k.Key == item.Key);
        var l = DetailCache.Merge(item, old, DateTimeOffset.UtcNow);
        // Past PerScanLimit the offer is kept without details and counted as deferred in the else
        // branch.
        if (DetailCache.NeedsRead(l, old, profile, DateTimeOffset.UtcNow) && details < DetailCache.PerScanLimit)
        {
          details++;
          ScanProgress?.Invoke($"strona {pages}/{maxPages}, {seen.Count} ofert; szczegóły {details}/{DetailCache.PerScanLimit}");
          try
          {
            var d = DetailCache.Read(ParseDetail(await http.GetAsync(new Uri(l.Url), ct)));
            // A redirect to another offer is treated as a read error and ends the scan.
            if (d.Key != l.Key) throw new PortalException("Portal przekierował do innego ogłoszenia.");
            d.Published ??= l.Published;
            d.PhotoUrl ??= l.PhotoUrl;
            l = d;
          }
          catch (PortalException ex) when (ex.Message.Contains("HTTP 404") || ex.Message.Contains("HTTP 410")) { continue; }
          catch (PortalException ex) { all.Add(l); return new(all, false, "Autoplac: przerwany odczyt szczegółów. " + ex.Message, ex); }
        }
        else if (DetailCache.NeedsRead(l, old, profile, DateTimeOffset.UtcNow)) deferred++;
        all.Add(l);
      }
      // The scan is full when the collected count reaches the portal's total, e.g. 57 of 57; fewer
      // gives a partial result.
      if (next is null) { var c = all.Count >= total; return await result(c, c ? $"Pełny skan: {all.Count} ofert, {pages} stron." : $"Skan częściowy: {all.Count} z ok. {total} ofert. Brak dalszej paginacji."); }
      if (pages >= maxPages) return await result(false, $"Skan częściowy: {all.Count} z ok. {total} ofert, limit {maxPages} stron. Zawęź profil lub zwiększ limit.");
      var n = new Uri(url, next);
      // The next-page address must stay on the same host over https on the default port with no
      // user info.
      if (n.Host != url.Host || n.Scheme != "https" || !n.IsDefaultPort || n.UserInfo.Length > 0) throw new PortalException("Autoplac: nieprawidłowy adres następnej strony.");
      url = n;
    }
  }
}
