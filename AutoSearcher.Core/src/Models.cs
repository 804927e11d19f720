/*
 * Defines shared JSON settings, a numeric range with optional exclusive bounds, and the search
 * profile built from several such ranges plus text and source choices. Json.Copy deep-copies a
 * value by writing it and reading it back with the same options. SearchProfile.Validate is where a
 * profile is checked: it calls RangeFilter.Validate on each range, checks the optional URLs and
 * the source names, and requires coordinates whenever a radius is set. Problems are reported by
 * throwing ArgumentException with a message for the user.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoSearcher.Core;

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true, PropertyNameCaseInsensitive = true
    };
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// A JSON "null" literal deserializes to null and is turned into InvalidDataException here.
    /// </summary>
    public static T Read<T>(string value) => JsonSerializer.Deserialize<T>(value, Options)
        ?? throw new InvalidDataException("Pusty dokument JSON.");
    /// <summary>
    /// The copy is a new object graph from a JSON round trip, so members the serializer does not
    /// write or read are not carried over.
    /// </summary>
    public static T Copy<T>(T value) => Read<T>(Write(value));
}

public sealed record RangeFilter(decimal? Min = null, decimal? Max = null, bool MinExclusive = false, bool MaxExclusive = false)
{
    public bool Active => Min is not null || Max is not null;
    /// <summary>
    /// A null bound leaves that side open. With Min 10 exclusive and Max 20 inclusive, 10 fails
    /// while 10.01 and 20 pass.
    /// </summary>
    public bool Contains(decimal v)
        => (Min is null || (MinExclusive ? v > Min : v >= Min))
        && (Max is null || (MaxExclusive ? v < Max : v <= Max));
    public void Validate(string label)
    {
        // Lifted comparisons with null are false, so a missing bound never fails these checks.
        // Equal bounds are allowed only when both are inclusive: [5,5] accepts just 5, while (5,5]
        // would match nothing.
        if (Min < 0 || Max < 0 || Min > Max || (Min is not null && Min == Max && (MinExclusive || MaxExclusive)))
            throw new ArgumentException("Nieprawidłowy zakres: " + label + ".");
    }
    /// <summary>
    /// Min 10 exclusive and no Max gives "&gt; 10, ≤ —".
    /// </summary>
    public override string ToString() => (MinExclusive ? ">" : "≥") + " " + (Min?.ToString() ?? "—") + ", " + (MaxExclusive ? "<" : "≤") + " " + (Max?.ToString() ?? "—");
}

/// UI może częściowo uzupełnić profil, ale reguły biznesowe egzekwujemy jeden raz w Core.
public sealed class SearchProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Moje wyszukiwanie";
    public bool Enabled { get; set; } = true;
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string[] Bodies { get; set; } = [];
    public string[] Gearboxes { get; set; } = [];
    public string[] Fuels { get; set; } = [];
    public RangeFilter Year { get; set; } = new();
    public RangeFilter Price { get; set; } = new();
    public RangeFilter Power { get; set; } = new();
    public RangeFilter Capacity { get; set; } = new();
    public RangeFilter Mileage { get; set; } = new();
    /// Null oznacza „obojętne”.
    public bool? Damaged { get; set; }
    public string City { get; set; } = "";
    public decimal? RadiusKm { get; set; }
    public double? CenterLatitude { get; set; }
    public double? CenterLongitude { get; set; }
    public string OlxSearchUrl { get; set; } = "";
    public string MarketplaceSearchUrl { get; set; } = "";
    /// <summary>
    /// Each name must match a Name in PortalCatalog.All or Validate rejects the profile.
    /// </summary>
    public string[] Sources { get; set; } = ["OTOMOTO", "Autoplac"];
    public bool NotifyUnverified { get; set; }
    public void Validate()
    {
        const int MaximumRadiusKm = 1000;
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Podaj nazwę profilu.");
        // A blank URL means it is not used, so it is validated only when non-blank.
        if (!string.IsNullOrWhiteSpace(OlxSearchUrl)) BrowserUrls.Validate(OlxSearchUrl, "OLX", searchOnly: true);
        if (!string.IsNullOrWhiteSpace(MarketplaceSearchUrl)) BrowserUrls.Validate(MarketplaceSearchUrl, "Marketplace", searchOnly: true);
        // An empty list or any unknown name is rejected; duplicate names are not.
        if (Sources.Length == 0 || Sources.Any(s => !PortalCatalog.All.Any(p => p.Name == s)))
            throw new ArgumentException("Wybierz przynajmniej jeden znany portal.");
        Year.Validate("rocznik"); Price.Validate("cena"); Power.Validate("moc");
        Capacity.Validate("pojemność"); Mileage.Validate("przebieg");
        // The radius is checked only when set. It must be above 0 and at most 1000, with latitude
        // in −90..90 and longitude in −180..180 both present.
        if (RadiusKm is { } radius && (radius <= 0 || radius > MaximumRadiusKm || CenterLatitude is null || CenterLongitude is null
            || CenterLatitude is < -90 or > 90 || CenterLongitude is < -180 or > 180))
            throw new ArgumentException("Wybierz miejscowość z listy i poprawny promień 1–1000 km.");
    }
    public override string ToString() => Name;
}
