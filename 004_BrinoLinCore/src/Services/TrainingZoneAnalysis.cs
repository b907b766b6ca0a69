using BrinoLin.Model;
namespace BrinoLin.Core.Services;

/// <summary>
/// Auswertung eines Trainings nach Zonen: Zeit je Zone in Sekunden, die Belastung
/// (Minuten × Pulszone, nur für Pulswerte ab 50 % des maximalen Pulses) und der daraus
/// abgeleitete Schwerpunkt.
/// </summary>
public record TrainingZoneAnalysis(double[] ZoneSeconds, double Load, TrainingFocus Focus)
{
    /// <summary>Gesamtdauer aus der Summe der Zonenzeiten.</summary>
    public double TotalSeconds => ZoneSeconds.Sum();
}

/// <summary>
/// Berechnet aus den Messpunkten eines Trainings die Zeit je Pulszone, die Belastung und den
/// Schwerpunkt.
/// </summary>
public static class TrainingLoadCalculator
{
    public static TrainingZoneAnalysis Analyze(IEnumerable<TrainingPoint> trainingPoints, int maxPulse)
    {
        double[] zoneSeconds = new double[5];
        if (maxPulse <= 0)
            return new TrainingZoneAnalysis(zoneSeconds, 0, TrainingFocus.Undefined);

        // Punkte nach Zeit sortieren; die Dauer eines Punkts ist der Abstand zum vorigen Punkt.
        List<TrainingPoint> orderedPoints = (trainingPoints ?? []).OrderBy(p => p.Time).ToList();
        // Convert.ToInt32 rounds halves to even. For example, 185 gives 92.5, which becomes 92.
        int anaerobicLimit = Convert.ToInt32(maxPulse * 0.5);
        double load = 0;
        // The loop starts at 1 because each duration needs a previous point. The interval between
        // two points is credited to the later point's pulse, so the first point's own pulse never
        // counts.
        for (int i = 1; i < orderedPoints.Count; i++)
        {
            int pulse = orderedPoints[i].ActualPulse;
            // Punkte ohne Pulswert zählen in keine Zone.
            if (pulse <= 0)
                continue;
            // Points with the same time add zero seconds.
            double duration = (double)(orderedPoints[i].Time - orderedPoints[i - 1].Time);
            int zone = User.PulseZoneIndex(pulse, maxPulse)!.Value;
            // The zone is 1-based and is mapped onto the five entries of zoneSeconds.
            zoneSeconds[zone - 1] += duration;
            // Load example: 120 s in zone 3 at or above the limit gives 2 min × 3 = 6.
            if (pulse >= anaerobicLimit)
                load += duration / 60 * zone;
        }

        return new TrainingZoneAnalysis(zoneSeconds, load, DetermineFocus(zoneSeconds));
    }

    /// <summary>
    /// Berechnet Belastung und Schwerpunkt des Trainings neu. Die Messpunkte müssen schon geladen sein.
    /// </summary>
    public static void Update(Training training, int? fallbackMaxPulse)
    {
        int? maxPulse = training.MaxPulseAtRecording ?? fallbackMaxPulse;
        TrainingZoneAnalysis? analysis = maxPulse is > 0
            ? Analyze(training.TrainingPoints, maxPulse.Value)
            : null;
        // Total zone time is zero when there are fewer than two points or no later point has a
        // pulse. In that case stale values are cleared.
        if (analysis is null || analysis.TotalSeconds <= 0)
        {
            // Kein maximaler Puls oder keine Zeit in den Zonen: keine Werte.
            training.TrainingLoad = null;
            training.TrainingFocus = null;
            return;
        }

        // Die Belastung wird erst hier auf eine Nachkommastelle gerundet.
        training.TrainingLoad = Math.Round((decimal)analysis.Load, 1);
        // Undefined, for example a training under 600 s, is stored as null rather than as a focus
        // value.
        training.TrainingFocus = analysis.Focus != TrainingFocus.Undefined ? analysis.Focus : null;
    }

    /// <summary>Mindestdauer für eine Einordnung - ein Kurztraining wird bewußt nicht zugeordnet.</summary>
    public const double MinFocusSeconds = 600;

    /// <summary>Anteil Erholungsdauer ab diesem Wert gilt als Erholung.</summary>
    public const double RecoveryShare = 0.6;
    /// <summary>Anteil der Spitzenzone ab diesem Wert gilt als Intervall.</summary>
    public const double IntervalPeakShare = 0.1;
    /// <summary>Gemeinsamer Anteil der oberen Zonen für das Intervall-Kriterium.</summary>
    public const double IntervalHighShare = 0.3;
    /// <summary>Zusätzliche Untergrenze untere Zonen beim gemeinsamen Intervall-Kriterium.</summary>
    public const double IntervalLowShare = 0.2;
    /// <summary>Anteil Schwellendauer (Hart) für die Zuordnung Schwelle.</summary>
    public const double ThresholdShare = 0.4;
    /// <summary>Anteil aerober Dauer (Locker plus GA) für die Zuordnung Grundlage.</summary>
    public const double BaseShare = 0.7;

    /// <summary>
    /// Dauerbasierter Schwerpunkt: Werte sind Anteile der Gesamtdauer je Zone (Erholung, Locker,
    /// GA, Hart, Peak). Die Reihenfolge der Prüfungen spiegelt die fachliche Gewichtung
    /// (Erholung schlägt Intervall, Intervall schlägt Schwelle).
    /// </summary>
    public static TrainingFocus DetermineFocus(IReadOnlyList<double> zoneSeconds)
    {
        double total = zoneSeconds.Sum();
        // This check also keeps total above zero for the divisions below.
        if (total < MinFocusSeconds)
            return TrainingFocus.Undefined;
        double recovery = zoneSeconds[0] / total;
        double light = zoneSeconds[1] / total;
        double ga = zoneSeconds[2] / total;
        double hard = zoneSeconds[3] / total;
        double peak = zoneSeconds[4] / total;

        // Example: 1000 s with 100 s in the peak zone gives a peak share of 0.1, which is Interval
        // unless recovery is at least 0.6.
        if (recovery >= RecoveryShare)
            return TrainingFocus.Recovering;
        // The second interval criterion needs both enough high-zone time and enough low-zone time.
        if (peak >= IntervalPeakShare
            || (hard + peak >= IntervalHighShare && recovery + light >= IntervalLowShare))
            return TrainingFocus.Interval;
        if (hard >= ThresholdShare)
            return TrainingFocus.Threshold;
        // This is reached only when the recovery, interval and threshold checks have all failed.
        // Anything else falls through to Mixed.
        if (light + ga >= BaseShare)
            return TrainingFocus.Basis;
        return TrainingFocus.Mixed;
    }
}
