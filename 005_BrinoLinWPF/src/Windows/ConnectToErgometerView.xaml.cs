/*
 * Code-behind for a modal MvvmCross window. Once it has loaded, it hands itself to
 * WindowScreenCentering.CenterOnOwnersScreen to be positioned.
 */
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using System.Windows;

namespace BrinoLin.WPF.Windows
{
    [MvxWindowPresentation(Modal = true)]
    public partial class ConnectToErgometerView : MvxWindow
    {
        public ConnectToErgometerView()
        {
            this.InitializeComponent();
            Loaded += (_, _) => Services.WindowScreenCentering.CenterOnOwnersScreen(this);
        }
    }
}
