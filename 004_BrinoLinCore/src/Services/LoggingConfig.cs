/*
 * Keeps the Serilog minimum level and the stored Microsoft log level in step: a shared level
 * switch starts from the stored level, and ApplyLogLevel updates both of them at runtime.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using BrinoLin.Model.Services;

using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace BrinoLin.Core.Services
{
    public static class LoggingConfig
    {
        public static readonly LoggingLevelSwitch LevelSwitch = new(ToSerilogLevel(Reg.LogLevel));

        /// <summary>
        /// Wendet den Log-Level zur Laufzeit an: Serilog über <see cref="LevelSwitch"/>,
        /// Microsoft-ILogger über <see cref="Reg.LogLevel"/>.
        /// </summary>
        public static void ApplyLogLevel(LogLevel level)
        {
            Reg.LogLevel = level;
            LevelSwitch.MinimumLevel = ToSerilogLevel(level);
        }

        /// <summary>
        /// Maps each Microsoft level to its Serilog counterpart, so Trace becomes Verbose and
        /// Critical becomes Fatal. Any other value, such as LogLevel.None, falls back to
        /// Information.
        /// </summary>
        public static LogEventLevel ToSerilogLevel(LogLevel level) => level switch
        {
            LogLevel.Trace => LogEventLevel.Verbose,
            LogLevel.Debug => LogEventLevel.Debug,
            LogLevel.Information => LogEventLevel.Information,
            LogLevel.Warning => LogEventLevel.Warning,
            LogLevel.Error => LogEventLevel.Error,
            LogLevel.Critical => LogEventLevel.Fatal,
            _ => LogEventLevel.Information
        };
    }
}
