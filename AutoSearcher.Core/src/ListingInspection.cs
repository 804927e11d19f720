/*
 * Records the result and time of one listing availability check, including VIN outcome.
 */
using System;

namespace AutoSearcher.Core;

public sealed record ListingInspection(
    string Key,
    string Url,
    DateTimeOffset At,
    ListingAvailability Availability,
    string Reason,
    string? Vin = null,
    bool VinAttempted = false);
