/*
 * Immutable latitude and longitude pair with value equality from the record type.
 */
namespace AutoSearcher.Core;

public sealed record MapPoint(double Latitude, double Longitude);
