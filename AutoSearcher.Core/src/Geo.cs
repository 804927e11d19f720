/*
 * Loads the embedded city list with coordinates and gives great-circle distances in kilometres.
 */
using System.Text.Json.Serialization;

namespace AutoSearcher.Core;

/// <summary>City coordinates embedded in Core.</summary>
public sealed record CityOption(
    string Name,
    string Region,
    double Latitude,
    double Longitude)
{
    /// <summary>Combobox label.</summary>
    public override string ToString() =>
        Name + " (" + Region + ")";
}

public static class Geo
{
    private static List<CityOption> Load()
    {
        // If the resource is missing, the null stream makes the StreamReader throw while Geo is
        // initialized.
        using var stream = typeof(Geo).Assembly.GetManifestResourceStream("AutoSearcher.Core.Cities.json")!;
        using var reader = new StreamReader(stream);
        return Json.Read<List<CityOption>>(reader.ReadToEnd()).OrderBy(c => c.Name).ToList();
    }

    /// <summary>Cities with coordinates for the filter search box.</summary>
    public static readonly List<CityOption> Cities = Load();

    /// <summary>
    /// Haversine formula on a sphere with Earth's mean radius. One degree of latitude gives about
    /// 111.2 km.
    /// </summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        double radius = 6371.0088, toRad = Math.PI / 180;
        double a = Math.Pow(Math.Sin((lat2 - lat1) * toRad / 2), 2) + Math.Cos(lat1 * toRad) * Math.Cos(lat2 * toRad) * Math.Pow(Math.Sin((lon2 - lon1) * toRad / 2), 2);
        // Clamping keeps rounding error from pushing a past 1, which would make Asin return NaN.
        return radius * 2 * Math.Asin(Math.Sqrt(Math.Clamp(a, 0, 1)));
    }
}
