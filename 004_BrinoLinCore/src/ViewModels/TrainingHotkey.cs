/*
 * Actions a key can trigger during training: intensity, zoom, gear shifting, value-bar scaling,
 * stopping, and showing or hiding single displays.
 */
namespace BrinoLin.Core.ViewModels;

public enum TrainingHotkey
{
    /// <summary>
    /// Values run from zero in declaration order, so inserting a member renumbers every later one.
    /// </summary>
    DecreaseIntensity,
    ResetIntensity,
    IncreaseIntensity,
    ZoomIn,
    ZoomOut,
    ToggleProfileMarkers,
    ToggleGearshifter,
    GearUp,
    GearDown,
    ToggleAutomaticGearShifter,
    ValueBarScaleUp,
    ValueBarScaleDown,
    Stop,
    ToggleSettingsPanel,
    ToggleHelp,
    ZoomReset,
    ToggleCountDown,
    ToggleCountUp,
    ToggleTargetCadence,
    ToggleActualCadence,
    ToggleSlope,
    TogglePulsBar,
    ToggleUphill,
    ToggleTimer,
    ToggleSpeed,
    ToggleDistance,
    ToggleWindShield,
    ToggleTotalTimer,
    ToggleDate,
    TogglePower
}
