/*
 * Maps each race distance to its length in kilometres and to a German display label. The kilometre
 * lookup throws for an unknown value, while the label falls back to the enum name.
 */
using Lauftagebuch.Core.Enums;

namespace Lauftagebuch.Core.Services;

public static class DistanceService
{
    /// <summary>
    /// Half marathon and marathon use their exact lengths rather than the rounded labels.
    /// </summary>
    public static double Kilometers(RaceDistance distance) => distance switch
    {
        RaceDistance.Km6 => 6.0,
        RaceDistance.Km10 => 10.0,
        RaceDistance.HalfMarathon => 21.0975,
        RaceDistance.Marathon => 42.195,
        _ => throw new ArgumentOutOfRangeException(nameof(distance))
    };

    public static string DisplayName(RaceDistance distance) => distance switch
    {
        RaceDistance.Km6 => "6 km",
        RaceDistance.Km10 => "10 km",
        RaceDistance.HalfMarathon => "Halbmarathon (21,1 km)",
        RaceDistance.Marathon => "Marathon (42,195 km)",
        _ => distance.ToString()
    };
}
