/*
 * Reads named JSON properties as text, number or boolean; S and B give null when the node or
 * property is missing. Script parses the JSON in the HTML script element with a given id and
 * throws PortalException when the element is absent or its text parses to JSON null.
 */
using HtmlAgilityPack;
using System.Text.Json.Nodes;

namespace AutoSearcher.Core;

public static class Nodes
{
    public static string? S(this JsonNode? n, string name) => n? [name]?.ToString();
    public static decimal? N(this JsonNode? n, string name) => Normalize.Number(n.S(name));
    public static bool? B(this JsonNode? n, string name) => bool.TryParse(n.S(name), out var b) ? b : null;
    public static JsonNode Script(string html, string id)
    {
        var doc = new HtmlDocument(); doc.LoadHtml(html);
        var s = doc.DocumentNode.SelectSingleNode("//script[@id='" + id + "']") ?? throw new PortalException("Zmienił się format strony lub portal wyświetla weryfikację. Nie uznajemy tego za brak ofert.");
        return JsonNode.Parse(s.InnerText) ?? throw new PortalException("Brak danych w odpowiedzi portalu.");
    }
}
