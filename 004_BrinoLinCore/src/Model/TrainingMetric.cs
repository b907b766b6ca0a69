namespace BrinoLin.Core.Model;

/// <summary>
/// Die Messgrößen, die in der Trainingsauswertung dargestellt werden können.
/// </summary>
public enum TrainingMetric
{
    /// <summary>Pulsfrequenz in s/min.</summary>
    Pulse = 0,

    /// <summary>Leistung in Watt.</summary>
    Power = 1,

    /// <summary>Trittfrequenz in Tritten/min.</summary>
    Cadence = 2,

    /// <summary>Geschwindigkeit.</summary>
    Speed = 3
}
