/*
 * Turns raw image references from portal pages or JSON into absolute HTTPS URLs, returning null
 * for anything else. Url does all validation, and First, Card and Detail only choose which
 * candidate string to hand it.
 */
using HtmlAgilityPack;
using System.Net;
using System.Text.Json.Nodes;

namespace AutoSearcher.Core;

/// <summary>Accepts only HTTPS image URLs from recognised portal CDNs.</summary>
public static class ListingPhoto
{
    public static string? Url(string? value)
    {
        value = WebUtility.HtmlDecode(value)?.Trim();
        // Protocol-relative references such as "//host/a.jpg" become HTTPS.
        if (value?.StartsWith("//") == true) value = "https:" + value;
        // Non-HTTPS schemes, explicit non-default ports and embedded credentials are rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length > 0) return null;
        // The host must equal a listed domain or be a subdomain of it.
        return new[]
        { "autoplac.pl", "olxcdn.com", "cdngr.pl", "img-sprzedajemy.pl", "fbcdn.net", "scontent.xx.fbcdn.net" }
            .Any(h => uri.Host == h || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase))
            ? uri.AbsoluteUri : null;
    }

    public static string? First(JsonNode? node)
    {
        // For an array only the first element is tried, so an empty array yields null.
        if (node is JsonArray array) return First(array.FirstOrDefault());
        return node is JsonObject obj
            ? Url(Nodes.S(obj, "webpMiniatureUrl") ?? Nodes.S(obj, "miniatureUrl") ??
                Nodes.S(obj, "url") ?? Nodes.S(obj, "webpUrl") ?? Nodes.S(obj, "contentUrl"))
            : Url(node?.ToString());
    }

    /// <summary>Reads only an image already delivered within a listing card.</summary>
    public static string? Card(HtmlNode node)
    {
        var image = node.SelectSingleNode(".//img");
        // Tried in order, and the first one that passes Url wins.
        return Url(node.GetAttributeValue("data-preview-image", "")) ??
            Url(image?.GetAttributeValue("src", "")) ??
            Url(image?.GetAttributeValue("data-src", ""));
    }

    /// <summary>Reads the page's social-preview image from its HTML.</summary>
    public static string? Detail(HtmlDocument doc)
    {
        var meta = doc.DocumentNode.SelectSingleNode("//meta[@property='og:image']");
        return Url(meta?.GetAttributeValue("content", ""));
    }
}
