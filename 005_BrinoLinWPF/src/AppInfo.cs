using System.Reflection;

namespace BrinoLin.WPF;

/// <summary>
/// Produktdaten aus den Attributen der Einstiegs-Assembly — eine Quelle für
/// Titelzeile und Protokoll.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Throws here if there is no entry assembly, which can happen when the code is hosted by
    /// unmanaged code or a test runner.
    /// </summary>
    private static readonly Assembly Entry = Assembly.GetEntryAssembly()!;

    /// <summary>Produktname.</summary>
    public static string Product { get; } = Entry
        .GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

    /// <summary>Versionsnummer (Major.Minor.Patch) aus der Assembly-Version.</summary>
    public static string Version { get; } =
        Entry.GetName().Version?.ToString(3) ?? string.Empty;

    /// <summary>Copyright-Vermerk.</summary>
    public static string Copyright { get; } = Entry
        .GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
}
