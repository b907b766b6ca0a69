namespace BrinoLin.Core.Services.Ble;

/// <summary>
/// Zustand der Steuerungsfreigabe des Ergometers.
/// </summary>
internal enum ControlState
{
    /// <summary>
    /// Assumed ist der Standardwert: Steuerung wird angenommen, ohne Freigabe.
    /// </summary>
    Assumed,
    Granted,
    Lost,
}
