/*
 * Holds one vehicle listing: the fields read from a portal, tracking timestamps and counters, and
 * user flags. The display strings YearText, PriceText and Parameters are computed on every read
 * from the nullable fields. Missing values in them show as "?" or a fixed text rather than null.
 */
namespace AutoSearcher.Core;

public sealed class Listing
{
    /// <summary>
    /// Joins source and id with a colon, so the same SourceId from two sources gives two keys, e.g.
    /// "OTOMOTO" and "123" give "OTOMOTO:123".
    /// </summary>
    public string Key => Source + ":" + SourceId;
    public string Source { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string? PhotoUrl { get; set; }
    public string? Make { get; set; }
    public string? Model { get; set; }
    public decimal? Year { get; set; }
    public decimal? ModelYear { get; set; }
    /// <summary>
    /// Year wins when both are set. With only ModelYear 2019 the result is "2019 (model)", and with
    /// neither it is "?", so despite the nullable type it never returns null.
    /// </summary>
    public string? YearText => Year?.ToString() ?? (ModelYear is { } modelYear ? $"{modelYear:0} (model)" : "?");
    public decimal? Price { get; set; }
    public string Currency { get; set; } = "PLN";
    public string PriceKind { get; set; } = "unknown";
    /// <summary>
    /// Gross prices print bare. "unknown" and "net" append fixed Polish notes, and any other kind
    /// is appended as is. For example, 45000 with "net" gives "45,000 PLN · netto", with group
    /// separators from the current culture. A null price gives the fixed unknown-price text.
    /// </summary>
    public string PriceText => Price is { } price
        ? $"{price:N0} {Currency}" + (PriceKind == "gross" ? "" : " · " + (PriceKind == "unknown" ? "cena niepotwierdzona" : PriceKind == "net" ? "netto" : PriceKind))
        : "Cena nieznana";
    public decimal? Power { get; set; }
    public decimal? Capacity { get; set; }
    public decimal? Mileage { get; set; }
    public string? Body { get; set; }
    public string? Gearbox { get; set; }
    public string? Fuel { get; set; }
    public bool? Damaged { get; set; }
    public string? Vin { get; set; }
    public string? City { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string AvailabilityReason { get; set; } = "";
    /// <summary>
    /// Uses the current culture. Mileage 120000, Power 150, Capacity 1998 and no year give "? ·
    /// 120,000 km · 150 KM · 1998 cm³".
    /// </summary>
    public string Parameters => $"{YearText} · {Mileage?.ToString("N0") ?? "?"} km · {Power?.ToString("0.#") ?? "?"} KM · {Capacity?.ToString() ?? "?"} cm³";
    /// <summary>
    /// Each new instance gets a fresh 32-character hex id unless a value is assigned.
    /// </summary>
    public string VehicleId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset? Published { get; set; }
    public DateTimeOffset FirstSeen { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public DateTimeOffset? DetailsFetchedAt { get; set; }
    public DateTimeOffset? VinCheckedAt { get; set; }
    public DateTimeOffset? AvailabilityCheckedAt { get; set; }
    public DateTimeOffset? FirstMissingAt { get; set; }
    public int MissingChecks { get; set; }
    public DateTimeOffset? InactiveAt { get; set; }
    public bool ManualIdentity { get; set; }
    public DuplicateEvidence GroupingEvidence { get; set; }
    public bool Favorite { get; set; }
    public bool Hidden { get; set; }
    public bool Read { get; set; }
    public bool PriceChangedSinceRead { get; set; }
}
