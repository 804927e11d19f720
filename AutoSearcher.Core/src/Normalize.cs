using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AutoSearcher.Core;

/// <summary>
/// Portal values brought to one form. Gearbox, Fuel and Body give the labels the profile form
/// offers, or null for a value they do not know.
/// </summary>
public static class Normalize
{
    /// <summary>
    /// Lower case without Polish diacritics, with every run of other characters folded to one
    /// space: "Mercedes-Benz  Klasa C" gives "mercedes benz klasa c".
    /// </summary>
    public static string Text(string? value)
    {
        var text = new StringBuilder();
        foreach (char c in (value ?? "").ToLowerInvariant().Replace('ł', 'l').Normalize(NormalizationForm.FormD))
            if (char.IsLetterOrDigit(c)) text.Append(c);
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) text.Append(' ');
        return Regex.Replace(text.ToString(), " +", " ").Trim();
    }

    /// <summary>
    /// The first number in the text. Spaces group thousands and a comma or dot marks decimals:
    /// "120 000 km" gives 120000, "1 499 cm3" gives 1499 and "51,25" gives 51.25.
    /// </summary>
    public static decimal? Number(string? value)
    {
        var match = Regex.Match(value ?? "", @"-?\d+(?:[ \u00A0\u202F]\d{3})*(?:[.,]\d+)?");
        return match.Success && decimal.TryParse(Regex.Replace(match.Value, @"[ \u00A0\u202F]", "").Replace(',', '.'),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>Upper-case 17-character VIN without I, O and Q, or null.</summary>
    public static string? Vin(string? value)
    {
        var vin = (value ?? "").Trim().ToUpperInvariant();
        return Regex.IsMatch(vin, "^[A-HJ-NPR-Z0-9]{17}$") ? vin : null;
    }

    /// <summary>The address without query and fragment; throws UriFormatException when malformed.</summary>
    public static string CanonicalUrl(string url) => new Uri(url).GetLeftPart(UriPartial.Path);

    public static string? Gearbox(string? value) => Text(value) switch
    {
        var v when v.Contains("manual") => "Manualna",
        var v when Regex.IsMatch(v, "autom|cvt|dsg|bezstop") => "Automatyczna",
        _ => null
    };

    public static string? Fuel(string? value) => Text(value) switch
    {
        var v when Regex.IsMatch(v, "lpg|cng|gaz") => "Benzyna + LPG",
        var v when Regex.IsMatch(v, "plug ?in|phev") => "Hybryda Plug-in",
        var v when v.Contains("hybr") => "Hybryda",
        var v when Regex.IsMatch(v, "diesel|naped") && !v.Contains("elektr") || v.Contains("olej") => "Diesel",
        var v when v.Contains("elektr") || v.Contains("electric") => "Elektryczny",
        var v when Regex.IsMatch(v, "benzyn|petrol|gasoline") => "Benzyna",
        _ => null
    };

    public static string? Body(string? value) => Text(value) switch
    {
        var v when Regex.IsMatch(v, "kombi|wagon|estate") => "Kombi",
        var v when Regex.IsMatch(v, "hatchback|kompakt|compact") => "Hatchback",
        var v when Regex.IsMatch(v, "suv|teren|crossover|off road") => "SUV",
        var v when Regex.IsMatch(v, "sedan|limuzyna|saloon") => "Sedan",
        var v when Regex.IsMatch(v, "minivan|van|mpv") => "Minivan",
        var v when Regex.IsMatch(v, "coupe|sport") => "Coupe",
        var v when Regex.IsMatch(v, "kabriolet|cabrio|convertible|roadster") => "Kabriolet",
        _ => null
    };
}
