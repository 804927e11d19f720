/*
 * Groups listings that match any search profile by vehicle, picks a representative copy by source
 * priority and derives a display status from the copies' flags.
 */
namespace AutoSearcher.Core;

/// <summary>
/// oferta pokazywana w tabeli ogloszen
/// </summary>
public sealed record VehicleOffer(Listing Listing, Listing[] Copies, string Status)
{
    public bool HasUnread => Copies.Any(l => !l.Read);
    public DateTimeOffset FirstSeen => Copies.Min(l => l.FirstSeen);
}

/// <summary>
/// widoki baz wspolne dla glownego okna i menedzera historii
/// </summary>
public static class OfferView
{
    public static readonly string[] Statuses = ["Nowy", "Obejrzane", "Nowa Cena", "Ukryte", "Ulubione", "Nieaktywne"];

    public static string Status(IEnumerable<Listing> listings)
    {
        var copies = listings.ToArray();
        // Inactive applies only when there is at least one copy and every copy is inactive; an
        // empty set falls through to Obejrzane.
        if (copies.Length > 0 && copies.All(l => l.InactiveAt.HasValue)) return "Nieaktywne";
        // Otherwise the first flag found in this order decides, so one hidden copy hides the whole
        // vehicle.
        return copies.Any(l => l.Hidden) ? "Ukryte"
            : copies.Any(l => l.Favorite) ? "Ulubione"
            : copies.Any(l => l.PriceChangedSinceRead) ? "Nowa Cena"
            : copies.Any(l => !l.Read) ? "Nowy" : "Obejrzane";
    }

    /// <summary>
    /// Unknown sources rank last, and the ordinal key tiebreak keeps the first copy the same
    /// between calls.
    /// </summary>
    public static IOrderedEnumerable<Listing> OrderCopies(IEnumerable<Listing> listings) =>
        listings.OrderBy(l => l.Source switch
        {
            "OTOMOTO" => 0,
            "OLX" => 1,
            "Autoplac" => 2,
            "Gratka" => 3,
            "Sprzedajemy" => 4,
            _ => 5,
        }).ThenBy(l => l.Key, StringComparer.Ordinal);

    /// <summary>
    /// ogloszenia pasujace do profilu pogrupowane po pojezdzie, posortowane (glowne okno, pulpit i mapa)
    /// </summary>
    public static List<VehicleOffer> Build(IEnumerable<Listing> listings, IEnumerable<SearchProfile> profiles)
    {
        var ps = profiles.ToArray();
        // A listing stays when at least one profile does not reject it; with no profiles nothing
        // stays.
        return listings
            .Where(l => ps.Any(p => Matcher.Evaluate(p, l).Kind != MatchKind.Rejected))
            .GroupBy(l => l.VehicleId)
            .Select(g =>
            {
                // While any copy is active, inactive copies are dropped from Copies and from the
                // status; a fully inactive vehicle keeps all its copies and gets Nieaktywne.
                var copies = g.Where(l => !l.InactiveAt.HasValue).ToArray();
                var ordered = OrderCopies(copies.Length > 0 ? copies : [.. g]).ToArray();
                return new VehicleOffer(ordered[0], ordered, Status(ordered));
            })
            .ToList();
    }
}
