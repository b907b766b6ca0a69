// Stands in for WPF-UI: the application themes and the accent colour.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast,
    }

    public static class ApplicationAccentColorManager
    {
        /// <summary>Puts the system's accent colour and its brush into the application's resources.</summary>
        public static void ApplySystemAccent()
        {
            var accent = SystemParameters.WindowGlassColor;
            Application.Current.Resources["SystemAccentColor"] = accent;
            Application.Current.Resources["AccentFillColorDefaultBrush"] = new SolidColorBrush(accent);
        }
    }
}

namespace Wpf.Ui.Markup
{
    using Wpf.Ui.Appearance;

    /// <summary>The theme's window background and text brushes, for the theme set.</summary>
    public class ThemesDictionary : ResourceDictionary
    {
        private ApplicationTheme theme;

        public ApplicationTheme Theme
        {
            get => theme;
            set
            {
                theme = value;
                var dark = value != ApplicationTheme.Light;
                this["ApplicationBackgroundBrush"] = dark ? new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)) : Brushes.White;
                this["TextFillColorPrimaryBrush"] = dark ? Brushes.White : Brushes.Black;
            }
        }
    }
}
