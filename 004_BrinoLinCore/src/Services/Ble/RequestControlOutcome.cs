namespace BrinoLin.Core.Services.Ble;

/// <summary>
/// Ausgang einer Anfrage um die Steuerung des Ergometers.
/// </summary>
internal enum RequestControlOutcome
{
    /// <summary>
    /// Assume: keine klare Antwort, die Steuerung wird trotzdem angenommen.
    /// </summary>
    Granted,
    Refused,
    Assume,
}
