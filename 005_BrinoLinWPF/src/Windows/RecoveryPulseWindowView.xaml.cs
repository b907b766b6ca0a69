/*
 * Modal MvvmCross window whose code-behind only loads its markup and, once loaded, calls
 * WindowScreenCentering.CenterOnOwnersScreen.
 */
using System.Windows;
using BrinoLin.WPF.Services;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;

namespace BrinoLin.WPF.Windows;

[MvxWindowPresentation(Modal = true)]
public partial class RecoveryPulseWindowView : MvxWindow
{
    public RecoveryPulseWindowView()
    {
        InitializeComponent();
        Loaded += (_, _) => WindowScreenCentering.CenterOnOwnersScreen(this);
    }
}
