/*
 * Reads and writes settings as registry values under the current user's key. Each property reads
 * its value on every get, so nothing is cached. Each setter writes immediately and then raises
 * PropertyChanged. String settings go through the generic helpers keyed by the caller's member
 * name. Booleans and numbers are stored as strings and parsed on read, with a default when the
 * value is missing. Numbers use the invariant culture.
 */
using BrinoLin.Core.Services;
using System.Globalization;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrinoLin.WPF.Services;

/// <summary>
/// Per-user settings stored as strings under HKCU\Software\BrinoLin3. Every setter raises
/// PropertyChanged with the property's name.
/// </summary>
public class Settings : ISettings
{
    /// <summary>
    /// Nullable, so every access uses ?. and a missing key reads as default values and makes writes
    /// do nothing.
    /// </summary>
    private readonly RegistryKey? RegKey;
    public Settings()
    {
        // CreateSubKey opens the key if it exists and creates it otherwise.
        RegistryKey software = Registry.CurrentUser.CreateSubKey("Software");
        RegKey = software.CreateSubKey("BrinoLin3");
    }

    public string? LoginDatabase
    {
        get => RegKey?.GetValue("LoginDatabase") as string;
        set
        {
            SetProperty(value);
        }
    }

    public string? LoginUser { get => GetProperty<string>(); set => SetProperty(value); }

    public bool AutoLogin
    {
        // A missing value reads as false. A stored string that is not "True" or "False" (in any
        // case) makes Parse throw.
        get => System.Boolean.Parse(RegKey?.GetValue("AutoLogin") as string ?? "false");
        set => SetProperty(value.ToString());
    }

    /// <summary>
    /// Parsed and written with the current culture, so a value saved under one culture may fail to
    /// parse under another and then reads as default(DateTime).
    /// </summary>
    public DateTime TestDateTimeValue { get => DateTime.TryParse(RegKey?.GetValue("TestDateTimeValue") as string, out var d) ? d : default; set => SetProperty(value); }

    /// <summary>
    /// The registry name is the calling property's name. A missing value gives null, which
    /// ChangeType returns as null for a string target.
    /// </summary>
    T? GetProperty<T>([CallerMemberName] string? propertyName = null)
        => (T?)Convert.ChangeType(RegKey?.GetValue(propertyName!) as string, typeof(T));

    /// <summary>
    /// A null value deletes the registry entry. Passing false keeps the delete from throwing when
    /// it is already absent. PropertyChanged is raised even if the value did not change.
    /// </summary>
    void SetProperty<T>(T value, [CallerMemberName] string? propertyName = null)
    {
        if (value == null)
            RegKey?.DeleteValue(propertyName!, false);
        else
            RegKey?.SetValue(propertyName!, value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? Language { get => GetProperty<string>(); set => SetProperty(value); }
    public string? Skin { get => GetProperty<string>(); set => SetProperty(value); }
    public string? UpdateCheckUrl { get => GetProperty<string>(); set => SetProperty(value); }
    public string? HiddenTrainingColumns { get => GetProperty<string>(); set => SetProperty(value); }
    public string? TrainingColumnOrder { get => GetProperty<string>(); set => SetProperty(value); }
    public string? TrainingFilterPeriod { get => GetProperty<string>(); set => SetProperty(value); }
    public string? TrainingFilterDateFrom { get => GetProperty<string>(); set => SetProperty(value); }
    public string? TrainingFilterDateTo { get => GetProperty<string>(); set => SetProperty(value); }
    public string? HiddenTrainingTypes { get => GetProperty<string>(); set => SetProperty(value); }
    public string? TrainingGroupMode { get => GetProperty<string>(); set => SetProperty(value); }
    public bool TrainingDetailScaleByTime
    {
        get => System.Boolean.Parse(RegKey?.GetValue("TrainingDetailScaleByTime") as string ?? "false");
        set => SetProperty(value.ToString());
    }
    public bool IsNavigationPaneVisible
    {
        // Unlike the other booleans, a missing value here reads as true.
        get => System.Boolean.Parse(RegKey?.GetValue("IsNavigationPaneVisible") as string ?? "true");
        set => SetProperty(value.ToString());
    }
    public bool IsTrainingSessionsDetailVisible
    {
        get => System.Boolean.Parse(RegKey?.GetValue("IsTrainingSessionsDetailVisible") as string ?? "true");
        set => SetProperty(value.ToString());
    }
    public double MapDriverZoom
    {
        get
        {
            // An absent or unparsable value reads as 14. Stored values are clamped again on read.
            var v = RegKey?.GetValue("MapDriverZoom") as string;
            if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom))
                return 14;
            return ClampDriverZoom(zoom);
        }
        set
        {
            // Written directly instead of through SetProperty, so the number is stored in
            // invariant format.
            RegKey?.SetValue("MapDriverZoom", ClampDriverZoom(value).ToString(CultureInfo.InvariantCulture));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MapDriverZoom"));
        }
    }
    public int ValueBarScalePercent
    {
        get
        {
            var v = RegKey?.GetValue("ValueBarScalePercent") as string;
            // A missing or unparsable value reads as 100. The value is not range-checked.
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent) ? percent : 100;
        }
        set
        {
            RegKey?.SetValue("ValueBarScalePercent", value.ToString(CultureInfo.InvariantCulture));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueBarScalePercent"));
        }
    }

    /// <summary>
    /// Clamps to the range 12 to 16 and rounds to the nearest half step. For example, 13.3 becomes
    /// 26.6, which rounds to 27 and gives 13.5; 20 becomes 16. Math.Round rounds halves to even, so
    /// 13.25 gives 26.5, which rounds to 26 and yields 13.
    /// </summary>
    private static double ClampDriverZoom(double v)
        => Math.Round(Math.Max(12, Math.Min(16, v)) * 2) / 2;
    public bool ShowAverageValues
    {
        get
        {
            var v = RegKey?.GetValue("ShowAverageValues") as string;
            // A missing value reads as true. Any stored text other than a boolean string makes
            // Parse throw.
            return v == null ? true : bool.Parse(v);
        }
        set => SetProperty(value.ToString());
    }
    public int ProfileZoomRangeIndex
    {
        get
        {
            var v = RegKey?.GetValue("ProfileZoomRangeIndex") as string;
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        }
        set
        {
            RegKey?.SetValue("ProfileZoomRangeIndex", value.ToString(CultureInfo.InvariantCulture));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProfileZoomRangeIndex"));
        }
    }
    public int LiveTimeWindowFreeMinutes
    {
        get
        {
            var v = RegKey?.GetValue("LiveTimeWindowFreeMinutes") as string;
            // A missing or unparsable value reads as 20. The profile window below reads as 0 by
            // default.
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 20;
        }
        set
        {
            RegKey?.SetValue("LiveTimeWindowFreeMinutes", value.ToString(CultureInfo.InvariantCulture));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LiveTimeWindowFreeMinutes"));
        }
    }
    public int LiveTimeWindowProfileMinutes
    {
        get
        {
            var v = RegKey?.GetValue("LiveTimeWindowProfileMinutes") as string;
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        }
        set
        {
            RegKey?.SetValue("LiveTimeWindowProfileMinutes", value.ToString(CultureInfo.InvariantCulture));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LiveTimeWindowProfileMinutes"));
        }
    }
    public int LivePulseHeightPercent
    {
        get
        {
            var v = RegKey?.GetValue("LivePulseHeightPercent") as string;
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 60;
        }
        set
        {
            RegKey?.SetValue("LivePulseHeightPercent", value.ToString(CultureInfo.InvariantCulture));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LivePulseHeightPercent"));
        }
    }
    public string? Training3DLayout { get => GetProperty<string>(); set => SetProperty(value); }
}
