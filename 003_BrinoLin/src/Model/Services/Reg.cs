/*
 * Keeps two diagnostic settings, serial-port logging and the log level, in a registry key under
 * the current user on Windows, and in static fields elsewhere. The key is opened lazily on first
 * Windows access and kept for the rest of the process. Each property checks the OS on every call
 * to choose between the registry and the field.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;

namespace BrinoLin.Model.Services;

[SupportedOSPlatform("windows")]
public static class Reg
{
    private static RegistryKey regKey;

    // Off Windows there is no registry: the values live for this run only.
    private static bool enableSerialPortLogging;
    private static LogLevel logLevel = LogLevel.Information;

    /// <summary>
    /// Opens Software and the subkey with write access, creating either if it is absent, so later
    /// SetValue calls can write.
    /// </summary>
    private static RegistryKey RegKey
    {
        get
        {
            if (regKey == null)
            {
                var software = Registry.CurrentUser.OpenSubKey("Software", true) ?? Registry.CurrentUser.CreateSubKey("Software");
                regKey = software.OpenSubKey("BrinoLin3", true) ?? software.CreateSubKey("BrinoLin3");
            }
            return regKey;
        }
    }

    public static bool EnableSerialPortLogging
    {
        // Stored as 1 or 0, which SetValue writes as a DWORD for an int. A missing value reads as
        // 0, and any value other than 1 reads as false.
        get => !OperatingSystem.IsWindows() ? enableSerialPortLogging : 1 == Convert.ToInt32(RegKey.GetValue("EnableSerialPortLogging",
            defaultValue: 0));
        set
        {
            if (!OperatingSystem.IsWindows()) enableSerialPortLogging = value;
            else RegKey.SetValue("EnableSerialPortLogging",
            value ? 1 : 0);
        }
    }

    public static LogLevel LogLevel
    {
        // Stored as the enum name. A missing, non-string or unparsable value reads as Information.
        get => !OperatingSystem.IsWindows() ? logLevel : Enum.TryParse(RegKey.GetValue("LogLevel", null) as string,
            out LogLevel result) ? result : LogLevel.Information;
        set
        {
            if (!OperatingSystem.IsWindows()) logLevel = value;
            else RegKey.SetValue("LogLevel", value.ToString());
        }
    }
}
