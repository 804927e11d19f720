/*
 * Holds the user's settings, the per-source scan state and the fixed list of portals. AppSettings
 * carries defaults that pass Validate, so a fresh instance is valid until edited. Validate guards
 * the ranges and IsQuiet reads the quiet hours. PortalCatalog decides whether a source may be
 * scanned by checking the portal name against AppSettings.AuthorizedSources.
 */
namespace AutoSearcher.Core;

public sealed class AppSettings
{
    public bool FirstRun { get; set; } = true;
    public bool Paused { get; set; }
    /// <summary>
    /// The default of 30 is the lowest value Validate accepts, which allows 30 to 1440 minutes (one
    /// day).
    /// </summary>
    public int IntervalMinutes { get; set; } = 30;
    public int MaxPages { get; set; } = 3;
    public decimal PriceThreshold { get; set; }
    public bool ThresholdPercent { get; set; }
    public bool PriceIncreases { get; set; }
    public bool NotifyEmpty { get; set; }
    public bool QuietEnabled { get; set; }
    public int QuietFrom { get; set; } = 22;
    public int QuietTo { get; set; } = 7;
    /// <summary>
    /// Entries are compared with portal names by exact, case-sensitive equality in CanScan. With
    /// the default empty array, only portals that need no permission can be scanned.
    /// </summary>
    public string[] AuthorizedSources { get; set; } = [];
    public bool OnlyNewOffers { get; set; }
    public bool ShowPhotoPreview { get; set; }
    public bool RevealListingVin { get; set; }
    public bool CheckInactiveOffers { get; set; }
    /// <summary>
    /// Checks run in order and the first failure throws an ArgumentException with a Polish message
    /// for the user. AuthorizedSources and the boolean flags are not checked.
    /// </summary>
    public void Validate()
    {
        if (IntervalMinutes is < 30 or > 1440) throw new ArgumentException("Odstęp sprawdzania musi wynosić od 30 do 1440 minut.");
        if (MaxPages is < 1 or > 10) throw new ArgumentException("Limit stron musi wynosić od 1 do 10.");
        if (PriceThreshold < 0) throw new ArgumentException("Minimalna zmiana ceny nie może być ujemna.");
        // The hours are validated even when QuietEnabled is false, so a stored 24 fails Validate
        // even with quiet hours off.
        if (QuietFrom is < 0 or > 23 || QuietTo is < 0 or > 23) throw new ArgumentException("Godziny ciszy muszą mieścić się w zakresie 0–23.");
    }
    /// <summary>
    /// The hours run from QuietFrom up to, not including, QuietTo, across midnight when From is
    /// later: 22–7 is quiet at 23:00 and 6:59, not at 7:00. Equal hours mean the whole day.
    /// </summary>
    public bool IsQuiet(DateTime now) => QuietEnabled && (QuietFrom == QuietTo
        || (QuietFrom < QuietTo ? now.Hour >= QuietFrom && now.Hour < QuietTo : now.Hour >= QuietFrom || now.Hour < QuietTo));
}

/// <summary>
/// Scan state of one profile on one portal ("{profileId}:{portal}"), or of a whole portal
/// ("portal:{portal}").
/// </summary>
public sealed class SourceState
{
    public string Key { get; set; } = "";
    public bool Initialized { get; set; }
    public int Failures { get; set; }
    public bool ConfigurationRequired { get; set; }
    public bool LocalSetupFailure { get; set; }
    public DateTimeOffset NextTry { get; set; }
    public DateTimeOffset? LastScanAt { get; set; }
    public DateTimeOffset? LastSuccess { get; set; }
    public string Status { get; set; } = "";
    public int RecoveryVersion { get; set; }
}

public sealed record PortalInfo(string Name, string Url, string Explanation, string State);
public static class PortalCatalog
{
    /// <summary>
    /// The State text of each entry is display text only. The four entries marked as needing
    /// consent match the names hard-coded in RequiresPermission, so a new portal that needs consent
    /// must be added in both places.
    /// </summary>
    public static IReadOnlyList<PortalInfo> All { get; } =
    [
        new("OTOMOTO", "https://www.otomoto.pl/osobowe", "Publiczne wyniki wyszukiwania i szczegóły ofert, z poszanowaniem robots.txt.", "Dostępny"),
        new("OLX", "https://www.olx.pl/motoryzacja/samochody/", "Odczyt przez przeglądarkę po włączeniu w Ustawieniach przez osobę z uprawnionym dostępem.", "Wymaga zgody w Ustawieniach"),
        new("Autoplac", "https://autoplac.pl/oferty/samochody-osobowe", "Publiczne wyniki wyszukiwania i szczegóły ofert, z poszanowaniem robots.txt.", "Dostępny"),
        new("Gratka", "https://motogratka.pl/motoryzacja/osobowe", "Wymaga zgody portalu; włącz adapter w Ustawieniach.", "Wymaga zgody w Ustawieniach"),
        new("Sprzedajemy", "https://sprzedajemy.pl/motoryzacja/samochody-osobowe", "Wymaga pisemnej zgody portalu; włącz adapter w Ustawieniach.", "Wymaga zgody w Ustawieniach"),
        new("Marketplace", "https://www.facebook.com/marketplace/category/cars/", "Karty wyników przez przeglądarkę, z niepełnymi parametrami; wymaga zgody Meta i włączenia w Ustawieniach.", "Wymaga zgody w Ustawieniach"),
    ];
    /// <summary>
    /// Only these four exact names need permission. Any other name, including an unknown or
    /// differently cased one, is treated as freely scannable.
    /// </summary>
    public static bool RequiresPermission(string source) => source is "OLX" or "Gratka" or "Sprzedajemy" or "Marketplace";
    /// <summary>
    /// For example, OTOMOTO is always scannable, Gratka with an empty AuthorizedSources is not, and
    /// OLX is once "OLX" is listed.
    /// </summary>
    public static bool CanScan(string source, AppSettings settings) => !RequiresPermission(source) || settings.AuthorizedSources.Contains(source);
}
