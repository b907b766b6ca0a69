/*
 * Configures MvvmCross for the WPF host. It registers settings and dialog services first and hooks
 * language changes to a refresh of all windows. It then registers AsyncAppStart and supplies the
 * custom presenter and the core App. CreateLogFactory sets up the global Serilog logger, writes a
 * startup entry and wraps it as a Microsoft.Extensions.Logging factory, while CreateLogProvider
 * returns the null provider.
 */
using System.IO;
using BrinoLin.Core.Services;
using BrinoLin.WPF.Services;
using BrinoLin.WPF.Skins;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using Serilog;

namespace BrinoLin.WPF
{
    public class Setup : MvxWpfSetup
    {
        protected override void InitializeFirstChance(IMvxIoCProvider iocProvider)
        {
            // After the base work, one Settings instance is registered eagerly, and DialogService
            // is built only on its first resolve.
            base.InitializeFirstChance(iocProvider);
            // Service für die Einstellungen
            Mvx.IoCProvider!.RegisterSingleton<ISettings>(new Settings());
            // DialogService
            Mvx.IoCProvider!.LazyConstructAndRegisterSingleton<IDialogService, DialogService>();
        }

        protected override void InitializeLastChance(IMvxIoCProvider iocProvider)
        {
            base.InitializeLastChance(iocProvider);

            // Sprachwechsel → alle Fenster auf dem UI-Thread neu übersetzen.
            if (iocProvider.Resolve<IMvxTextProvider>() is ResxTextProvider provider)
            {
                // Only a ResxTextProvider is hooked. Dispatcher.Invoke runs the refresh
                // synchronously on the UI thread and blocks whoever raised LanguageChanged until
                // every window has been refreshed.
                provider.LanguageChanged += (_, _) =>
                    System.Windows.Application.Current!.Dispatcher.Invoke(
                        LanguageRefreshService.RefreshAllWindows);
            }

            // AsyncAppStart is registered as the app start after the base initialisation has run.
            Mvx.IoCProvider!.RegisterSingleton<IMvxAppStart>(new AsyncAppStart());
        }

        /// <summary>
        /// Eigener Presenter (siehe MvxCloseableWpfViewPresenter).
        /// </summary>
        protected override IMvxWpfViewPresenter CreateViewPresenter(System.Windows.Controls.ContentControl root)
            => new MvxCloseableWpfViewPresenter(root);

        protected override IMvxApplication CreateApp(IMvxIoCProvider iocProvider)
            => new Core.App();

        protected override Microsoft.Extensions.Logging.ILoggerProvider? CreateLogProvider()
            => Microsoft.Extensions.Logging.Abstractions.NullLoggerProvider.Instance;

        /// <summary>
        /// Protokolldatei (Serilog): liegt im lokalen Anwendungsdatenordner
        /// (%LOCALAPPDATA%) unter BrinoLin3\logs, eine Datei pro Tag,
        /// höchstens 30 Dateien.
        /// </summary>
        protected override Microsoft.Extensions.Logging.ILoggerFactory? CreateLogFactory()
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrinoLin3", "logs");
            // The level is read from LoggingConfig.LevelSwitch, so changing the switch alters
            // verbosity without rebuilding the logger. The filter drops a warning only when level,
            // template start and rendered text all match. Daily rolling inserts the date into the
            // file name, 1024 * 1024 * 1024 caps each file at 1 GiB, and only the newest 30 files
            // are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LoggingConfig.LevelSwitch)
                .Enrich.FromLogContext()
                // Die Warnung zur fehlenden View-Model-Zuordnung für das
                // Hauptfenster ist irreführend und entfällt.
                .Filter.ByExcluding(e => e.Level == Serilog.Events.LogEventLevel.Warning
                    && e.MessageTemplate.Text.StartsWith(
                           "No view model association found for candidate view")
                    && e.RenderMessage().Contains("MainWindow"))
                .WriteTo.File(
                    Path.Combine(logDir, "BrinoLin3-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}\t{Level:u3}\t{SourceContext}\t{Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    retainedFileCountLimit: 30)
                .CreateLogger();
            // Records product, version, a fixed commit string, OS, runtime version and culture
            // name, so each log file shows what produced it.
            Serilog.Log.ForContext<Setup>()
                .Information("{Product} {Version} (Commit {Commit}) gestartet ({OS}, .NET {Runtime}, Kultur {Culture})",
                    AppInfo.Product, AppInfo.Version, "88fbd52",
                    System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    Environment.Version, System.Globalization.CultureInfo.CurrentCulture.Name);
            // dispose: true makes this factory close the global Serilog logger when the factory
            // itself is disposed.
            return new Serilog.Extensions.Logging.SerilogLoggerFactory(Serilog.Log.Logger, dispose: true);
        }
    }
}
