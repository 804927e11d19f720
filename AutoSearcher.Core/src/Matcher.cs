namespace AutoSearcher.Core;

/// <summary>
/// A known value outside any of the profile's filters rejects the listing. Otherwise a missing
/// value that a filter needs leaves it unverified, and with every filter satisfied it matches.
/// </summary>
public static class Matcher
{
    public static MatchResult Evaluate(SearchProfile profile, Listing listing)
    {
        var rejected = new List<string>(); var missing = new List<string>();
        void Check(string label, bool? passes) { if (passes is null) missing.Add(label); else if (passes == false) rejected.Add(label); }
        // Make and model also count when the title names them, as Marketplace cards carry no
        // separate fields.
        bool? Name(string? value, string wanted) => value is { Length: > 0 } ? VehicleIdentity.TitleMentions(value, wanted) : VehicleIdentity.TitleMentions(listing.Title, wanted) ? true : null;
        bool? Range(RangeFilter filter, decimal? value) => value is { } v ? filter.Contains(v) : null;
        bool? Choice(string[] allowed, string? value) => value is null ? null : allowed.Contains(value);
        if (profile.Make.Trim().Length > 0) Check("marka", Name(listing.Make, profile.Make));
        if (profile.Model.Trim().Length > 0) Check("model", Name(listing.Model, profile.Model));
        if (profile.Year.Active) Check("rocznik", Range(profile.Year, listing.Year ?? listing.ModelYear));
        // Only a PLN price is compared with the profile's price range.
        if (profile.Price.Active) Check("cena", Range(profile.Price, listing.Currency == "PLN" ? listing.Price : null));
        if (profile.Power.Active) Check("moc", Range(profile.Power, listing.Power));
        if (profile.Capacity.Active) Check("pojemność", Range(profile.Capacity, listing.Capacity));
        if (profile.Mileage.Active) Check("przebieg", Range(profile.Mileage, listing.Mileage));
        if (profile.Bodies.Length > 0) Check("nadwozie", Choice(profile.Bodies, listing.Body));
        if (profile.Gearboxes.Length > 0) Check("skrzynia biegów", Choice(profile.Gearboxes, listing.Gearbox));
        if (profile.Fuels.Length > 0) Check("paliwo", Choice(profile.Fuels, listing.Fuel));
        if (profile.Damaged is { } damaged) Check("stan techniczny", listing.Damaged is { } d ? d == damaged : null);
        // With a radius the distance from the centre counts, using the listing's point or its
        // town; without one only the same town passes.
        if (profile.RadiusKm is { } radius && profile.CenterLatitude is { } lat && profile.CenterLongitude is { } lon)
            Check("lokalizacja", VehicleMap.Locate(listing) is { Located: true } at ? Geo.DistanceKm(lat, lon, at.Latitude!.Value, at.Longitude!.Value) <= (double)radius : null);
        else if (profile.City.Trim().Length > 0)
            Check("lokalizacja", listing.City is { Length: > 0 } city ? Normalize.Text(city.Split(',')[0]) == Normalize.Text(profile.City) : null);
        return rejected.Count > 0 ? new(MatchKind.Rejected, "Nie spełnia kryteriów: " + string.Join(", ", rejected) + ".")
            : missing.Count > 0 ? new(MatchKind.Unverified, "Brak danych do sprawdzenia: " + string.Join(", ", missing) + ".")
            : new(MatchKind.Matched, "Spełnia wszystkie kryteria profilu.");
    }
}
