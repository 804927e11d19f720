/*
 * Turns existing listings into map markers. Each copy of an offer is located by preference: a
 * user-chosen point first, then the listing's own coordinates, then a city centre from a local
 * catalogue. Build groups listings through OfferView, drops hidden and inactive offers, and keeps
 * the best-located copy per offer along with favourite status and matching profile ids. Filter
 * narrows the markers by profile and mode, and AddToTrip turns them into trip stops with
 * coordinate addresses. MapLocationFile stores user-chosen points keyed by listing key and
 * discards invalid ones on load.
 */
namespace AutoSearcher.Core;

/// <summary>Położenie pojazdu na mapie wraz z opisem, skąd pochodzi.</summary>
public sealed record MapLocation(double? Latitude, double? Longitude, string Description)
{
    public bool Located => Latitude is not null && Longitude is not null;
}

/// <summary>Pojazd przygotowany do warstwy mapowej; widok nie dodaje własnego modelu domenowego.</summary>
public sealed record MapVehicle(string Id, string ListingKey, string Title, string Price, string City, string Source, string Url, bool Favorite, string[] ProfileIds, MapLocation Location);

/// <summary>Buduje mapę z istniejących ogłoszeń; nie pobiera z sieci i nie wysyła adresów dalej.</summary>
public static class VehicleMap
{
    /// <summary>
    /// The default index is built once, on first use, from Geo.Cities. A caller-supplied city list
    /// is instead indexed anew on every Locate call.
    /// </summary>
    private static readonly Lazy<CityIndex> DefaultCities = new(() => Index(Geo.Cities));

    /// <summary>
    /// Names groups cities by normalized bare name and Labels by normalized full label (ToString).
    /// Same-keyed cities share one array, so an array length above one means the key is ambiguous.
    /// </summary>
    private sealed record CityIndex(Dictionary<string, CityOption[]> Names, Dictionary<string, CityOption[]> Labels);

    private static CityIndex Index(IEnumerable<CityOption> cities)
    {
        var all = cities.ToArray();
        return new(
            all.GroupBy(c => Normalize.Text(c.Name)).ToDictionary(g => g.Key, g => g.ToArray()),
            all.GroupBy(c => Normalize.Text(c.ToString())).ToDictionary(g => g.Key, g => g.ToArray()));
    }

    /// <summary>
    /// Rejects nulls, NaN or infinity, latitudes beyond ±85, longitudes beyond ±180 and the exact
    /// point (0, 0). For example, (52.2, 21.0) passes and (0, 0) fails.
    /// </summary>
    public static bool ValidPoint(double? latitude, double? longitude)
        => latitude is { } lat && longitude is { } lon && double.IsFinite(lat) && double.IsFinite(lon)
           && lat is >= -85 and <= 85 && lon is >= -180 and <= 180 && (lat != 0 || lon != 0);

    public static MapLocation Locate(Listing listing, IReadOnlyDictionary<string, MapPoint>? manual = null, IEnumerable<CityOption>? cities = null)
    {
        static MapLocation City(CityOption c) => new(c.Latitude, c.Longitude, $"Środek miejscowości (przybliżenie): {c}");
        if (manual?.TryGetValue(listing.Key, out var point) == true && ValidPoint(point.Latitude, point.Longitude))
            return new(point.Latitude, point.Longitude, "Punkt wskazany przez Ciebie — potwierdź adres spotkania");
        if (ValidPoint(listing.Latitude, listing.Longitude)) return new(listing.Latitude, listing.Longitude, "Punkt z ogłoszenia — może być przybliżony");
        var wanted = listing.City?.Trim() ?? "";
        if (wanted.Length == 0) return new(null, null, "Brak lokalizacji w ogłoszeniu");
        var index = cities == null ? DefaultCities.Value : Index(cities);
        // Only a full-label match with exactly one city is used here. A label shared by several
        // cities falls through to matching by bare name.
        var exact = index.Labels.GetValueOrDefault(Normalize.Text(wanted)) ?? [];
        if (exact.Length == 1) return City(exact[0]);
        var name = wanted.Split(',')[0].Trim();
        var names = index.Names.GetValueOrDefault(Normalize.Text(name)) ?? [];
        // Among several same-named cities, the text after the first comma is compared with each
        // normalized region. If none or several remain, no point is returned.
        if (names.Length > 1 && wanted.Contains(','))
        {
            var region = Normalize.Text(wanted[(wanted.IndexOf(',') + 1)..]);
            names = [.. names.Where(c => Normalize.Text(c.Region) == region)];
        }
        if (names.Length == 1) return City(names[0]);
        return new(null, null, names.Length > 1 ? "Niejednoznaczna miejscowość — wskaż punkt na mapie" : "Brak współrzędnych w lokalnym katalogu — wskaż punkt na mapie");
    }

    public static List<MapVehicle> Build(IEnumerable<Listing> listings, IEnumerable<SearchProfile> profiles, IReadOnlyDictionary<string, MapPoint>? manual = null)
    {
        var ps = profiles.ToArray();
        return OfferView.Build(listings, ps)
            .Where(v => v.Status is not "Ukryte" and not "Nieaktywne")
            .Select(offer =>
            {
                // Dokładniejszy punkt z kopii ogłoszenia nie jest gubiony przez pierwszy wpis oferty.
                var best = offer.Copies.Select(l =>
                {
                    var located = Locate(l, manual);
                    // Rank 0 means a valid manual point, 1 means listing coordinates and 2 means
                    // the city fallback. Unlocated copies sort as 3, so First still returns a copy
                    // whose location carries the reason text. OrderBy is stable, so ties keep the
                    // copy order.
                    var rank = manual?.TryGetValue(l.Key, out var manualPoint) == true && ValidPoint(manualPoint.Latitude, manualPoint.Longitude) ? 0 : ValidPoint(l.Latitude, l.Longitude) ? 1 : 2;
                    return (listing: l, location: located, rank);
                }).OrderBy(x => x.location.Located ? x.rank : 3).First();
                var listing = best.listing;
                // The marker is a favourite if any copy is. A profile is listed if the matcher
                // does not reject at least one copy.
                return new MapVehicle(listing.VehicleId, listing.Key, listing.Title, listing.PriceText, listing.City ?? "Nie podano", listing.Source, listing.Url, offer.Copies.Any(c => c.Favorite), ps.Where(p => offer.Copies.Any(c => Matcher.Evaluate(p, c).Kind != MatchKind.Rejected)).Select(p => p.Id).ToArray(), best.location);
            }).ToList();
    }

    /// <summary>
    /// An empty profileId skips the profile filter. Mode "favorites" or "selected" narrows the list
    /// further, and any other mode keeps every car.
    /// </summary>
    public static List<MapVehicle> Filter(IEnumerable<MapVehicle> cars, string? profileId, string mode, ISet<string> selected)
        => cars.Where(c => string.IsNullOrEmpty(profileId) || c.ProfileIds.Contains(profileId))
            .Where(c => mode switch { "favorites" => c.Favorite, "selected" => selected.Contains(c.Id), _ => true }).ToList();

    public static int AddToTrip(InspectionTrip trip, IEnumerable<MapVehicle> cars, IEnumerable<Listing> listings)
    {
        // ToDictionary throws if two listings share a key.
        var byKey = listings.ToDictionary(l => l.Key);
        var added = 0;
        foreach (var car in cars.DistinctBy(c => c.Id))
        {
            // Cars whose listing is missing, or that AddListings does not add, are skipped and not
            // counted.
            if (!byKey.TryGetValue(car.ListingKey, out var listing) || trip.AddListings([listing]) == 0) continue;
            added++;
            // The newly added stop is taken to be the last entry of Stops.
            var stop = trip.Stops[^1];
            if (car.Location.Located)
            {
                // Invariant formatting keeps the decimal point a dot, so the comma separator stays
                // unambiguous; at most six decimals are written.
                stop.Address = FormattableString.Invariant($"{car.Location.Latitude:0.######},{car.Location.Longitude:0.######}");
                stop.Notes = $"Punkt z mapy: {car.Location.Description}. Uzgodnij dokładny adres spotkania.";
            }
        }
        return added;
    }
}

public static class MapLocationFile
{
    /// <summary>
    /// A missing file yields an empty dictionary. Null entries and invalid points are dropped when
    /// reading.
    /// </summary>
    public static Dictionary<string, MapPoint> Load(string path)
        => File.Exists(path)
            ? Json.Read<Dictionary<string, MapPoint>>(File.ReadAllText(path))!.Where(p => p.Value is not null && VehicleMap.ValidPoint(p.Value.Latitude, p.Value.Longitude)).ToDictionary(p => p.Key, p => p.Value)
            : [];

    public static void Save(string path, IReadOnlyDictionary<string, MapPoint> points)
    {
        // Writing to a temporary file and then moving it over the target means a failed write
        // leaves the old file intact. The finally block removes any leftover temporary file.
        var temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, Json.Write(points));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
