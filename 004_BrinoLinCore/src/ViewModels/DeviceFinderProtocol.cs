namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Das Protokoll, über das die Gerätesuche läuft.
/// </summary>
public enum DeviceFinderProtocol
{
    /// <summary>
    /// Die Zahlenwerte sind ausdrücklich gesetzt; Ant ist der Standardwert.
    /// </summary>
    Ant = 0,
    Ble = 1,
    /// <summary>
    /// Serielles Gerät. Nur für Ergometer verfügbar.
    /// </summary>
    Serial = 2
}
