using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BrinoLin.Core.Services;

/// <summary>
/// Prüft, ob es eine neuere Version gibt. Der Server antwortet mit
/// {"version":"3.2.0"}. Ist die Version höher als die laufende, wird sie
/// zurückgegeben.
/// </summary>
public class UpdateCheckService
{
    public const string VersionUrl = "https://downloads.example/version.json";
    public const string DownloadUrl = "https://downloads.example/download.html";

    /// <summary>Kurzes Timeout, kein Installer, nur eine Zahl.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private Task<Version?>? check;

    public UpdateCheckService(ILogger<UpdateCheckService> logger, ISettings settings)
    {
        Logger = logger;
        Settings = settings;
    }

    private ILogger Logger { get; }

    private ISettings Settings { get; }

    /// <summary>The address set in the settings, else the fixed one.</summary>
    private string Url => string.IsNullOrWhiteSpace(Settings.UpdateCheckUrl) ? VersionUrl : Settings.UpdateCheckUrl;

    /// <summary>
    /// Neuere Version oder null. Das Ergebnis wird pro Instanz gecacht,
    /// der Server wird also höchstens einmal gefragt.
    /// </summary>
    public Task<Version?> GetNewerVersionAsync() => check ??= CheckAsync();

    private async Task<Version?> CheckAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(Url);
            if (!TryParseLatestVersion(json, out var latest))
            {
                Logger.LogWarning("Versionsprüfung: {Url} enthält keine gültige Version", Url);
                return null;
            }
            // Versions are compared as major.minor.build only, so a revision part never makes a
            // build count as newer.
            var current = System.Reflection.Assembly.GetEntryAssembly()!.GetName().Version!;
            bool newer = IsNewer(latest, current);
            Logger.LogInformation("Versionsprüfung: aktuell {Current}, neueste {Latest}",
                current.ToString(3), latest!.ToString(3));
            return newer ? latest : null;
        }
        catch (Exception exception)
        {
            // Logged at information level because being offline or timing out after five seconds
            // is expected, and the caller only sees null.
            Logger.LogInformation(exception, "Versionsprüfung nicht möglich");
            return null;
        }
    }

    internal static bool TryParseLatestVersion(string json, out Version? version)
    {
        version = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Anything other than an object with a string "version" property counts as no version;
            // JSON syntax errors are caught below.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("version", out var value)
                && value.ValueKind == JsonValueKind.String
                && Version.TryParse(value.GetString(), out var parsed))
            {
                version = Normalize(parsed);
                return true;
            }
        }
        catch (JsonException)
        {
        }
        return false;
    }

    internal static bool IsNewer(Version? latest, Version? current) =>
        Normalize(latest) > Normalize(current);

    /// <summary>
    /// A missing build part (-1 in Version) is treated as 0, so "3.2" and "3.2.0" compare equal.
    /// </summary>
    private static Version Normalize(Version? v) =>
        new(v!.Major, v.Minor, Math.Max(v.Build, 0));
}
