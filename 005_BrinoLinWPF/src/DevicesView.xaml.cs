/*
 * Links the devices view to its DevicesViewModel. It reports when the view is loaded and unloaded,
 * and commits edits as they happen. The name boxes send their text when they lose focus, and a
 * port choice or power range change triggers the ergometer commit. Every handler does nothing when
 * DataContext is not a DevicesViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using BrinoLin.Core.ViewModels;
using MvvmCross.Platforms.Wpf.Views;

namespace BrinoLin.WPF;

/// <summary>
/// DevicesView
/// </summary>
public partial class DevicesView : MvxWpfView
{
    public DevicesView()
    {
        InitializeComponent();
        // Loaded and Unloaded can fire again on every switch away and back, so activation follows
        // each visit.
        Loaded += (a, b) => (DataContext as DevicesViewModel)?.OnViewActivated();
        Unloaded += (a, b) => (DataContext as DevicesViewModel)?.OnViewDeactivated();
    }

    private void ErgometerName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            var name = textBox.Text;
            if (this.DataContext is DevicesViewModel viewModel)
            {
                // The returned task is discarded, so this handler neither waits for the commit nor
                // sees its errors.
                _ = viewModel.CommitErgometerNameAsync(name);
            }
        }
    }

    private void PulsmesserName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            var name = textBox.Text;
            if (this.DataContext is DevicesViewModel viewModel)
            {
                _ = viewModel.CommitPulsmesserNameAsync(name);
            }
        }
    }

    /// <summary>
    /// Nach Wahl aus der Liste direkt übernehmen — ohne auf den
    /// Fokuswechsel / PropertyChanged des Bindings zu warten.
    /// </summary>
    private void SerialPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _ = CommitErgometerAsync();
    }

    /// <summary>
    /// Spinner: geänderten Leistungsbereich übernehmen.
    /// </summary>
    private void PowerRange_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        // Erst nachdem die Bindung den neuen Wert geschrieben hat —
        // daher mit Hintergrund-Priorität.
        Dispatcher.InvokeAsync(CommitErgometerAsync, System.Windows.Threading.DispatcherPriority.Background);
    }

    private Task CommitErgometerAsync()
    {
        // Without a DevicesViewModel a completed task is returned, so callers can always await the
        // result.
        return (DataContext as DevicesViewModel)?.CommitErgometerAsync()
            ?? Task.CompletedTask;
    }

    private Task CommitPulsmesserAsync()
    {
        return (DataContext as DevicesViewModel)?.CommitPulsmesserAsync()
            ?? Task.CompletedTask;
    }
}
