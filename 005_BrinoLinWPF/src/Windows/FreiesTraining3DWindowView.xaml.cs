/*
 * Code-behind for a training window that passes keyboard hotkeys and Ctrl+mouse-wheel steps to its
 * FreiesTrainingWindowViewModel and keeps the user's split sizes across sessions. On Loaded,
 * RestoreLayout reads a string from ISettings.Training3DLayout and applies it to six grid
 * definitions. On Closing, SaveLayout writes their current sizes back, unless the view model
 * reports a running recovery measurement, in which case the close is cancelled. Both layout
 * methods walk the same LayoutDefinitions list, so its order fixes what each stored number means.
 */
using BrinoLin.Core.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrinoLin.WPF.Windows
{
    public partial class FreiesTraining3DWindowView : MvxWindow
    {
        public FreiesTraining3DWindowView()
        {
            InitializeComponent();
            Closing += FreiesTraining3DWindowView_Closing;
            PreviewKeyDown += FreiesTraining3DWindowView_PreviewKeyDown;
            PreviewMouseWheel += FreiesTraining3DWindowView_PreviewMouseWheel;
            Loaded += FreiesTraining3DWindowView_Loaded;
        }

        /// <summary>
        /// Stored sizes are applied once per load and replace the star sizes set in XAML.
        /// </summary>
        private void FreiesTraining3DWindowView_Loaded(object sender, RoutedEventArgs e) => RestoreLayout();

        /// <summary>Spalten und Zeilen des Layouts, deren Größe gemerkt wird.</summary>
        private System.Collections.Generic.IEnumerable<DefinitionBase> LayoutDefinitions()
        {
            // The order is the order of the six numbers in the stored string: the top grid's
            // columns, then the layout grid's rows, then the bottom grid's columns. Only index 0
            // and index 2 of each grid are stored, so index 1 keeps its XAML size.
            return new DefinitionBase[]
            {
                TopGrid.ColumnDefinitions[0], TopGrid.ColumnDefinitions[2],
                LayoutGrid.RowDefinitions[0], LayoutGrid.RowDefinitions[2],
                BottomGrid.ColumnDefinitions[0], BottomGrid.ColumnDefinitions[2],
            };
        }

        /// <summary>
        /// Reads only the number of the length and ignores its unit type. A definition that is
        /// neither a column nor a row yields 0, which SaveLayout rejects.
        /// </summary>
        private static double SizeOf(DefinitionBase definition)
        {
            switch (definition)
            {
                case ColumnDefinition column:
                    return column.Width.Value;
                case RowDefinition row:
                    return row.Height.Value;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Always writes star units, so restored values act as proportions; for example, 1 and 3
        /// give a 1:3 split.
        /// </summary>
        private static void SetSize(DefinitionBase definition, double value)
        {
            var length = new GridLength(value, GridUnitType.Star);
            switch (definition)
            {
                case ColumnDefinition column:
                    column.Width = length;
                    break;
                case RowDefinition row:
                    row.Height = length;
                    break;
            }
        }

        /// <summary>
        /// Applies the stored layout only if it parses into exactly one positive, finite number per
        /// definition; otherwise the current sizes stay.
        /// </summary>
        private void RestoreLayout()
        {
            // Any exception, for example from resolving ISettings, is swallowed and leaves the
            // layout as it was.
            try
            {
                var stored = MvvmCross.Mvx.IoCProvider.Resolve<Core.Services.ISettings>().Training3DLayout;
                if (string.IsNullOrWhiteSpace(stored)) return;
                var definitions = LayoutDefinitions().ToArray();
                // Both separators split alike, so "2,1|3,1|1,1" becomes [2,1,3,1,1,1]. An
                // unparsable piece becomes NaN and fails the check below.
                var sizes = stored.Split('|', ',')
                    .Select(x => double.TryParse(x, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN)
                    .ToArray();
                if (sizes.Length != definitions.Length
                    || sizes.Any(v => !double.IsFinite(v) || v <= 0))
                {
                    return;
                }
                for (var i = 0; i < definitions.Length; i++)
                {
                    SetSize(definitions[i], sizes[i]);
                }
            }
            catch (Exception)
            {
            }
        }

        private void SaveLayout()
        {
            try
            {
                var sizes = LayoutDefinitions().Select(SizeOf).ToArray();
                // A nonpositive or nonfinite size, including the 0 from SizeOf, aborts the save
                // and keeps the previously stored string.
                if (sizes.Any(x => !double.IsFinite(x) || x <= 0)) return;
                // Writes comma pairs joined by '|', in the order RestoreLayout expects; for
                // example, sizes 1.5, 2, 1, 1, 3, 1 give "1.5,2|1,1|3,1".
                MvvmCross.Mvx.IoCProvider.Resolve<Core.Services.ISettings>().Training3DLayout =
                    $"{F(sizes[0])},{F(sizes[1])}|{F(sizes[2])},{F(sizes[3])}|{F(sizes[4])},{F(sizes[5])}";
            }
            catch (Exception)
            {
            }

            // Round-trip format in invariant culture, so the decimal separator is always '.' and
            // parsing the text back in RestoreLayout gives the same double.
            string F(double d) => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void FreiesTraining3DWindowView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // ENTER schließt Einstellungs- und Hilfebereich, wenn einer offen steht.
            if (e.Key == Key.Enter && ViewModel is Core.ViewModels.FreiesTrainingWindowViewModel enterViewModel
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
                (ViewModel as Core.ViewModels.FreiesTrainingWindowViewModel)?.HandleHotkey(TrainingHotkey.ZoomReset);
                e.Handled = true;
                return;
            }
            // The remaining hotkeys yield to a focused TextBox, so those letters can be typed.
            if (Keyboard.FocusedElement is TextBox) return;
            // Keys without a mapping give null; this includes Enter when no panel is open.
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
            (ViewModel as Core.ViewModels.FreiesTrainingWindowViewModel)?.HandleHotkey(hotkey.Value);
            e.Handled = true;
        }

        /// <summary>Strg + Mausrad ändert die Skala des Wertebalkens.</summary>
        private void FreiesTraining3DWindowView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Requires exactly Ctrl, so Ctrl+Shift does not count. Any delta becomes one step:
            // +120 gives +1 and -240 gives -1.
            if (Keyboard.Modifiers != ModifierKeys.Control || e.Delta == 0) return;
            (ViewModel as Core.ViewModels.FreiesTrainingWindowViewModel)?.ChangeValueBarScale(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        private void FreiesTraining3DWindowView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var viewModel = ViewModel as Core.ViewModels.FreiesTrainingWindowViewModel;
            // If ViewModel is null or of another type, this test is false and the window closes.
            if (viewModel?.RecoveryMeasurementInProgress == true)
            {
                e.Cancel = true; // Recovery-Messung muss erst abgeschlossen sein
                return;
            }
            // The layout is saved only for a close that goes ahead, and before the view model is
            // prepared for closing.
            SaveLayout();
            viewModel?.PrepareClose();
        }
    }
}
