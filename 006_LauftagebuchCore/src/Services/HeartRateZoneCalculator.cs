/*
 * Derives five heart-rate training zones with the heart-rate reserve method, where each bound is
 * the resting rate plus a fraction of (max minus resting). A max rate not above the resting rate
 * is replaced by an age estimate, and if that still fails the method throws.
 */
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Services;

public sealed class HeartRateZoneCalculator
{
    public IReadOnlyList<HeartRateZone> Calculate(AthleteProfile athlete)
    {
        var effectiveMaxHeartRate = athlete.MaxHeartRate > athlete.RestingHeartRate
            ? athlete.MaxHeartRate
            : (int)Math.Round(208 - 0.7 * athlete.Age);

        if (effectiveMaxHeartRate <= athlete.RestingHeartRate)
        {
            throw new ArgumentException("Aus Alter, Ruhepuls und HFmax können keine gültigen Herzfrequenzbereiche berechnet werden.");
        }

        int At(double fraction)
        {
            var reserve = effectiveMaxHeartRate - athlete.RestingHeartRate;
            return (int)Math.Round(athlete.RestingHeartRate + reserve * fraction);
        }

        // Adjacent zones share their boundary value, because each upper fraction equals the next
        // zone's lower fraction.
        return
        [
            new("Regeneration", At(0.50), At(0.60), "Sehr locker, aktive Erholung"),
            new("Locker / GA1", At(0.60), At(0.70), "Aerobe Grundlage"),
            new("Zügig / GA2", At(0.70), At(0.78), "Kontrollierte Ausdauer"),
            new("Schwelle", At(0.78), At(0.88), "Tempodauerlauf und längere Intervalle"),
            new("Intervall", At(0.88), At(0.95), "Kurze intensive Belastungen")
        ];
    }
}
