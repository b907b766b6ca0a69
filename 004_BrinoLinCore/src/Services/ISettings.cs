using System.ComponentModel;

namespace BrinoLin.Core.Services;

/// <summary>
/// Die Benutzereinstellungen der Oberfläche; die Plattform registriert die Umsetzung.
/// Jeder Setter meldet PropertyChanged mit dem Namen der Eigenschaft.
/// </summary>
public interface ISettings : INotifyPropertyChanged
{
    string? LoginDatabase { get; set; }
    string? LoginUser { get; set; }
    bool AutoLogin { get; set; }
    DateTime TestDateTimeValue { get; set; }
    string? Language { get; set; }
    string? Skin { get; set; }
    /// <summary>Address of the version document the update check reads; empty: UpdateCheckService.VersionUrl.</summary>
    string? UpdateCheckUrl { get; set; }
    string? HiddenTrainingColumns { get; set; }
    string? TrainingColumnOrder { get; set; }
    string? TrainingFilterPeriod { get; set; }
    string? TrainingFilterDateFrom { get; set; }
    string? TrainingFilterDateTo { get; set; }
    string? HiddenTrainingTypes { get; set; }
    string? TrainingGroupMode { get; set; }
    bool TrainingDetailScaleByTime { get; set; }
    bool IsNavigationPaneVisible { get; set; }
    bool IsTrainingSessionsDetailVisible { get; set; }
    double MapDriverZoom { get; set; }
    int ValueBarScalePercent { get; set; }
    bool ShowAverageValues { get; set; }
    int ProfileZoomRangeIndex { get; set; }
    int LiveTimeWindowFreeMinutes { get; set; }
    int LiveTimeWindowProfileMinutes { get; set; }
    int LivePulseHeightPercent { get; set; }
    string? Training3DLayout { get; set; }
}
