namespace BrinoLin.Core.Services.Strava;

/// <summary>
/// Die Art eines Strava-Fehlers.
/// </summary>
public enum StravaErrorKind
{
    /// <summary>
    /// Die Zahlenwerte sind ausdrücklich gesetzt; neue Arten hinten anfügen, damit bestehende Werte
    /// gleich bleiben.
    /// </summary>
    NotConfigured = 0, // Zugangsdaten fehlen
    NotConnected = 1, // kein Konto verbunden
    Denied = 2, // die Anmeldung wurde verweigert
    Unauthorized = 3, // HTTP 401
    RateLimited = 4, // HTTP 429
    Rejected = 5, // anderer HTTP-Fehler
    Timeout = 6, // Zeitüberschreitung
    Network = 7, // Netzwerkfehler
}
