/*
 * Turns sorted vehicle groups into display rows, inserting a vehicle's other listings as child
 * rows right after it when its id is in the expanded set.
 */
namespace AutoSearcher.Core;

/// <summary>
/// jeden wiersz tabeli ogloszen: pojazd pogrupowany albo jego ogloszenie, gdy pojazd jest rozwiniety
/// </summary>
public sealed record OfferTableRow(OfferSortRow Group, Listing Listing, bool IsChild)
{
    /// <summary>
    /// The prefix keeps vehicle ids and listing keys apart, so ids stay distinct even when a key
    /// equals a vehicle id.
    /// </summary>
    public string RowId => IsChild ? "listing:" + Listing.Key : "vehicle:" + Listing.VehicleId;
}

public static class OfferTable
{
    public static List<OfferTableRow> Expand(IEnumerable<OfferSortRow> sorted, ISet<string> expanded)
    {
        var rows = new List<OfferTableRow>();
        foreach (var g in sorted)
        {
            rows.Add(new OfferTableRow(g, g.Offer.Listing, false));
            if (expanded.Contains(g.Offer.Listing.VehicleId))
                rows.AddRange(OfferView.OrderCopies(g.Offer.Copies.Where(l => l.Key != g.Offer.Listing.Key)).Select(l => new OfferTableRow(g, l, true)));
        }
        return rows;
    }
}
