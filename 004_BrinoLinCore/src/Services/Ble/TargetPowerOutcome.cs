namespace BrinoLin.Core.Services.Ble;

/// <summary>
/// Ausgang des Setzens einer Zielleistung.
/// </summary>
internal enum TargetPowerOutcome
{
    /// <summary>
    /// Nur Ok bedeutet, dass die Zielleistung gesetzt wurde.
    /// </summary>
    Ok,
    ControlLost,
    Unsupported,
    Ignored,
}
