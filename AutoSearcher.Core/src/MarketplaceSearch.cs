/*
 * Turns a saved search profile into the parameters of an automatic Marketplace category search.
 * From first calls ConfigurationError and throws its message as a PortalException, so callers can
 * call ConfigurationError alone to show the problem without an exception. From then maps the body,
 * make, model, radius and price filters onto the record's fields.
 */
using System.Globalization;

namespace AutoSearcher.Core;

/// Wyłącznie pierwsze strony automatycznego wyszukiwania z profilu
/// (lokalizacja, promień, cena i nazwa modelu). Własny URL pozostaje zaawansowaną obejściem.
public sealed record MarketplaceSearch(
    string City,
    decimal RadiusKm,
    string Category,
    decimal? MinPrice,
    decimal? MaxPrice,
    string Query = "")
{
    /// <summary>
    /// Only Category goes into this address, e.g. "suvs" gives ".../category/suvs/". City, radius,
    /// prices and query are not part of it.
    /// </summary>
    public Uri StartUrl => new("https://www.facebook.com/marketplace/category/" + Category + "/");

    /// URL zapisany w profilu ma pierwszeństwo; inaczej potrzebna jest miejscowość i promień do 500 km.
    public static string? ConfigurationError(SearchProfile p)
    {
        const int MaximumMarketplaceRadiusKm = 500;
        // A saved URL skips every further check, including the radius limit.
        if (!string.IsNullOrWhiteSpace(p.MarketplaceSearchUrl)) return null;
        if (string.IsNullOrWhiteSpace(p.City))
            return "Marketplace: wybierz miejscowość w profilu. Wyszukiwanie przygotuję automatycznie; adres nie jest potrzebny.";
        // A null radius compares false here and passes.
        if (p.RadiusKm > MaximumMarketplaceRadiusKm)
            return "Marketplace: automatyczne wyszukiwanie obsługuje promień do 500 km. Zmniejsz go w profilu lub podaj własny adres w opcjach zaawansowanych.";
        return null;
    }

    public static MarketplaceSearch From(SearchProfile p)
    {
        var config = ConfigurationError(p);
        if (config is not null) throw new PortalException(config);
        // A specific category is used only when exactly one body is chosen. ["SUV"] gives "suvs",
        // while ["SUV","Kombi"], no bodies or an unmapped name give "cars".
        var category = p.Bodies.Length == 1
            ? p.Bodies[0] switch
            {
                "Kombi" => "wagons", "Hatchback" => "hatchbacks", "SUV" => "suvs",
                "Sedan" => "sedans", "Minivan" => "minivans", "Coupe" => "coupes",
                "Kabriolet" => "convertibles", _ => "cars"
            }
            : "cars";
        // Empty parts are dropped so no stray space appears, e.g. " Audi " and "" give "Audi".
        var term = string.Join(" ", new[] { p.Make.Trim(), p.Model.Trim() }
            .Where(static s => s.Length > 0));
        // A missing radius becomes 1. Prices are rounded outward, e.g. 10000.5–20000.2 becomes
        // 10000–20001, so the search is never narrower than the profile.
        return new MarketplaceSearch(
            p.City.Trim(), p.RadiusKm ?? 1, category,
            p.Price.Min is { } minimum ? decimal.Floor(minimum) : null,
            p.Price.Max is { } maximum ? decimal.Ceiling(maximum) : null,
            term);
    }

    /// <summary>
    /// The radius is formatted with the invariant culture, so it always uses "." as the decimal
    /// point.
    /// </summary>
    public string Scope =>
        City + ", promień profilu " + RadiusKm.ToString(CultureInfo.InvariantCulture) + " km; " +
        (Query.Length > 0 ? "szukam „" + Query + "”; nadwozie sprawdzane lokalnie" : "kategoria z profilu") + "; cena z profilu";
}
