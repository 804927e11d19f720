/*
 * Chooses which stored listings of one portal get their detail page rechecked, and reads the two
 * facts a recheck looks for: one unambiguous VIN and an explicit ended-offer notice. Candidates
 * only filters and ranks listings, while ReadVin and HasEndedNotice each parse a fetched page's
 * HTML on their own, so neither depends on the other having run.
 */
using HtmlAgilityPack;
using System.Net;
using System.Text.RegularExpressions;

namespace AutoSearcher.Core;

/// <summary>Selects only detail pages that can still change search results.</summary>
public static class ListingMaintenance
{
    /// <summary>
    /// Caps how many listings one Candidates call returns for a source.
    /// </summary>
    public const int PerSourceLimit = 6;

    public static List<Listing> Candidates(
        IEnumerable<Listing> listings, SearchProfile profile, string source,
        AppSettings settings, DateTimeOffset now)
    {
        // A check is due when it never ran or ran 24 hours or more before now, so an 8-hour-old
        // check is not due.
        bool Stale(DateTimeOffset? at) =>
            at is null || now - at.Value >= TimeSpan.FromHours(24);
        // Both checks must be due, so a recent VIN check keeps a listing out even if its
        // availability check is old.
        var eligible = listings
            .Where(l => l.Source == source && !l.Hidden &&
                Matcher.Evaluate(profile, l).Kind != MatchKind.Rejected &&
                Stale(l.VinCheckedAt) && Stale(l.AvailabilityCheckedAt))
            .ToArray();
        // A null check time sorts as the earliest date, so never-checked listings come first; ties
        // go to the listing seen longest ago.
        var availability = eligible
            .Where(l => settings.CheckInactiveOffers && Stale(l.AvailabilityCheckedAt))
            .OrderBy(l => l.AvailabilityCheckedAt ?? DateTimeOffset.MinValue)
            .ThenBy(l => l.LastSeen).ToArray();
        // Skips listings already marked inactive or holding a VIN that Normalize.Vin accepts; ties
        // favour the most recently seen listing.
        var vins = eligible.Where(l =>
                settings.RevealListingVin && l.InactiveAt is null &&
                Normalize.Vin(l.Vin) is null && Stale(l.VinCheckedAt))
            .OrderBy(l => l.VinCheckedAt ?? DateTimeOffset.MinValue)
            .ThenByDescending(l => l.LastSeen).ToArray();
        // Interleaves the two lists by position and keeps each key's first occurrence, so
        // availability [A,B] and VINs [B,C] give A,B,C before the cap.
        return Enumerable.Range(0, Math.Max(availability.Length, vins.Length))
            .SelectMany(i => new[] { availability.ElementAtOrDefault(i), vins.ElementAtOrDefault(i) })
            .OfType<Listing>().DistinctBy(l => l.Key).Take(PerSourceLimit).ToList();
    }

    public static bool SameUrl(string left, string right)
    {
        // A URL that cannot be parsed counts as different instead of throwing.
        try { return Normalize.CanonicalUrl(left) == Normalize.CanonicalUrl(right); }
        catch (UriFormatException) { return false; }
    }

    public static string? ReadVin(BrowserDocument page)
    {
        var nodes = PortalParsing.Document(page.Html).DocumentNode.SelectNodes(
            "//*[@data-fenlaren-vin='1' or @data-testid='advert-vin' or @data-testid='vin' or " +
            "@data-testid='ad-parameters-container' or @data-testid='ad_description' or " +
            "@data-testid='advert-description' or @data-fenlaren-marketplace-detail='1']");
        var values = new HashSet<string>();
        foreach (var node in nodes ?? Enumerable.Empty<HtmlNode>())
        {
            var text = WebUtility.HtmlDecode(node.InnerText).ToUpperInvariant();
            // VIN-specific elements accept any bounded 17-character run, while descriptions and
            // parameter blocks need a preceding "VIN" label.
            bool exact = node.GetAttributeValue("data-testid", "") is "advert-vin" or "vin" ||
                node.GetAttributeValue("data-fenlaren-vin", "") == "1";
            foreach (Match m in Regex.Matches(text, exact
                ? @"(?<![A-Z0-9])[A-HJ-NPR-Z0-9]{17}(?![A-Z0-9])"
                : @"\bVIN\s*[:\-–]?\s*([A-HJ-NPR-Z0-9]{17})(?![A-Z0-9])"))
                if (Normalize.Vin(exact ? m.Value : m.Groups[1].Value) is { } vin) values.Add(vin);
        }
        // Zero VINs or two different ones both yield null, so conflicting text never picks one.
        return values.Count == 1 ? values.Single() : null;
    }

    /// <summary>Detects an explicit unavailable-offer notice, ignoring hidden tabs and scripts.</summary>
    public static bool HasEndedNotice(BrowserDocument page)
    {
        var nodes = PortalParsing.Document(page.Html).DocumentNode.SelectNodes(
            "//h1|//*[@data-fenlaren-ended='1']");
        // A match counts only if neither the node nor any ancestor is hidden by attribute,
        // aria-hidden or inline style, and its whole normalized text equals a listed phrase, so a
        // longer heading that merely contains one is ignored.
        return (nodes ?? Enumerable.Empty<HtmlNode>()).Where(n => !n.AncestorsAndSelf().Any(a =>
                a.Attributes["hidden"] is not null || a.GetAttributeValue("aria-hidden", "") == "true" ||
                Regex.IsMatch(a.GetAttributeValue("style", ""), "display\\s*:\\s*none|visibility\\s*:\\s*hidden", RegexOptions.IgnoreCase)))
            .Any(n => Normalize.Text(n.InnerText) switch
            {
                "ogloszenie nie jest juz dostepne" or "to ogloszenie nie jest juz dostepne" or
                "this listing is no longer available" or "ogloszenie zostalo zakonczone" or
                "ogloszenie jest nieaktualne" or "przedmiot zostal sprzedany" or "this item has been sold" => true,
                _ => false,
            });
    }
}
