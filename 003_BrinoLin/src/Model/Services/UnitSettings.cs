/*
 * Chooses Metric or ImperialUs from the current user's Windows regional measurement value, with
 * Metric as the fallback.
 */
using System;

namespace BrinoLin.Model.Services;

public static class UnitSettings
{
    // Unit system matching the Windows regional measurement setting.
    public static UnitSystem WindowsDefault()
    {
        if (!OperatingSystem.IsWindows())
            return UnitSystem.Metric;

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\International");
            // Only the exact string "1" selects ImperialUs. A missing key, a missing value or any
            // other value gives Metric.
            return key?.GetValue("iMeasure") is "1" ? UnitSystem.ImperialUs : UnitSystem.Metric;
        }
#pragma warning disable CA1031 // A missing locale key just means metric.
        catch (Exception)
        {
            return UnitSystem.Metric;
        }
#pragma warning restore CA1031
    }
}
