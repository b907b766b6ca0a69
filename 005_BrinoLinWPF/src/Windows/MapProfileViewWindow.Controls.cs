using System.Windows;
using BrinoLin.Core.Skins;
using BrinoLin.Model;
using BrinoLin.WPF.Controls;

namespace BrinoLin.WPF.Windows;

/// <summary>
/// Preview-Fenster für Streckenprofile – zeigt das gewählte Profil auf einer Karte an.
/// </summary>
public partial class MapProfileViewWindow : Window
{
    private MapProfileViewWindow(Profile profile)
    {
        InitializeComponent();

        // A null profile is accepted; the title then falls back to the product name.
        Title = profile?.Name ?? AppInfo.Product;
        Map.Profile = profile;

        // The caption colour is set at SourceInitialized because the window handle does not exist
        // before then.
        SourceInitialized += (_, _) => WindowChromeHelper.ApplyDarkModeCaption(this, App.Skin == Skin.Dark);
    }

    /// <summary>
    /// Zeigt das Fenster modal als Vorschau für <paramref name="profile"/> an.
    /// </summary>
    public static void Show(Window owner, Profile profile)
    {
        var dlg = new MapProfileViewWindow(profile) { Owner = owner };
        dlg.ShowDialog();
    }
}
