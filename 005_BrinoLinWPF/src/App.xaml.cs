/*
 * Acts as the WPF application object. At startup it routes unhandled exceptions to the Serilog
 * log, makes element language follow the current culture, and applies the skin read from the
 * settings. The static Skin property is shared state that ApplyTheme, MainWindow and the window
 * presenter read to choose the WPF UI theme and the dark caption. ChangeSkin repeats the resource
 * refresh at run time, and OnExit writes a last log entry before flushing.
 */
using System.Windows;
using BrinoLin.Core.Skins;
using BrinoLin.WPF.Services;
using MvvmCross;
using MvvmCross.Core;
using MvvmCross.Platforms.Wpf.Views;

namespace BrinoLin.WPF
{
    public partial class App : MvxApplication
    {
        protected override void RegisterSetup()
        {
            // MvvmCross builds the container, presenter and log factory through this Setup type.
            this.RegisterSetupType<Setup>();
        }

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // Globale Behandlung unbehandelter Ausnahmen und abgebrochener
            // Hintergrundaufgaben -> alles geht ins Protokoll statt verloren
            // zu gehen.
            RegisterCrashLogging();

            // The default Language of every FrameworkElement becomes the current culture's IETF
            // tag, so number and date formatting in bindings follows the user's culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(
                        System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

            // Each window, once loaded, also gets the same tag as a local Language value.
            EventManager.RegisterClassHandler(typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) =>
                {
                    if (s is Window window)
                    {
                        window.Language = System.Windows.Markup.XmlLanguage.GetLanguage(
                            System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
                    }
                }));

            // Skin aus den Einstellungen laden und Ressourcen anwenden
            if (Enum.TryParse(new Settings().Skin, out Skin skin))
            {
                // If the stored name does not parse as a Skin, Skin keeps its previous value,
                // which at startup is the enum default.
                Skin = skin;
            }
            foreach (var dic in Resources.MergedDictionaries)
            {
                if (dic is Skins.SkinResourceDictionary skinDic)
                {
                    skinDic.UpdateSource();
                }
            }
            // Runs after Skin is set, because both the theme and the caption depend on it.
            ApplyTheme();
        }

        /// <summary>
        /// Registriert die globalen Ausnahme-Handler. Unbehandelte
        /// Ausnahmen und nicht beobachtete Task-Ausnahmen landen im
        /// Protokoll.
        /// </summary>
        private void RegisterCrashLogging()
        {
            // Handled is left unchanged, so the exception is only recorded and WPF's own handling
            // continues.
            DispatcherUnhandledException += (_, args) =>
            {
                Serilog.Log.ForContext<App>()
                    .Fatal(args.Exception, "Unbehandelte Ausnahme im UI-Thread");
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                Serilog.Log.ForContext<App>()
                    .Fatal(args.ExceptionObject as Exception,
                        "Unbehandelte Ausnahme ({Terminating})",
                        args.IsTerminating ? "App wird beendet" : "App läuft weiter");
                // A terminating runtime flushes here so that buffered entries reach the file
                // before the process ends.
                if (args.IsTerminating)
                {
                    Serilog.Log.CloseAndFlush();
                }
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Serilog.Log.ForContext<App>()
                    .Error(args.Exception, "Nicht beobachtete Task-Ausnahme");
            };
        }

        /// <summary>
        /// Protokolliert das Ende der App und schließt die Protokolldatei.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Serilog.Log.ForContext<App>()
                .Information("{Product} beendet (Exit-Code {ExitCode})",
                    AppInfo.Product, e.ApplicationExitCode);
            base.OnExit(e);
            // Flushed last so that the exit entry and anything logged during base.OnExit are
            // written.
            Serilog.Log.CloseAndFlush();
        }

        /// <summary>
        /// Gets or sets the current theme
        /// </summary>
        public static Skin Skin { get; set; }

        /// <summary>
        /// Changes the skin and updates resources
        /// </summary>
        public void ChangeSkin(Skin newSkin)
        {
            Skin = newSkin;

            // Skin dictionaries rebuild their own source. Any other dictionary with a Source is
            // reloaded by assigning the same Uri again, and dictionaries without a Source stay
            // untouched.
            foreach (var dic in Resources.MergedDictionaries)
            {
                if (dic is Skins.SkinResourceDictionary skinDic)
                {
                    skinDic.UpdateSource();
                }
                else if (dic.Source != null)
                {
                    // Reload theme dictionary
                    dic.Source = dic.Source;
                }
            }

            ApplyTheme();
        }

        private void ApplyTheme()
        {
            // Only Light maps to the light WPF UI theme; every other skin uses the dark theme.
            var appTheme = Skin == Skin.Light
                ? Wpf.Ui.Appearance.ApplicationTheme.Light
                : Wpf.Ui.Appearance.ApplicationTheme.Dark;

            foreach (var dic in Resources.MergedDictionaries)
            {
                if (dic is Wpf.Ui.Markup.ThemesDictionary themesDic)
                {
                    themesDic.Theme = appTheme;
                }
            }

            Wpf.Ui.Appearance.ApplicationAccentColorManager.ApplySystemAccent();

            // MainWindow is null or another type before the main window exists, and then only
            // resources change. The caption turns dark only for Skin.Dark, so any other non-light
            // skin gets the dark theme without a dark caption.
            if (MainWindow is MainWindow main)
            {
                main.ApplyDarkModeCaption(Skin == Skin.Dark);
            }
        }
    }
}
