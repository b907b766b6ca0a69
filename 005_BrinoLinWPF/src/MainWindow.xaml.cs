/*
 * Sets the window title from product name and version, applies the dark caption once the window
 * handle exists, and guards closing. Closing is refused with an info dialog while free training or
 * a migration is running. Otherwise, unsaved changes cancel the close and ask for confirmation,
 * and after a yes the window closes itself again.
 */
using System.Windows;
using BrinoLin.Core.Services;
using BrinoLin.WPF.Services;
using MvvmCross;

namespace BrinoLin.WPF
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = $"{AppInfo.Product} {AppInfo.Version}";
            Closing += MainWindow_Closing;
            SourceInitialized += (_, _) => ApplyDarkModeCaption(App.Skin == Core.Skins.Skin.Dark);
        }

        public void ApplyDarkModeCaption(bool dark) => WindowChromeHelper.ApplyDarkModeCaption(this, dark);

        /// <summary>
        /// Set only after the user agreed to leave, so the second Close skips the unsaved-changes
        /// question. The training and migration checks still run before it.
        /// </summary>
        private bool closeConfirmed;

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            var brinoLinApplication = Mvx.IoCProvider!.Resolve<BrinoLinApplication>();
            if (brinoLinApplication.FreiesTrainingRunning)
            {
                e.Cancel = true;
                Mvx.IoCProvider!.Resolve<IDialogService>()
                    .Info(Mvx.IoCProvider!.Resolve<MvvmCross.Localization.IMvxTextProvider>()
                        .GetText(null, nameof(MainWindow), "CannotCloseDuringTraining"));
                return;
            }
            if (brinoLinApplication.MigrationRunning)
            {
                e.Cancel = true;
                Mvx.IoCProvider!.Resolve<IDialogService>()
                    .Info(Mvx.IoCProvider!.Resolve<MvvmCross.Localization.IMvxTextProvider>()
                        .GetText(null, nameof(MainWindow), "CannotCloseDuringMigration"));
                return;
            }

            if (closeConfirmed) return;

            // Nicht gespeicherte Änderungen: einmal nachfragen, bevor das
            // Fenster geschlossen wird.
            var guard = brinoLinApplication.UnsavedChangesGuard;
            if (guard != null && guard.HasUnsavedChanges)
            {
                e.Cancel = true;
                // The close is cancelled synchronously first, because the Closing event cannot
                // wait for the asynchronous dialog.
                _ = ConfirmAndCloseAsync(guard);
            }
        }

        private async System.Threading.Tasks.Task ConfirmAndCloseAsync(Core.ViewModels.IUnsavedChangesGuard guard)
        {
            // Yield lets the Closing handler return before the confirmation dialog opens.
            await System.Threading.Tasks.Task.Yield();
            if (!await guard.ConfirmLeaveAsync()) return;
            closeConfirmed = true;
            Close();
        }
    }
}
