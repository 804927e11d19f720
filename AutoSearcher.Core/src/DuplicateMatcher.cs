/*
 * Decides whether listings describe the same vehicle and explains why. Compare ranks the evidence
 * between two listings: a VIN on both, then the same offer URL, then a strict match of many
 * parameters across sources. Related groups listings by VehicleId and links those groups with
 * CanJoin. It returns the linked groups only if every pair of them can join, so a chain of loose
 * matches can't merge unrelated cars.
 */
namespace AutoSearcher.Core;

/// <summary>Evidence-based duplicate clusters.</summary>
public static class DuplicateMatcher
{
    public static DuplicateEvidence Compare(Listing a, Listing b)
    {
        const int mileageBucket = 1000;
        const decimal priceTolerance = 0.05m;
        var vinA = Normalize.Vin(a.Vin); var vinB = Normalize.Vin(b.Vin);
        // When both listings have a VIN, it decides alone: different VINs give None even if the
        // URLs or parameters agree.
        if (vinA is not null && vinB is not null) return vinA == vinB ? DuplicateEvidence.Vin : DuplicateEvidence.None;
        var offerA = OfferUrl(a.Url); var offerB = OfferUrl(b.Url);
        if (offerA is not null && offerA == offerB) return DuplicateEvidence.Link;
        // Mileage is checked on a only, since equality covers b. Round values such as 125000 are
        // rejected as too common, while 125430 passes. Prices may differ by up to 5% of the
        // larger: 40000 and 41500 give 1500/41500 ≈ 0.036 and pass.
        if (a.Source != b.Source && Same(a.Make, b.Make) && Same(a.Model, b.Model) && a.Year is not null && a.Year == b.Year
            && a.Mileage is >= 1000m && a.Mileage % mileageBucket != 0 && a.Mileage == b.Mileage && a.Capacity is > 0 && a.Capacity == b.Capacity && a.Power is > 0 && a.Power == b.Power
            && Same(a.City, b.City) && Same(a.Fuel, b.Fuel) && Same(a.Gearbox, b.Gearbox) && Same(a.Body, b.Body) && (a.Damaged is null || b.Damaged is null || a.Damaged == b.Damaged)
            && a.Price is > 0 && b.Price is > 0 && a.Currency == b.Currency && a.PriceKind is "gross" && b.PriceKind is "gross"
            && Math.Abs(a.Price.Value - b.Price.Value) / Math.Max(a.Price.Value, b.Price.Value) <= priceTolerance) return DuplicateEvidence.Parameters;
        return DuplicateEvidence.None;
    }

    /// <summary>
    /// A blank value never equals anything, even another blank.
    /// </summary>
    private static bool Same(string? x, string? y) => !string.IsNullOrWhiteSpace(x) && !string.IsNullOrWhiteSpace(y) && Normalize.Text(x) == Normalize.Text(y);

    /// <summary>Exact offer URL on a known portal.</summary>
    public static string? OfferUrl(string? url)
    {
        // Only absolute http or https URLs without user info qualify.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http") || !string.IsNullOrEmpty(u.UserInfo)) return null;
        var host = u.IdnHost.ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        var path = u.AbsolutePath.TrimEnd('/');
        var offer = host switch
        {
            "otomoto.pl" or "olx.pl" or "autoplac.pl" => path.Contains("/oferta/") && path.Split('/', StringSplitOptions.RemoveEmptyEntries).Length >= 2,
            "gratka.pl" => path.Contains("/ob/"),
            "sprzedajemy.pl" => path.Contains("-nr"),
            "facebook.com" => path.StartsWith("/marketplace/item/") && path.Length > "/marketplace/item/".Length,
            _ => false,
        };
        return offer ? "https://" + host + path : null;
    }

    /// <summary>Listings that should share one card: connected by known links/parameters, excluding manual identities and cross-source collisions.</summary>
    public static Listing[] Related(Listing seed, IEnumerable<Listing> listings)
    {
        var groups = listings.GroupBy(l => l.VehicleId).Select(g => g.ToArray()).ToArray();
        int start = Array.FindIndex(groups, g => g.Any(l => l.Key == seed.Key));
        // A seed that is missing, or whose group holds a manual identity, gets no related
        // listings.
        if (start < 0 || groups[start].Any(l => l.ManualIdentity)) return [];
        var component = new HashSet<int> { start };
        var queue = new Queue<int>(); queue.Enqueue(start);
        // Breadth-first search over groups: each dequeued group is tested against every group not
        // yet reached.
        while (queue.TryDequeue(out var i))
            for (int j = 0; j < groups.Length; j++)
                if (!component.Contains(j) && CanJoin(groups[i], groups[j])) { component.Add(j); queue.Enqueue(j); }
        // A lone group means nothing else joined, so there is no duplicate card to show.
        if (component.Count == 1) return [];
        foreach (int i in component)
            foreach (int j in component)
                if (i < j && !CanJoin(groups[i], groups[j])) return [];
        return component.SelectMany(i => groups[i]).ToArray();
    }

    private static bool CanJoin(Listing[] a, Listing[] b)
    {
        if (a.Any(l => l.ManualIdentity) || b.Any(l => l.ManualIdentity)) return false;
        // More than one distinct normalized VIN across both groups blocks joining, whatever other
        // evidence exists.
        if (a.Concat(b).Select(l => Normalize.Vin(l.Vin)).OfType<string>().Distinct().Skip(1).Any()) return false;
        var evidence = a.SelectMany(x => b.Select(y => Compare(x, y))).ToArray();
        if (evidence.Any(e => e is DuplicateEvidence.Vin or DuplicateEvidence.Link)) return true;
        // Parameter evidence alone needs groups with no shared source, at least one Parameters
        // pair, and no conflict in any cross pair. A blank or null value on either side never
        // conflicts.
        return !a.Select(l => l.Source).Intersect(b.Select(l => l.Source)).Any() && evidence.Contains(DuplicateEvidence.Parameters) && a.All(x => b.All(y => CompatibleParameters(x, y)));
    }

    private static bool CompatibleParameters(Listing a, Listing b)
    {
        static bool Number(decimal? x, decimal? y) => x is null || y is null || x == y;
        static bool Text(string? x, string? y) => string.IsNullOrWhiteSpace(x) || string.IsNullOrWhiteSpace(y) || Same(x, y);
        return Number(a.Year, b.Year) && Number(a.Mileage, b.Mileage) && Number(a.Power, b.Power) && Number(a.Capacity, b.Capacity)
            && Text(a.Make, b.Make) && Text(a.Model, b.Model) && Text(a.City, b.City) && Text(a.Fuel, b.Fuel) && Text(a.Body, b.Body) && Text(a.Gearbox, b.Gearbox)
            && (a.Damaged is null || b.Damaged is null || a.Damaged == b.Damaged);
    }

    /// <summary>Plain-language reason shown under a duplicate group.</summary>
    public static string Explanation(IEnumerable<Listing> listings)
    {
        var copies = listings.ToArray();
        if (copies.Any(l => l.ManualIdentity)) return "Połączono ręcznie. Możesz odłączyć wybrane ogłoszenie.";
        // Pairs are compared once each, a with every later b.
        var evidence = copies.SelectMany((a, index) => copies.Skip(index + 1).Select(b => Compare(a, b))).ToArray();
        // Parameter evidence is checked first, so its message wins even over a matching VIN. Next,
        // if there is no VIN evidence, the link message is shown.
        if (evidence.Contains(DuplicateEvidence.Parameters) || copies.Any(l => l.GroupingEvidence == DuplicateEvidence.Parameters))
            return "Połączono po szczegółowych parametrach i dokładnym przebiegu. To ocena podobieństwa — w razie pomyłki odłącz ogłoszenie.";
        if (!evidence.Contains(DuplicateEvidence.Vin) && copies.All(l => l.GroupingEvidence != DuplicateEvidence.Vin)) return "Połączono po wspólnym adresie ogłoszenia.";
        return "Połączono po zgodnym VIN-ie.";
    }
}
