using BrinoLin.Model;
namespace BrinoLin.Core.Services;

/// <summary>
/// Sekundenraster: aus dem rohen Messverlauf entsteht ein Verlauf mit einem Messpunkt je
/// ganzer Sekunde. Zwischen zwei rohen Punkten werden Distanz, Geschwindigkeit, Position und
/// Höhe linear interpoliert.
/// </summary>
public static class TrainingPointInterpolation
{
    /// <summary>
    /// Wert zwischen zwei Messungen zum Zielzeitpunkt, linear interpoliert. Liegt der
    /// Zielzeitpunkt nicht echt zwischen den beiden Messungen, wird der spätere Wert übernommen.
    /// </summary>
    public static decimal ValueAt(decimal previousSeconds, decimal previousValue, decimal seconds, decimal value,
        decimal targetSeconds)
    {
        // This also covers two measurements at the same time, which would otherwise divide by
        // zero.
        if (seconds <= previousSeconds || targetSeconds >= seconds || targetSeconds <= previousSeconds)
            return value;
        // Example: 100 at 10 s and 140 at 12 s give 120 at 11 s.
        return previousValue + (value - previousValue) * (targetSeconds - previousSeconds) / (seconds - previousSeconds);
    }

    /// <summary>
    /// Verlauf im Sekundenraster: ein Punkt je ganzer Sekunde, von der aufgerundeten Zeit des
    /// ersten bis zur aufgerundeten Zeit des letzten Punkts. Die Punkte müssen nach Zeit
    /// sortiert sein.
    /// </summary>
    /// <remarks>
    /// Der Abstand zweier aufeinanderfolgender Punkte im Ergebnis ist genau 1 Sekunde.
    /// </remarks>
    public static IEnumerable<TrainingPoint> ToWholeSeconds(IReadOnlyList<TrainingPoint> orderedPoints)
    {
        if (orderedPoints.Count == 0)
            yield break;
        int index = 0;
        // Rounding up keeps the first grid second from falling before the first point. For
        // example, 0.4 s starts the grid at 1.
        int first = Convert.ToInt32(Math.Ceiling(orderedPoints[0].Time));
        // Rounding up can put the last second after the last point. For example, 9.3 s gives 10,
        // which takes the copy branch below.
        int last = Convert.ToInt32(Math.Ceiling(orderedPoints[^1].Time));

        for (int second = first; second <= last; second++)
        {
            // The index only moves forward, so the points are walked once across the whole loop.
            // This requires them to be sorted.
            while (index + 1 < orderedPoints.Count && orderedPoints[index + 1].Time <= second)
                index++;
            // Punkt genau auf der Sekunde oder kein späterer Punkt: Werte übernehmen.
            TrainingPoint previous = orderedPoints[index];
            // If a later point exists, previous.Time is strictly below second here, so the
            // interpolation never divides by zero.
            if (previous.Time == second || index + 1 == orderedPoints.Count)
                yield return Copy(previous, second);
            else
            {
                TrainingPoint current = orderedPoints[index + 1];
                // Pulse, cadence, power and target pulse are taken over from the earlier point
                // without interpolation. Distance and position keep the earlier value when either
                // side is missing.
                yield return new TrainingPoint
                {
                    Time = second,
                    ActualPulse = previous.ActualPulse,
                    Cadence = previous.Cadence,
                    ActualPower = previous.ActualPower,
                    TargetPulse = previous.TargetPulse,
                    Distance = Between(previous.Time, previous.Distance, current.Time, current.Distance, second),
                    Speed = ValueAt(previous.Time, previous.Speed, current.Time, current.Speed, second),
                    Latitude = Between(previous.Time, previous.Latitude, current.Time, current.Latitude, second),
                    Longitude = Between(previous.Time, previous.Longitude, current.Time, current.Longitude, second),
                    Elevation = ValueAt(previous.Time, previous.Elevation, current.Time, current.Elevation, second),
                };
            }
        }
    }

    /// <summary>Interpolation für optionale Werte in <see cref="ToWholeSeconds"/>. Fehlt einer
    /// der beiden Werte, wird der frühere Wert übernommen.</summary>
    private static decimal? Between(decimal previousSeconds, decimal? previousValue,
        decimal seconds, decimal? value, decimal targetSeconds) =>
        previousValue != null && value != null
            ? ValueAt(previousSeconds, previousValue.Value, seconds, value.Value, targetSeconds)
            : previousValue;

    /// <summary>Kopie eines Punkts mit neuer Zeit.</summary>
    private static TrainingPoint Copy(TrainingPoint values, decimal time) => new TrainingPoint
    {
        Time = time,
        ActualPulse = values.ActualPulse,
        Cadence = values.Cadence,
        ActualPower = values.ActualPower,
        TargetPulse = values.TargetPulse,
        Distance = values.Distance,
        Speed = values.Speed,
        Latitude = values.Latitude,
        Longitude = values.Longitude,
        Elevation = values.Elevation,
    };
}
