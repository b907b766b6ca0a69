/*
 * Formats an elapsed TimeSpan as clock text using the invariant culture.
 */
namespace BrinoLin.Core.Model;

public static class DurationFormatter
{
    public static string Format(TimeSpan time)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Under an hour minutes stay unpadded, e.g. 5:07; longer spans use TotalHours, so 25 hours
        // prints 25:00:00.
        return time.TotalHours < 1
            ? string.Create(ci, $"{time.Minutes}:{time.Seconds:00}")
            : string.Create(ci, $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}");
    }
}
