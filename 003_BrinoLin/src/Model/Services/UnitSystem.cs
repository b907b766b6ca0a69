namespace BrinoLin.Model.Services;

/// <summary>
/// Das Maßsystem; Prefs speichert den Namen des Werts.
/// </summary>
public enum UnitSystem
{
    Metric,
    ImperialUs
}

/// <summary>
/// Einheit für Distanz und Tempo; System folgt dem Maßsystem.
/// </summary>
public enum DistanceUnit
{
    System,
    Kilometers,
    Mile
}

/// <summary>
/// Einheit für Höhenangaben; System folgt dem Maßsystem.
/// </summary>
public enum ElevationUnit
{
    System,
    Meter,
    Foot
}
