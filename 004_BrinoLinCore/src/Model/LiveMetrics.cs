namespace BrinoLin.Core.Model;

/// <summary>
/// Wählt, welche Livedaten verarbeitet werden; der Standardwert 0 ist All, verarbeitet also Puls
/// und Leistung.
/// </summary>
public enum LiveMetrics
{
    /// <summary>Verarbeite Pulse und Power-Cadence Daten.</summary>
    All = 0,

    /// <summary>Verarbeite nur die Pulse.</summary>
    Pulse = 1,

    /// <summary>Verarbeite nur die Power und Cadence.</summary>
    PowerCadence = 2
}
