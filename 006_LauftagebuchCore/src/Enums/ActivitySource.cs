namespace Lauftagebuch.Core.Enums;

/// <summary>
/// Gibt an, aus welcher Datenquelle ein RunEntry stammt.
/// </summary>
public enum ActivitySource
{
    Manual = 0,
    GarminFit = 1,
    /// <summary>
    /// Tcx marks entries from this importer.
    /// </summary>
    Tcx = 2,
    Gpx = 3,
    AppleHealth = 4,
    Strava = 5,
}
