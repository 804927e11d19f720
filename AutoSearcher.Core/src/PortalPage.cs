/*
 * One parsed results page: its listings, the next page link and the optional total.
 */
using System.Text.Json;

namespace AutoSearcher.Core;

public sealed record PortalPage(List<Listing> Listings, Uri? Next, int? Total = null);
