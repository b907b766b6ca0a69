/*
 * Turns a total time and distance into a per-kilometre pace and formats paces as minutes:seconds
 * text, including a range built from two second offsets around a base pace.
 */
namespace Lauftagebuch.Core.Services;

public static class PaceCalculator
{
    public static TimeSpan PerKilometer(TimeSpan totalTime, double kilometers)
    {
        if (kilometers <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(kilometers));
        }

        return TimeSpan.FromSeconds(totalTime.TotalSeconds / kilometers);
    }

    public static string Format(TimeSpan pace)
    {
        // Rounding to whole seconds first makes 4:59.6 print as 5:00 instead of 4:60.
        var totalSeconds = (int)Math.Round(pace.TotalSeconds);
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes}:{seconds:00} min/km";
    }

    public static string FormatRange(TimeSpan basePace, int fasterOffsetSeconds, int slowerOffsetSeconds)
    {
        // Each end is at least one second, and the faster end drops its unit, giving text like
        // 4:50–5:10 min/km.
        var faster = TimeSpan.FromSeconds(Math.Max(1, basePace.TotalSeconds + fasterOffsetSeconds));
        var slower = TimeSpan.FromSeconds(Math.Max(1, basePace.TotalSeconds + slowerOffsetSeconds));
        return Format(faster).Replace(" min/km", "") + "–" + Format(slower);
    }
}
