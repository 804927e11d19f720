/*
 * Builds a full Listing from a Marketplace detail page, starting from the card's values and
 * overwriting them with what the page's marked block shows. Parse checks the page belongs to the
 * card, reads the title and the text block line by line, looks values up by label with the local
 * Value helper, and converts mileage, power and capacity with Measure. It finishes with price
 * warnings over the whole text and hands the result to DetailCache.Read.
 */
using HtmlAgilityPack;
using System.Net;
using System.Text.RegularExpressions;

namespace AutoSearcher.Core;

/// <summary>Reads the Marketplace detail's vehicle details.</summary>
public static class MarketplaceDetails
{
    public static Listing Parse(BrowserDocument page, Listing card)
    {
        // Throws when the page's ID differs from the card's SourceId, so details are never merged
        // into another listing.
        if (BrowserUrls.Id(BrowserUrls.Validate(page.Url,
            "Marketplace", false).AbsoluteUri, "Marketplace") !=
            card.SourceId)
            throw new InvalidDataException("Marketplace: szczegóły dotyczą innego ogłoszenia.");
        var root = PortalParsing.Document(page.Html).DocumentNode
            .SelectSingleNode("//*[@data-fenlaren-marketplace-detail='1']");
        var title = PortalParsing.Text(root?.SelectSingleNode(".//h1"));
        var info = root?.SelectSingleNode(".//pre");
        if (title.Length == 0 || info is null)
            throw new InvalidDataException("Marketplace: brak czytelnych szczegółów pojazdu.");
        var listing = Json.Copy(card);
        listing.Title = title;
        var decoded = WebUtility.HtmlDecode(info.InnerText)
            .Replace('\u00A0', ' ').Replace('\u202F', ' ');
        var lines = decoded.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        // The price is read only when the first line repeats the title, taking the line directly
        // after it.
        if (lines.Length > 1 && lines[0] == title)
        {
            var (price, currency) = BrowserUrls.Price(lines[1]);
            if (price is { } visiblePrice)
            {
                // A price or currency that differs from the card's marks the price kind unknown.
                if (listing.Price != visiblePrice || listing.Currency != currency)
                    listing.PriceKind = "unknown";
                listing.Price = visiblePrice;
                listing.Currency = currency;
            }
        }

        // Labels are regex alternatives; the first line from the top wins, either "Przebieg: 120
        // 000 km" giving the rest, "Rok 2015" with a digit after a space, or a line holding only
        // the label, giving the following line.
        string? Value(params string[] labels)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                var sameLine = Regex.Match(
                    lines[i], "^(?:" + string.Join("|", labels) + ")(?:\\s*[:：.–-]\\s*|\\s+(?=\\d))(.+)$",
                    RegexOptions.IgnoreCase);
                if (sameLine.Success) return sameLine.Groups[1].Value.Trim();
                if (Regex.IsMatch(lines[i], "^(?:" + string.Join("|", labels) + ")$",
                    RegexOptions.IgnoreCase) && i + 1 < lines.Length) return lines[i + 1];
            }
            return null;
        }

        // Accepts forms like "2015" or "2015 r." up to next year; anything else is null.
        static decimal? Year(string? s) => s is not null &&
            Regex.IsMatch(s, @"^(?:19|20)\d{2}(?:\s*r(?:ok)?\.?)?$", RegexOptions.IgnoreCase) &&
            Normalize.Number(s) is { } y && y <= DateTime.UtcNow.Year + 1 ? y : null;
        listing.Year = Year(Value("rok produkcji", "data produkcji", "production year", "year of manufacture"));
        // Falls back to a year opening the title, as in "2018 Corolla"; with none, the empty match
        // yields null.
        listing.ModelYear = Year(Value("rok", "rocznik", "rok modelowy", "year", "model year")) ??
            Year(Regex.Match(title, @"^(?:19|20)\d{2}\b").Value);
        listing.Make = Value("marka", "make", "brand");
        listing.Model = Value("model");
        listing.Mileage = Measure(Value("przebieg", "mileage", "odometer"), "distance");
        listing.Power = Measure(Value("moc(?: silnika)?", "power", "engine power", "horsepower"), "power");
        listing.Capacity = Measure(Value("pojemność(?: silnika)?", "pojemnosc(?: silnika)?",
            "engine (?:size|capacity)", "displacement"), "capacity");
        listing.Gearbox = Normalize.Gearbox(Value("skrzynia(?: biegów| biegow)?", "transmission", "gearbox"));
        // "Driven 120,000 km" lines fill mileage only when no labelled value was found, but
        // transmission lines overwrite any labelled gearbox.
        foreach (var line in lines)
        {
            if (Regex.IsMatch(line, @"^(?:driven|przejechane|przejechano)\b",
                RegexOptions.IgnoreCase)) listing.Mileage ??=
                Measure(Regex.Replace(line, @"^\S+\s*", ""), "distance");
            if (Regex.IsMatch(line, "^(?:automatic|manual) transmission$",
                RegexOptions.IgnoreCase))
                listing.Gearbox = Normalize.Gearbox(line.Split(' ')[0]);
            if (Regex.IsMatch(line,
                "^(?:automatyczna|manualna) skrzynia biegów$",
                RegexOptions.IgnoreCase))
                listing.Gearbox = Normalize.Gearbox(line);
        }
        listing.Fuel = Normalize.Fuel(Value("paliwo", "rodzaj paliwa", "fuel(?: type)?"));
        listing.Body = Normalize.Body(Value("nadwozie", "typ nadwozia", "rodzaj nadwozia", "body(?: style| type)?"));
        listing.Vin = Normalize.Vin(Value("vin", "numer vin"));
        // Values other than yes or no in either language leave the damage flag null.
        listing.Damaged = Normalize.Text(Value("uszkodzony", "damaged")) switch
        { "tak" or "yes" => true, "nie" or "no" => false, _ => null };
        PortalParsing.PriceWarnings(listing, decoded);
        return DetailCache.Read(listing);
    }

    /// <summary>
    /// Returns null for a missing unit, a unit of the wrong kind, an unparsable number or a value
    /// outside the range for the kind.
    /// </summary>
    internal static decimal? Measure(string? s, string kind)
    {
        if (s is null) return null;
        var m = Regex.Match(
            s.Trim(),
            @"^(?<n>\d+(?:[ .,]\d+)*)(?:\s*(?<scale>ty[sś]\.?|k|thousand))?\s*(?<unit>km|kilometrów|kilometrow|miles?|mi|mil|KM|PS|hp|bhp|kW|cm³|cm3|cc|ccm|l|litry|litres?)?\s*$",
            RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        string raw = m.Groups["n"].Value.Replace(" ", ""); bool scale = m.Groups["scale"].Success;
        // Without a scale, separators before exactly three digits are thousands marks: "120.000
        // km" becomes 120000, while "1,5 tys. km" keeps its decimal and gives 1500.
        if (kind == "distance" && !scale)
            raw = Regex.Replace(raw, @"[.,](?=\d{3}(?:[.,]|$))", "");
        raw = raw.Replace(',', '.');
        if (!decimal.TryParse(raw, System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var n)) return null;
        if (scale) n *= 1000m;
        var unit = m.Groups["unit"].Value.ToLowerInvariant();
        if (kind == "distance")
        {
            // Miles convert to whole kilometres: 100 mi gives 161.
            if (unit is "mile" or "miles" or "mi" or "mil") n = decimal.Round(n * 1.609344m);
            else if (unit is not ("km" or "kilometrów" or "kilometrow")) return null;
            return n is >= 0 and <= 3_000_000m ? n : null;
        }
        if (kind == "power")
        {
            // Converted to one decimal: 100 kW gives 136.0 and 100 hp gives 101.4; KM and PS
            // values pass unchanged.
            if (unit == "kw") n = decimal.Round(n * 1.359621617m, 1);
            else if (unit is "hp" or "bhp") n = decimal.Round(n * 1.013869665m, 1);
            else if (unit is not ("km" or "ps" or "hp" or "bhp")) return null;
            return n is > 0 and <= 3000m ? n : null;
        }
        // Litres become cubic centimetres, so "1.6 l" gives 1600, and the result must lie between
        // 50 and 20000.
        if (unit is "l" or "litry" or "litre" or "litres") n *= 1000m;
        else if (unit is not ("cm³" or "cm3" or "cc" or "ccm")) return null;
        return n is >= 50 and <= 20_000m ? n : null;
    }
}
