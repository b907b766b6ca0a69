/*
 * Scales a reference time to another distance with a power law: time × (target / reference
 * distance)^1.06.
 */
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Services;

public static class PerformancePredictor
{
    public static TimeSpan Predict(ReferencePerformance reference, double targetKilometers)
    {
        if (reference.DistanceKilometers <= 0 || targetKilometers <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetKilometers));
        }

        // An exponent above 1 makes longer distances proportionally slower; doubling the distance
        // multiplies the time by about 2.085.
        const double fatigueExponent = 1.06;
        var factor = Math.Pow(targetKilometers / reference.DistanceKilometers, fatigueExponent);
        return TimeSpan.FromSeconds(reference.Time.TotalSeconds * factor);
    }
}
