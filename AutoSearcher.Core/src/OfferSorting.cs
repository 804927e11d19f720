/*
 * Sorts offer table rows by one chosen column. Each row gives a comparable value for that field,
 * and a comparer built on each call puts missing values last, applies the direction and breaks
 * ties by vehicle id, so repeated sorts give the same order.
 */
namespace AutoSearcher.Core;

/// <summary>
/// jeden wiersz tabeli ogloszen: oferta pogrupowana plus wyliczone podsumowania wierszy
/// </summary>
public sealed record OfferSortRow(VehicleOffer Offer, string Sources, string Profiles);

/// <summary>
/// porzadkowanie wierszy ogloszen po kliknieciu kolumny nagłówka
/// </summary>
public static class OfferSorting
{
    /// <summary>
    /// Text columns compare by Polish culture rules, ignoring case.
    /// </summary>
    private static readonly StringComparer Text = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"), ignoreCase: true);

    public static List<OfferSortRow> Sort(IEnumerable<OfferSortRow> rows, OfferSortField field, bool descending)
    {
        var compare = System.Collections.Generic.Comparer<OfferSortRow>.Create((a, b) =>
        {
            var av = Value(a, field);
            var bv = Value(b, field);
            int cmp;
            // Null values go after all others in both directions, because the direction is applied
            // only when both sides have a value: descending prices 100, null, 200 give 200, 100,
            // null.
            if (av is null) cmp = bv is null ? 0 : 1;
            else if (bv is null) cmp = -1;
            else
            {
                var dir = descending ? -1 : 1;
                cmp = dir * (av is string s ? Text.Compare(s, (string)bv) : ((IComparable)av).CompareTo(bv));
            }
            // Ties fall back to the ordinal vehicle id, ascending in both directions.
            return cmp == 0 ? StringComparer.Ordinal.Compare(a.Offer.Listing.VehicleId, b.Offer.Listing.VehicleId) : cmp;
        });
        return rows.Order(compare).ToList();
    }

    private static object? Value(OfferSortRow row, OfferSortField field)
    {
        return field switch
        {
            OfferSortField.Status => row.Offer.Status,
            OfferSortField.Title => row.Offer.Listing.Title,
            OfferSortField.Price => row.Offer.Listing.Price,
            OfferSortField.Year => row.Offer.Listing.Year ?? row.Offer.Listing.ModelYear,
            OfferSortField.Mileage => row.Offer.Listing.Mileage,
            OfferSortField.Power => row.Offer.Listing.Power,
            OfferSortField.Sources => row.Sources,
            OfferSortField.Profiles => row.Profiles,
            _ => row.Offer.FirstSeen,
        };
    }
}
