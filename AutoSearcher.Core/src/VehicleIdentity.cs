using System.Text.RegularExpressions;

namespace AutoSearcher.Core;

public static class VehicleIdentity
{
    public static bool TitleMentions(string title, string requested)
    {
        string value = Normalize.Text(title);
        // Marketplace tiles often append a comparison with the car the seller wants in exchange.
        // Matching there would make BMW 1 Series untrustworthy for every BMW search.
        value = Regex.Split(value, @"\b(?:zamiana|zamienie|zamienie na|zamiana na|jak|porownanie|exchange|swap|similar to)\b")[0];
        var words = Normalize.Text(requested).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        // Words may be joined with or without spaces. The lookarounds stop a match inside a longer
        // token, so "a3" does not match "a35".
        string pattern = @"(?<![a-z0-9])" + string.Join(@"\s*", words.Select(Regex.Escape)) + @"(?![a-z0-9])";
        return Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant);
    }

    public static decimal? TitleModelYear(string title)
    {
        // A year is read only at the start of the trimmed title. Years after next UTC year are
        // rejected.
        var match = Regex.Match(title.Trim(), @"^(?<year>(?:19|20)\d{2})\b");
        return match.Success && int.TryParse(match.Groups["year"].Value, out int year) && year <= DateTime.UtcNow.Year + 1 ? year : null;
    }
}
