/*
 * Code-behind for a training window that sizes its three stacked rows from its
 * FreiesTrainingWindowViewModel and passes hotkeys and Ctrl+mouse-wheel steps to it. It follows
 * the current DataContext, subscribes to its PropertyChanged, and recomputes the row heights
 * whenever PulseHeightPercent or IsTopographicProfile changes. Closing is cancelled while a
 * recovery measurement is in progress; otherwise the view model's PrepareClose runs.
 */
using BrinoLin.Core.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrinoLin.WPF.Windows
{
    public partial class FreiesTrainingWindowView : MvxWindow
    {
        public FreiesTrainingWindowView()
        {
            InitializeComponent();
            Closing += FreiesTrainingWindowView_Closing;
            PreviewKeyDown += FreiesTrainingWindowView_PreviewKeyDown;
            PreviewMouseWheel += FreiesTrainingWindowView_PreviewMouseWheel;
            DataContextChanged += FreiesTrainingWindowView_DataContextChanged;
        }

        private void FreiesTrainingWindowView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribes the previous view model so it no longer updates this window, then
            // subscribes the new one.
            if (e.OldValue is FreiesTrainingWindowViewModel oldViewModel)
            {
                oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            if (e.NewValue is FreiesTrainingWindowViewModel newViewModel)
            {
                newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
            // Runs for every context change. If the new context is not a matching view model,
            // UpdateRowHeights returns and the current heights remain.
            UpdateRowHeights();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property are ignored.
            if (e.PropertyName == nameof(FreiesTrainingWindowViewModel.PulseHeightPercent)
                || e.PropertyName == nameof(FreiesTrainingWindowViewModel.IsTopographicProfile))
            {
                UpdateRowHeights();
            }
        }

        private void UpdateRowHeights()
        {
            if (DataContext is not FreiesTrainingWindowViewModel viewModel) return;
            // Topographic mode uses fixed proportions of 35:25:40 and ignores PulseHeightPercent.
            if (viewModel.IsTopographicProfile)
            {
                UpperRow.Height = new GridLength(35, GridUnitType.Star);
                MiddleRow.Height = new GridLength(25, GridUnitType.Star);
                LowerRow.Height = new GridLength(40, GridUnitType.Star);
                return;
            }
            // Otherwise the middle row collapses to 0, and the pulse share and its remainder split
            // 100 star units; for example, 30 gives 30* above and 70* below.
            UpperRow.Height = new GridLength(viewModel.PulseHeightPercent, GridUnitType.Star);
            MiddleRow.Height = new GridLength(0, GridUnitType.Star);
            LowerRow.Height = new GridLength(100 - viewModel.PulseHeightPercent, GridUnitType.Star);
        }

        private void FreiesTrainingWindowView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // ENTER schließt Einstellungs- und Hilfebereich, wenn einer offen steht.
            if (e.Key == Key.Enter && ViewModel is FreiesTrainingWindowViewModel enterViewModel
                && (enterViewModel.IsSettingsPanelOpen || enterViewModel.IsHelpOpen))
            {
                enterViewModel.IsSettingsPanelOpen = false;
                enterViewModel.IsHelpOpen = false;
                e.Handled = true;
                return;
            }

            // Z is handled before the TextBox check, so it resets the zoom even while a text box
            // has focus, and the letter is not typed there.
            if (e.Key == Key.Z)
            {
                (ViewModel as FreiesTrainingWindowViewModel)?.HandleHotkey(TrainingHotkey.ZoomReset);
                e.Handled = true;
                return;
            }
            // The other hotkeys yield to a focused TextBox, so those letters can be typed.
            if (Keyboard.FocusedElement is TextBox) return;
            TrainingHotkey? hotkey = e.Key switch
            {
                Key.K => TrainingHotkey.ToggleCountDown,
                Key.L => TrainingHotkey.ToggleCountUp,
                Key.M => TrainingHotkey.ToggleTargetCadence,
                Key.N => TrainingHotkey.ToggleActualCadence,
                Key.O => TrainingHotkey.ToggleSlope,
                Key.P => TrainingHotkey.TogglePulsBar,
                Key.J => TrainingHotkey.ToggleUphill,
                Key.U => TrainingHotkey.ToggleTimer,
                Key.W => TrainingHotkey.ToggleSpeed,
                Key.S => TrainingHotkey.ToggleDistance,
                Key.Q => TrainingHotkey.ToggleWindShield,
                Key.T => TrainingHotkey.ToggleTotalTimer,
                Key.Y => TrainingHotkey.ToggleDate,
                Key.X => TrainingHotkey.TogglePower,
                _ => (TrainingHotkey?)null,
            };
            // Unmapped keys stay unhandled and keep routing normally.
            if (hotkey is null) return;
            (ViewModel as FreiesTrainingWindowViewModel)?.HandleHotkey(hotkey.Value);
            e.Handled = true;
        }

        /// <summary>Strg + Mausrad ändert die Skala des Wertebalkens.</summary>
        private void FreiesTrainingWindowView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Requires exactly Ctrl; any nonzero delta becomes a single step of +1 or -1 according
            // to its sign.
            if (Keyboard.Modifiers != ModifierKeys.Control || e.Delta == 0) return;
            (ViewModel as FreiesTrainingWindowViewModel)?.ChangeValueBarScale(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        private void FreiesTrainingWindowView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var viewModel = ViewModel as FreiesTrainingWindowViewModel;
            // If ViewModel is null or of another type, this test is false and the window closes
            // without calling PrepareClose.
            if (viewModel?.RecoveryMeasurementInProgress == true)
            {
                e.Cancel = true; // Recovery-Messung muss erst abgeschlossen sein
                return;
            }
            viewModel?.PrepareClose();
        }
    }
}
