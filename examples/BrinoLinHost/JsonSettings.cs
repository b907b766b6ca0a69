/*
 * Keeps the settings as one JsonObject, loaded from the file once when the instance is built. Each
 * property uses its own member name as the JSON key through CallerMemberName. Get deserializes the
 * stored node or returns the property's default. Set replaces the node, rewrites the whole file
 * and then raises PropertyChanged with that same name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoLin.Core.Services;

namespace BrinoLin.Host;

/// <summary>
/// The user's settings in a small JSON file (005 keeps them in the registry); a missing value
/// gives the same default as there. Every setter writes the file and raises PropertyChanged.
/// </summary>
public class JsonSettings(string path) : ISettings
{
    /// <summary>
    /// A missing file starts an empty object, and the file is not created until the first Set.
    /// Changes made to the file later from outside are not seen.
    /// </summary>
    private readonly JsonObject values = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : [];

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BrinoLin3", "settings.json");

    /// <summary>
    /// A key that is absent, or whose JSON value is null, returns the fallback.
    /// </summary>
    private T Get<T>(T fallback, [CallerMemberName] string name = "") =>
        values[name] is { } value ? value.Deserialize<T>()! : fallback;

    /// <summary>
    /// The event is raised even when the new value equals the old one.
    /// </summary>
    private void Set<T>(T value, [CallerMemberName] string name = "")
    {
        values[name] = JsonSerializer.SerializeToNode(value);
        // The folder is created first, so the first write also works on a machine where the folder
        // does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, values.ToJsonString());
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The key is the property name, so LoginUser is stored under "LoginUser". Renaming a property
    /// would leave its stored value unread.
    /// </summary>
    public string? LoginDatabase { get => Get<string?>(null); set => Set(value); }
    public string? LoginUser { get => Get<string?>(null); set => Set(value); }
    public bool AutoLogin { get => Get(false); set => Set(value); }
    /// <summary>
    /// System.Text.Json stores the DateTime as an ISO 8601 string and reads it back through Get.
    /// </summary>
    public DateTime TestDateTimeValue { get => Get(default(DateTime)); set => Set(value); }
    public string? Language { get => Get<string?>(null); set => Set(value); }
    public string? Skin { get => Get<string?>(null); set => Set(value); }
    public string? UpdateCheckUrl { get => Get<string?>(null); set => Set(value); }
    public string? HiddenTrainingColumns { get => Get<string?>(null); set => Set(value); }
    public string? TrainingColumnOrder { get => Get<string?>(null); set => Set(value); }
    public string? TrainingFilterPeriod { get => Get<string?>(null); set => Set(value); }
    public string? TrainingFilterDateFrom { get => Get<string?>(null); set => Set(value); }
    public string? TrainingFilterDateTo { get => Get<string?>(null); set => Set(value); }
    public string? HiddenTrainingTypes { get => Get<string?>(null); set => Set(value); }
    public string? TrainingGroupMode { get => Get<string?>(null); set => Set(value); }
    public bool TrainingDetailScaleByTime { get => Get(false); set => Set(value); }
    public bool IsNavigationPaneVisible { get => Get(true); set => Set(value); }
    public bool IsTrainingSessionsDetailVisible { get => Get(true); set => Set(value); }
    public double MapDriverZoom { get => Get(14d); set => Set(value); }
    public int ValueBarScalePercent { get => Get(100); set => Set(value); }
    public bool ShowAverageValues { get => Get(true); set => Set(value); }
    public int ProfileZoomRangeIndex { get => Get(0); set => Set(value); }
    public int LiveTimeWindowFreeMinutes { get => Get(20); set => Set(value); }
    public int LiveTimeWindowProfileMinutes { get => Get(0); set => Set(value); }
    public int LivePulseHeightPercent { get => Get(60); set => Set(value); }
    public string? Training3DLayout { get => Get<string?>(null); set => Set(value); }
}
