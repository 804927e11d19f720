/*
 * Provides shared parsing helpers for portal adapters. They load HTML, read JSON-LD blocks, check
 * that listing links stay on the expected host, pull ids out of URL paths, and copy labelled
 * attribute lists onto a Listing. PortalException carries an optional retry delay, status code and
 * response URL with its message.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace AutoSearcher.Core;

public static class PortalParsing
{
    public static HtmlDocument Document(string html)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        return document;
    }

    /// <summary>
    /// A null node gives an empty string. Entities are decoded after taking the inner text, and the
    /// result is trimmed.
    /// </summary>
    public static string Text(HtmlNode? node) =>
        WebUtility.HtmlDecode(node?.InnerText ?? "").Trim();

    public static IEnumerable<JsonNode> JsonLd(HtmlDocument doc)
    {
        // HtmlAgilityPack returns null when nothing matches, hence the empty fallback.
        var scripts = doc.DocumentNode.SelectNodes("//script[@type='application/ld+json']");
        foreach (var script in scripts ?? Enumerable.Empty<HtmlNode>())
        {
            JsonNode? value;
            // A malformed script block is skipped and the remaining blocks are still read.
            try { value = JsonNode.Parse(script.InnerText); }
            catch (JsonException) { continue; }
            foreach (var item in Expand(value)) yield return item;
        }
    }

    internal static IEnumerable<JsonNode> Expand(JsonNode? value)
    {
        if (value is JsonArray array)
            foreach (var item in array)
                foreach (var expanded in Expand(item)) yield return expanded;
        else if (value is JsonObject obj)
        {
            yield return obj;
            if (obj["@graph"] is JsonArray graph)
                foreach (var item in Expand(graph)) yield return item;
        }
    }

    public static bool HasType(JsonNode node, params string[] types)
    {
        // @type may be one string or an array; a single value is read through Nodes.S and compared
        // with the accepted types.
        if (node["@type"] is not JsonArray values) return types.Contains(Nodes.S(node, "@type"));
        return values.Any(n => n is JsonValue v && v.TryGetValue<string>(out var value) && types.Contains(value));
    }

    public static string Url(string text, string host)
    {
        // Only absolute http or https URLs on exactly the given host, on the default port and
        // without user info are accepted; anything else throws.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") ||
            uri.Host != host || !uri.IsDefaultPort || uri.UserInfo.Length > 0)
            throw new PortalException("Nieprawidłowy link ogłoszenia w odpowiedzi portalu.");
        return Normalize.CanonicalUrl(uri.AbsoluteUri);
    }

    public static string Id(string url, string pattern)
    {
        // The pattern is matched against the path only, and its first capture group must hold the
        // id.
        var match = Regex.Match(new Uri(url).AbsolutePath, pattern);
        if (!match.Success) throw new PortalException("Nieznany format identyfikatora ogłoszenia.");
        return match.Groups[1].Value;
    }

    /// <summary>
    /// Matching is done on the Normalize.Text result; any other value gives null.
    /// </summary>
    public static bool? YesNo(string? text) => Normalize.Text(text) switch
    {
        "1" or "tak" or "true" => true,
        "0" or "nie" or "false" => false,
        _ => null
    };

    public static void PriceWarnings(Listing l, string? text)
    {
        var value = Normalize.Text(text);
        // Financing words are checked first, so text containing both "raty" and "netto" gets the
        // financing label. Text matching neither leaves PriceKind unchanged.
        if (Regex.IsMatch(value, @"\b(cesja|odstepne|rata|raty|zaliczka|miesiecznie)\b"))
            l.PriceKind = "finansowanie / do weryfikacji";
        else if (Regex.IsMatch(value, @"\bnetto\b"))
            l.PriceKind = "net";
    }

    public static Dictionary<string, string> Attributes(HtmlDocument doc)
    {
        var result = new Dictionary<string, string>();
        // Each li with a span label and a strong or b value becomes one pair; if a label repeats,
        // the later one wins.
        var nodes = doc.DocumentNode.SelectNodes("//li[span and (strong or b)]");
        foreach (var node in nodes ?? Enumerable.Empty<HtmlNode>())
        {
            var key = Normalize.Text(Text(node.SelectSingleNode("./span")));
            var value = Text(node.SelectSingleNode("./strong|./b"));
            if (key.Length > 0 && value.Length > 0) result[key] = value;
        }
        return result;
    }

    public static void ApplyAttributes(Listing l, Dictionary<string, string> a)
    {
        // Returns the first non-blank value among the given keys, in the order they are listed.
        string? Pick(params string[] keys) => keys.Select(k => a.GetValueOrDefault(k))
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        // Each field keeps its current value when the attribute is missing or normalizes to null.
        l.Make = Pick("marka") ?? l.Make;
        l.Model = Pick("model") ?? l.Model;
        l.Year = Normalize.Number(Pick("rok produkcji")) ?? l.Year;
        l.Mileage = Normalize.Number(Pick("przebieg")) ?? l.Mileage;
        l.Capacity = Normalize.Number(Pick("pojemnosc silnika", "pojemnosc silnika cm3")) ?? l.Capacity;
        l.Power = Normalize.Number(Pick("moc", "moc silnika")) ?? l.Power;
        l.Gearbox = Normalize.Gearbox(Pick("skrzynia biegow")) ?? l.Gearbox;
        l.Fuel = Normalize.Fuel(Pick("paliwo", "rodzaj paliwa")) ?? l.Fuel;
        l.Body = Normalize.Body(Pick("typ nadwozia", "rodzaj nadwozia", "nadwozie")) ?? l.Body;
        l.Vin = Normalize.Vin(Pick("numer vin", "vin")) ?? l.Vin;
        // Any state text other than the two known ones leaves Damaged unchanged.
        l.Damaged = Normalize.Text(Pick("stan techniczny")) switch
        {
            "uszkodzony" => true,
            "nieuszkodzony" => false,
            _ => l.Damaged
        };
    }
}

public sealed class PortalException : Exception
{
    /// <summary>
    /// Retry delay, status code and response URL are optional and default to null.
    /// </summary>
    public PortalException(string message, TimeSpan? retryAfter = null,
        int? statusCode = null, string? responseUrl = null) : base(message)
    {
        RetryAfter = retryAfter;
        StatusCode = statusCode;
        ResponseUrl = responseUrl;
    }

    public TimeSpan? RetryAfter { get; }
    public int? StatusCode { get; }
    public string? ResponseUrl { get; }
}

public sealed class PortalSetupException(string message) : Exception(message);
