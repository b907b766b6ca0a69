using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace BrinoLin.Core.Services;

/// <summary>
/// Beendet AntInterface-Prozesse, die von einem früheren Lauf übrig sind und den ANT-Stick noch
/// belegen. Nur Prozesse genau dieser Programmdatei werden beendet.
/// </summary>
public static class AntInterfaceOrphans
{
    public static void KillOrphans(string exePath, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            return;
        string fullPath = Path.GetFullPath(exePath);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
        {
            using (process)
            {
                try
                {
                    if (!string.Equals(process.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    process.Kill();
                    logger.LogInformation("Verwaiste AntInterface (PID {Pid}) beendet.", process.Id);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    // Already gone, or not ours to inspect.
                    logger.LogDebug("AntInterface-Prozess {Pid} nicht geprüft: {Reason}", process.Id, ex.Message);
                }
            }
        }
    }
}
