using AutoSearcher.Core;

namespace AutoSearcher;

internal static class ProfileLocation
{
    /// <summary>
    /// Unchecked clears city, radius and centre. Checked takes the city from the list with its
    /// coordinates, or the typed name without them. Radius 0 means the town only, stored as no
    /// radius; a radius needs a city from the list, which the profile check enforces.
    /// </summary>
    public static void Apply(SearchProfile profile, bool limitLocation, string cityText, CityOption? selectedCity, decimal radiusKm)
    {
        profile.City = !limitLocation ? "" : selectedCity?.Name ?? cityText.Trim();
        profile.CenterLatitude = limitLocation ? selectedCity?.Latitude : null;
        profile.CenterLongitude = limitLocation ? selectedCity?.Longitude : null;
        profile.RadiusKm = limitLocation && radiusKm > 0 ? radiusKm : null;
    }
}
