/*
 * Holds a weekend inspection plan: stops taken from listings, an origin and a round-trip flag,
 * stored as JSON. InspectionRoutes checks the addresses and splits the ordered stops into
 * consecutive Google Maps direction links, each leg starting where the previous one ended. Export
 * renders the stops and links as text. InspectionTripFile loads a missing file as an empty trip
 * and saves through a temporary file.
 */
using System.Text;

namespace AutoSearcher.Core;

/// <summary>One listing selected for an inspection visit.</summary>
public sealed class InspectionStop
{
    public string VehicleId { get; set; } = "";
    public string ListingKey { get; set; } = "";
    public string Title { get; set; } = "";
    public string ListingLocation { get; set; } = "";
    /// <summary>Address or exact meeting location to navigate to. Verify it with the seller before driving.</summary>
    public string Address { get; set; } = "";
    public string ListingUrl { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>Ordered, serializable route to inspect selected cars on one weekend.</summary>
public sealed class InspectionTrip
{
    /// <summary>Free Google Maps address or place text.</summary>
    public string Origin { get; set; } = "";
    public List<InspectionStop> Stops { get; set; } = [];
    /// <summary>True round trip: last inspection meeting back to the starting address.</summary>
    public bool ReturnToStart { get; set; }

    /// <summary>
    /// A listing is skipped when its key matches an existing stop, or when its non-empty VehicleId
    /// does. Stops grows inside the loop, so duplicates within one batch are also skipped. Address
    /// starts as the city for the user to refine. The method returns how many stops were added.
    /// </summary>
    public int AddListings(IEnumerable<Listing> listings)
    {
        var added = 0;
        foreach (var listing in listings)
        if (!Stops.Any(s =>
                !string.IsNullOrWhiteSpace(listing.VehicleId) && s.VehicleId == listing.VehicleId ||
                s.ListingKey == listing.Key))
        {
            Stops.Add(new() { VehicleId = listing.VehicleId, ListingKey = listing.Key, Title = listing.Title, ListingLocation = listing.City ?? "", Address = listing.City ?? "", ListingUrl = listing.Url });
            added++;
        }
        return added;
    }
}

/// <summary>One continuous driving leg. Each destination is part of a waypoint-ordered Google Maps route.</summary>
public sealed record InspectionRouteLeg(int Number, string Origin, string[] Destinations, string Url)
{
    /// <summary>
    /// Destinations always holds at least one entry because Build never creates an empty leg.
    /// </summary>
    public string Label => $"Etap {Number}: {Origin} → {Destinations[^1]} · punktów: {Destinations.Length}";
    public override string ToString() => Label;
}

/// <summary>Splits a trip into Google Maps route links with at most four destinations each.</summary>
public static class InspectionRoutes
{
    public const int MaxDestinationsPerLeg = 4;
    public const int MaxUrlLength = 2048;

    /// <summary>
    /// With 6 stops and ReturnToStart, there are 7 destinations, giving legs of 4 and 3; the second
    /// leg starts at the fourth stop. A URL longer than 2048 characters drops destinations one at a
    /// time, and it throws if even one does not fit.
    /// </summary>
    public static IReadOnlyList<InspectionRouteLeg> Build(InspectionTrip trip)
    {
        if (trip.Stops.Count == 0) throw new ArgumentException("Zaznacz samochody na liście i dodaj je do planu oględzin.");
        var origin = Address(trip.Origin, "punkt startowy");
        var destinations = trip.Stops.Select((s, i) => Address(s.Address, $"adres spotkania dla auta {i + 1}: {s.Title}")).ToList();
        if (trip.ReturnToStart) destinations.Add(origin);
        var legs = new List<InspectionRouteLeg>();
        for (var start = 0; start < destinations.Count;)
        {
            var count = Math.Min(MaxDestinationsPerLeg, destinations.Count - start);
            string url;
            while (true)
            {
                url = BuildUrl(origin, destinations.GetRange(start, count));
                if (url.Length <= MaxUrlLength) break;
                count--;
                if (count == 0) throw new ArgumentException("Adresy są za długie dla linku Google Maps. Skróć punkt startowy lub adresy spotkań.");
            }
            var visible = destinations.GetRange(start, count).ToArray();
            legs.Add(new(legs.Count + 1, origin, visible, url));
            origin = visible[^1];
            start += count;
        }
        return legs;
    }

    private static string Address(string? input, string label)
    {
        var value = input?.Trim() ?? "";
        if (value.Length == 0) throw new ArgumentException("Uzupełnij " + label + ".");
        // "|" is rejected because escaping turns it into "%7C", the same text as the waypoint
        // separator.
        if (value.Length > 300 || value.Any(char.IsControl) || value.Contains('|'))
            throw new ArgumentException("Popraw " + label + ": maksymalnie 300 znaków, jedna linia, bez znaku |.");
        return value;
    }

    private static string BuildUrl(string origin, IReadOnlyList<string> stops)
    {
        var url = "https://www.google.com/maps/dir/?api=1&travelmode=driving&origin=" +
                  Uri.EscapeDataString(origin) + "&destination=" + Uri.EscapeDataString(stops[^1]);
        // Every stop except the last becomes a waypoint, in order; the last is the destination.
        if (stops.Count > 1) url += "&waypoints=" + string.Join("%7C", stops.Take(stops.Count - 1).Select(Uri.EscapeDataString));
        return url;
    }

    public static string Export(InspectionTrip trip)
    {
        // Build runs first, so an invalid trip throws before any text is produced.
        var legs = Build(trip);
        var text = new StringBuilder("Plan oględzin · FenlaRen\nStart: ").AppendLine(trip.Origin.Trim());
        for (var i = 0; i < trip.Stops.Count; i++)
        {
            var stop = trip.Stops[i];
            text.AppendLine().AppendLine($"{i + 1}. {stop.Title}").AppendLine("Spotkanie: " + stop.Address.Trim());
            if (!string.IsNullOrWhiteSpace(stop.ListingUrl)) text.AppendLine(stop.ListingUrl);
            if (!string.IsNullOrWhiteSpace(stop.Notes)) text.AppendLine("Notatki: " + stop.Notes);
        }
        if (trip.ReturnToStart) text.AppendLine().AppendLine("Powrót: " + trip.Origin.Trim());
        text.AppendLine().AppendLine("Trasa Google Maps (otwieraj etapy kolejno):");
        foreach (var leg in legs) text.AppendLine(leg.ToString()).AppendLine(leg.Url);
        return text.AppendLine().Append("Potwierdź adresy i godziny spotkań ze sprzedającymi. Sprawdź wszystkie punkty po otwarciu mapy.").ToString();
    }
}

public static class InspectionTripFile
{
    public static InspectionTrip Load(string path)
    {
        if (!File.Exists(path)) return new InspectionTrip();
        var trip = Json.Read<InspectionTrip>(File.ReadAllText(path));
        // Null Stops or any null entry is treated as unreadable data rather than returned.
        return trip.Stops is null || trip.Stops.Any(s => s == null) ? throw new InvalidDataException("Nie można odczytać zapisanego planu oględzin.") : trip;
    }

    /// <summary>Atomically writes UTF-8 without BOM, replacing any existing file.</summary>
    public static void Save(string path, InspectionTrip trip)
    {
        // The file is replaced only after the temporary file is fully written. The finally block
        // removes a leftover temporary file when the write or move fails.
        var temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, Json.Write(trip), new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
