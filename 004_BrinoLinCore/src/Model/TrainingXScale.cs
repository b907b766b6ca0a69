namespace BrinoLin.Core.Model;

/// <summary>
/// Die Skala der horizontalen Achse in der Trainingsauswertung: der
/// zurückgelegte Weg oder die verstrichene Zeit.
/// </summary>
public enum TrainingXScale
{
    /// <summary>
    /// Die Zahlenwerte sind ausdrücklich gesetzt; wer sie als Zahl speichert oder vergleicht,
    /// braucht sie unverändert.
    /// </summary>
    Distance = 0,
    Time = 1
}
