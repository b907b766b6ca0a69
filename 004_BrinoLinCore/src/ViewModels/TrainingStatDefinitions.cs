/*
 * Holds a fixed, ordered table of training-summary statistics, each keyed by name and turning a
 * Training plus a UnitConverter into display text. Speeds, distances and elevations are stored in
 * meters and converted by the converter. Their unit symbols are read from the same converter, so
 * value and unit always agree. Fixed units are given as keys instead. Each entry also carries an
 * optional color key and whether it starts visible in the grid.
 */
using System;
using System.Collections.Generic;
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using BrinoLin.Selections;

namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Shared definitions for the training-summary fields.
/// </summary>
public static class TrainingStatDefinitions
{
    /// <summary>
    /// ValueSelector may return null; several entries do so when their data is absent, so callers
    /// must handle a missing value. The unit comes either from UnitKey, a fixed key, or from
    /// UnitSelector, computed from the converter. No entry here sets both, and entries like
    /// Duration or Calories set neither. When ValueIsTextKey is true, the returned string is itself
    /// a key to be resolved, not text to show as is.
    /// </summary>
    public record Definition(
        string Key,
        Func<Training, UnitConverter, string> ValueSelector,
        bool DefaultVisibleInGrid,
        string? UnitKey = null,
        string? ColorKey = null,
        bool ValueIsTextKey = false,
        Func<UnitConverter, string>? UnitSelector = null);

    /// <summary>
    /// Only AvgPulse, AvgPower, AvgSpeed and Notiz start visible in the grid. "n0" formats as a
    /// whole number and "n2" with two decimals, both with group separators in the current culture;
    /// for example 1234.5 with "n2" gives "1,234.50" under en-US. The three profile entries yield a
    /// value only when the profile is Topographic and null otherwise. A missing StartOffsetMeters
    /// counts as 0. TrainingFocus yields "Focus" plus the enum member name, such as "FocusX" for a
    /// member X, which is why it is marked as a text key.
    /// </summary>
    public static readonly IReadOnlyList<Definition> All =
    [
        new("AvgPulse",   (t, _) => t.AveragePulse.ToString("n0"), DefaultVisibleInGrid: true,  UnitKey: "AvgPulseUnit", ColorKey: "Pulse"),
        new("AvgPower",   (t, _) => t.AveragePower.ToString("n0"), DefaultVisibleInGrid: true,  UnitKey: "AvgPowerUnit", ColorKey: "Power"),
        new("AvgSpeed",   (t, u) => u.SpeedFromMetersPerSecond((double)t.AverageSpeed).ToString("n2"), DefaultVisibleInGrid: true,  UnitKey: null, ColorKey: "Speed", UnitSelector: u => u.SpeedSymbol),
        new("AvgCadence", (t, _) => t.AverageFrequency.ToString("n0"), DefaultVisibleInGrid: false, UnitKey: "AvgCadenceUnit", ColorKey: "Cadence"),
        new("Distance",   (t, u) => u.DistanceFromMeters((double)t.DistanceDriven).ToString("n2"), DefaultVisibleInGrid: false, UnitKey: null, ColorKey: "Distance", UnitSelector: u => u.DistanceSymbol),
        new("Duration",   (t, _) => DurationFormatter.Format(t.DurationAsTimeSpan), DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null),
        new("Calories",   (t, _) => t.Calories.ToString("n0"), DefaultVisibleInGrid: false, UnitKey: null, ColorKey: "Energy"),
        new("StartKmInProfile", (t, u) => t.Profile?.ProfileType == ProfileType.Topographic
                ? u.DistanceFromMeters((double)(t.StartOffsetMeters ?? 0)).ToString("n2")
                : null, DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null, UnitSelector: u => u.DistanceSymbol),
        new("EndKmInProfile",   (t, u) => t.Profile?.ProfileType == ProfileType.Topographic
                ? u.DistanceFromMeters((double)t.EndPositionMeters).ToString("n2")
                : null, DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null, UnitSelector: u => u.DistanceSymbol),
        new("ProfileLength", (t, u) => { var p = t.Profile; return p is not null && p.ProfileType == ProfileType.Topographic
                ? u.DistanceFromMeters((double)p.Length).ToString("n2")
                : null; }, DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null, UnitSelector: u => u.DistanceSymbol),
        new("FitnessNote", (t, _) => t.FitnessNote?.ToString("n2"), DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null),
        new("MaxPulse",     (t, _) => t.MaxPulse.ToString("n0"),            DefaultVisibleInGrid: false, UnitKey: "MaxPulseUnit",       ColorKey: "Pulse"),
        new("MaxFrequency", (t, _) => t.MaxFrequency.ToString("n0"),        DefaultVisibleInGrid: false, UnitKey: "MaxFrequencyUnit",   ColorKey: "Cadence"),
        new("MaxPower",     (t, _) => t.MaxPower.ToString("n0"),            DefaultVisibleInGrid: false, UnitKey: "MaxPowerUnit",       ColorKey: "Power"),
        new("HeightDrivenTotal",       (t, u) => t.HeightDrivenTotal is { } h ? u.ElevationFromMeters((double)h).ToString("n0") : null, DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null, UnitSelector: u => u.ElevationSymbol),
        new("HeightDrivenAscending",   (t, u) => t.HeightDrivenAscending is { } a ? u.ElevationFromMeters((double)a).ToString("n0") : null, DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null, UnitSelector: u => u.ElevationSymbol),
        new("HeightDrivenDescending",  (t, u) => t.HeightDrivenDescending is { } d ? u.ElevationFromMeters((double)d).ToString("n0") : null, DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null, UnitSelector: u => u.ElevationSymbol),
        new("TrainingLoad",            (t, _) => t.TrainingLoad is { } l ? l.ToString("n0") : null,                                  DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null),
        new("TrainingFocus",           (t, _) => t.TrainingFocus is { } f ? "Focus" + f.ToString() : null,                           DefaultVisibleInGrid: false, UnitKey: null, ColorKey: null, ValueIsTextKey: true),

        new("Notiz",      (t, _) => t.Notiz, DefaultVisibleInGrid: true, UnitKey: null, ColorKey: null),
    ];
}
