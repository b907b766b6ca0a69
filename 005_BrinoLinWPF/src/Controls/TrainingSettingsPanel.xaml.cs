/*
 * Code-behind for a settings panel that limits the maximum bike speed box on construction and
 * closes the panel through its view model when Escape is pressed.
 */
using System.Windows;
using System.Windows.Input;
using BrinoLin.Core.ViewModels;
using BrinoLin.WPF.Converters;
using Wpf.Ui.Controls;

namespace BrinoLin.WPF.Controls;

public partial class TrainingSettingsPanel
{
	public TrainingSettingsPanel()
	{
		InitializeComponent();
		// Must follow InitializeComponent, which creates MaxBikeSpeedBox from the XAML.
		KmhInputConverter.ApplyRange(MaxBikeSpeedBox, 20, 120, 5);
	}

	private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape && DataContext is FreiesTrainingWindowViewModel vm)
		{
			vm.IsSettingsPanelOpen = false;
			// Marking the key handled stops Escape from reaching other handlers further along the
			// route.
			e.Handled = true;
		}
	}
}
