/*
 * Reuses detail fields from an earlier fetch of the same listing, so a scan only reads detail
 * pages when needed. Read stamps the fetch time, which IsFresh trusts for six hours; Merge fills
 * gaps in a new card from that fresh copy, and NeedsRead asks for a read otherwise.
 */
namespace AutoSearcher.Core;

/// <summary>Bounded detail reuse for broad scans.</summary>
public static class DetailCache
{
    public const int PerScanLimit = 24;

    /// <summary>
    /// A listing counts as fresh when fetched no later than now and less than six hours before it.
    /// Fetched at 10:00, it is fresh at 15:59 but not at 16:00. A null listing or a missing stamp
    /// is stale.
    /// </summary>
    public static bool IsFresh(Listing known, DateTimeOffset now) => known?.DetailsFetchedAt is { } at && at <= now && now - at < TimeSpan.FromHours(6);

    public static Listing Merge(Listing card, Listing known, DateTimeOffset now)
    {
        var result = Json.Copy(card);
        // Past this check, values already set on the card win, and only null fields take the known
        // value.
        if (known is null || card.Key != known.Key || !IsFresh(known, now)) return result;
        result.PhotoUrl ??= known.PhotoUrl;
        result.Make ??= known.Make;
        result.Model ??= known.Model;
        result.Year ??= known.Year;
        result.ModelYear ??= known.ModelYear;
        result.Mileage ??= known.Mileage;
        result.Power ??= known.Power;
        result.Capacity ??= known.Capacity;
        result.Body ??= known.Body;
        result.Gearbox ??= known.Gearbox;
        result.Fuel ??= known.Fuel;
        result.Damaged ??= known.Damaged;
        result.Vin ??= known.Vin;
        result.Published ??= known.Published;
        // City and coordinates move together, and only when the card has no coordinates and a
        // blank or matching city. This keeps another city's coordinates off the card.
        if ((string.IsNullOrWhiteSpace(result.City) || Normalize.Text(result.City) == Normalize.Text(known.City)) && result.Latitude is null && result.Longitude is null)
        {
            if (string.IsNullOrWhiteSpace(result.City)) result.City = known.City;
            result.Latitude = known.Latitude;
            result.Longitude = known.Longitude;
        }
        if (result.Price == known.Price && result.Currency == known.Currency && result.PriceKind == "unknown") result.PriceKind = known.PriceKind;
        result.DetailsFetchedAt = known.DetailsFetchedAt;
        return result;
    }

    public static bool NeedsRead(Listing current, Listing known, SearchProfile profile, DateTimeOffset now)
    {
        if (Matcher.Evaluate(profile, current).Kind != MatchKind.Unverified) return false;
        // A null known listing counts as stale, so a listing seen for the first time is read
        // whenever its match is unverified.
        return !IsFresh(known, now) || current.Price != known.Price || current.Currency != known.Currency;
    }

    public static Listing Read(Listing detail)
    {
        detail.DetailsFetchedAt = DateTimeOffset.UtcNow;
        return detail;
    }
}
