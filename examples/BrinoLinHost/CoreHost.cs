using BrinoLin.Core;
using BrinoLin.Core.Services;
using BrinoLin.WPF.Services;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Serilog;

namespace BrinoLin.Host;

/// <summary>
/// What the MvvmCross platform and 005's Setup do before the core runs: the container, logging,
/// navigation, the main-thread dispatcher, settings and dialogs; then the real App and the
/// app start.
/// </summary>
public static class CoreHost
{
    public static MvxNavigationService Start(ISettings settings, IDialogService dialogs)
    {
        var ioc = new MvxIoCProvider();
        Mvx.IoCProvider = ioc;

        string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BrinoLin3", "logs");
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LoggingConfig.LevelSwitch)
            .WriteTo.File(Path.Combine(logDir, "BrinoLin3-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30)
            .CreateLogger();
        ioc.RegisterSingleton<Microsoft.Extensions.Logging.ILoggerFactory>(new Serilog.Extensions.Logging.SerilogLoggerFactory(Log.Logger));

        var navigation = new MvxNavigationService(ioc);
        ioc.RegisterSingleton<IMvxNavigationService>(navigation);
        ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new MvxMainThreadAsyncDispatcher());
        ioc.RegisterSingleton(settings);
        ioc.RegisterSingleton(dialogs);

        new App().Initialize();
        var appStart = new AsyncAppStart();
        ioc.RegisterSingleton<IMvxAppStart>(appStart);
        appStart.Start();
        return navigation;
    }
}
