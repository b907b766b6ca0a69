/*
 * Home view code-behind; it only loads its XAML.
 */
using MvvmCross.Platforms.Wpf.Views;

namespace BrinoLin.WPF
{
    /// <summary>
    /// HomeView
    /// </summary>
    public partial class HomeView : MvxWpfView
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
