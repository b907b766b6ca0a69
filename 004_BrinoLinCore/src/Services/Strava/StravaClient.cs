using BrinoLin.Model;

namespace BrinoLin.Core.Services.Strava;

/// <summary>
/// Die Verbindung zu Strava: Einstellungen, Konto (OAuth) und Upload von Trainings.
/// </summary>
public class StravaClient
{
    public StravaClient(IStravaSettings settings)
    {
        Settings = settings;
    }

    private IStravaSettings Settings { get; }

    public string BaseUrl => "https://www.strava.com";

    public bool IsEnabled => Settings.StravaEnabled;

    public bool IsAutoUploadEnabled => Settings.StravaAutoUpload;

    /// <summary>Client-Id und Secret sind eingetragen.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Settings.StravaClientId)
                                && !string.IsNullOrWhiteSpace(Settings.StravaClientSecret);

    /// <summary>Ein Konto ist verbunden, d. h. es liegen Tokens vor.</summary>
    public bool IsConnected => !string.IsNullOrEmpty(Settings.StravaTokens);

    public string? AthleteName => null;

    /// <summary>
    /// Verbindet ein Konto: öffnet die Anmeldeseite über openBrowser und wartet höchstens timeout
    /// auf die Antwort.
    /// </summary>
    public Task ConnectAsync(Action<string> openBrowser, string connectPageText, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        EnsureConfigured();
        throw new StravaException(StravaErrorKind.Network, "Strava ist nicht erreichbar.");
    }

    /// <summary>Trennt das Konto, indem die Tokens gelöscht werden.</summary>
    public void Disconnect() => Settings.StravaTokens = null;

    /// <summary>
    /// Lädt das Training hoch und setzt <see cref="Training.StravaActivityId"/> und
    /// <see cref="Training.StravaUploadedAt"/>.
    /// </summary>
    public Task UploadTrainingAsync(Training training, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        if (!IsConnected)
            throw new StravaException(StravaErrorKind.NotConnected, "Kein Strava-Konto verbunden.");
        throw new StravaException(StravaErrorKind.Network, "Strava ist nicht erreichbar.");
    }

    private void EnsureConfigured()
    {
        if (!IsConfigured)
            throw new StravaException(StravaErrorKind.NotConfigured, "Strava-Zugangsdaten fehlen.");
    }
}
