using BrinoLin.Core.ViewModels;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrinoLin.WPF.Windows
{
    [MvxWindowPresentation(Modal = true)]
    public partial class InitialUserSetupView : MvxWindow
    {
        public InitialUserSetupView()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                Services.WindowScreenCentering.CenterOnOwnersScreen(this);
                // Fokus ins erste Eingabefeld, damit der Nutzer gleich tippen kann.
                UserIdTextBox.Focus();
                // Both calls are used: Focus sets logical focus and Keyboard.Focus makes the box
                // take keystrokes at once.
                Keyboard.Focus(UserIdTextBox);
            };
        }

        /// <summary>Bei Änderung der Eingaben die berechneten Felder auffrischen.</summary>
        private void RecomputeZones(object sender, RoutedEventArgs e)
        {
            if (DataContext is InitialUserSetupViewModel viewModel)
            {
                viewModel.RefreshComputedFields();
            }
        }

        /// <summary>Anlegen-Befehl neu prüfen, wenn sich die UserID ändert.</summary>
        private void UserIdChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is InitialUserSetupViewModel viewModel)
            {
                // The create command's availability depends on the UserID, so WPF must requery it
                // on each change.
                viewModel.CreateUserCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
