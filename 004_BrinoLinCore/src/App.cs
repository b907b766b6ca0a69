/*
 * Sets up the application when MvvmCross initializes it. Initialize reads the settings service,
 * which must already be registered, and subscribes to its changes. It then fills the IoC container
 * through RegisterServices and names the splash screen as the start view model. A later change of
 * the Language setting is pushed into the registered text provider, so localized text follows the
 * setting without re-registering anything.
 */
using BrinoLin.Ec2;
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Strava;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model.Services;
using BrinoLin.Selections;

using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.ViewModels;
using System.ComponentModel;

namespace BrinoLin.Core
{
    public class App : MvxApplication
    {
        public override void Initialize()
        {
            ISettings settings = Mvx.IoCProvider.Resolve<ISettings>();
            // The handler is attached before any service is built. It stays attached for the life
            // of the settings object.
            settings.PropertyChanged += Settings_PropertyChanged;
            RegisterServices(Mvx.IoCProvider, settings);
            // This must follow RegisterServices. Resolving BrinoLinApplication builds the lazy
            // singleton registered there, and that same instance then also serves as
            // IConnectedUserAccessor.
            Mvx.IoCProvider.RegisterSingleton<IConnectedUserAccessor>(Mvx.IoCProvider.Resolve<BrinoLinApplication>());
            RegisterAppStart<SplashScreenViewModel>();
        }

        /// <summary>
        /// Mixes three lifetimes. RegisterSingleton stores an instance built right here, and
        /// LazyConstructAndRegisterSingleton builds one shared instance on first resolve.
        /// RegisterType gives a new instance on every resolve. It is internal static and takes the
        /// container and settings as parameters, so it can fill any IMvxIoCProvider, not only the
        /// global one.
        /// </summary>
        internal static void RegisterServices(IMvxIoCProvider ioc, ISettings settings)
        {
            ioc.RegisterSingleton<ImageService>(new ImageService());
            ioc.LazyConstructAndRegisterSingleton<BrinoLinApplication, BrinoLinApplication>();
            // A factory instead of a plain type registration, so every resolved EcContext is built
            // with the settings instance passed in here rather than one the container would pick.
            ioc.RegisterType<EcContext>(() =>
            {
                return new EcContext(settings);
            });
            ioc.LazyConstructAndRegisterSingleton<SelectionEntries, SelectionEntries>();
            ioc.RegisterType<IMigrationService, MigrationService>();
            ioc.RegisterType<ICalculationService, CalculationService>();
            ioc.RegisterType<Prefs>();
            ioc.RegisterType<LatLonBackfillService>();
            ioc.RegisterType<TrainingLoadBackfillService>();
            ioc.LazyConstructAndRegisterSingleton<UpdateCheckService, UpdateCheckService>();
            ioc.LazyConstructAndRegisterSingleton<StravaClient, StravaClient>();
            ioc.RegisterType<IStravaSettings, PrefsStravaSettings>();
            ioc.RegisterType<StravaUploadFlow>();
            // The provider gets the same settings instance, and Settings_PropertyChanged later
            // switches its language in place.
            ioc.RegisterSingleton<IMvxTextProvider>(new ResxTextProvider(settings));
            ioc.RegisterType<KettlerErgometer>();
            ioc.RegisterType<BleFtmsErgometer>();
            ioc.RegisterType<IErgometerFactory, Services.ErgometerFactory>();
            ioc.RegisterType<Services.Ble.IBleFtmsScanner, Services.Ble.BleFtmsScanner>();
            ioc.RegisterType<Services.Ble.IBleHrsScanner, Services.Ble.BleHrsScanner>();
        }

        /// <summary>
        /// Compares PropertyName against literal strings, so renaming the setting properties
        /// silently stops these branches from running.
        /// </summary>
        void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Language")
            {
                ISettings settings = Mvx.IoCProvider.Resolve<ISettings>();
                // Only a ResxTextProvider can change language. Any other registered
                // IMvxTextProvider leaves the change without effect.
                if (Mvx.IoCProvider.Resolve<IMvxTextProvider>() is ResxTextProvider resxTextProvider)
                    resxTextProvider.SetLanguage(settings.Language);
            }
            else if (e.PropertyName == "LoginDatabase")
            {
                ISettings settings = Mvx.IoCProvider.Resolve<ISettings>();
            }
        }
    }
}
