namespace BrinoLin.Core.Services.Strava;

/// <summary>
/// Die Strava-Einstellungen.
/// </summary>
public interface IStravaSettings
{
    bool StravaEnabled { get; set; }
    bool StravaAutoUpload { get; set; }
    /// <summary>
    /// Ohne Client-Id und Secret meldet Strava NotConfigured.
    /// </summary>
    string StravaClientId { get; set; }
    string StravaClientSecret { get; set; }
    /// <summary>
    /// Null bedeutet, dass noch kein Konto verbunden ist.
    /// </summary>
    string? StravaTokens { get; set; }
    /// <summary>Address of Strava's web site and API.</summary>
    string StravaBaseUrl { get; }
}
