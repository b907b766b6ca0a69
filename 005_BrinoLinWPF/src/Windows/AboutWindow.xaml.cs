/*
 * Shows a modal About dialog. The static Show method builds the window, fills its texts from
 * product info and from localized strings resolved through the MvvmCross text provider, sets up
 * the links and the OK button, and blocks until the dialog closes. The private constructor sets
 * the dark caption once the native handle exists and centers the window when it loads. A link
 * click opens its target through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using BrinoLin.Core.Skins;
using BrinoLin.Model;
using BrinoLin.WPF.Services;
using MvvmCross;
using MvvmCross.Localization;

namespace BrinoLin.WPF.Windows;

/// <summary>
/// Interaktionslogik für AboutWindow.xaml
/// </summary>
public partial class AboutWindow : Window
{
    #region Private Constructors

    /// <summary>
    /// Private so that Show is the only way to create the dialog, and every text and link is set
    /// before it appears.
    /// </summary>
    private AboutWindow()
    {
        InitializeComponent();
        Title = AppInfo.Product;
        // This is hooked to SourceInitialized because ApplyDarkModeCaption does nothing while the
        // window handle is still zero.
        SourceInitialized += (_, _) => WindowChromeHelper.ApplyDarkModeCaption(this, App.Skin == Skin.Dark);
        Loaded += (_, _) => WindowScreenCentering.CenterOnOwnersScreen(this);
    }

    #endregion Private Constructors

    #region Public Methods

    public static void Show(Window owner)
    {
        // The text provider is resolved from the IoC container on each call. In the GetText calls
        // below, the trailing argument is a format value placed into the localized text.
        var textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        // The owner is set before ShowDialog, so the dialog is modal to that window and is
        // centered on the owner's screen.
        var window = new AboutWindow { Owner = owner };
        window.ProductText.Text = AppInfo.Product;
        window.VersionText.Text = textProvider.GetText(null, "AboutWindow", "Version", AppInfo.Version);
        window.DatabaseVersionText.Text = textProvider.GetText(null, "AboutWindow", "DatabaseVersion", DatabaseModelVersion.Current.ToString(3));
        window.CommitText.Text = textProvider.GetText(null, "AboutWindow", "Commit", "88fbd52");
        window.CopyrightText.Text = AppInfo.Copyright;
        window.HomepageLink.NavigateUri = new Uri("https://www.product.example");
        window.HomepageText.Text = "https://www.product.example";
        window.ForumLink.NavigateUri = new Uri("https://forum.product.example");
        window.ForumText.Text = textProvider.GetText(null, "HomeViewModel", "Forum");
        window.ForumLink.ToolTip = "https://forum.product.example";
        window.MailLink.NavigateUri = new Uri("mailto:info@product.example?subject=BrinoLin%20Feedback");
        window.MailText.Text = textProvider.GetText(null, "HomeViewModel", "Feedback");
        window.MailLink.ToolTip = "info@product.example";
        window.DonateLink.NavigateUri = new Uri("https://paypal.me/exampledonation");
        window.DonateText.Text = textProvider.GetText(null, "AboutWindow", "Donate");
        window.DonateLink.ToolTip = "https://paypal.me/exampledonation";
        window.OkButton.Content = textProvider.GetText(null, "AboutWindow", "Ok");
        // OK only closes the window, and ShowDialog then returns to the caller.
        window.OkButton.Click += (_, _) => window.Close();
        // Focus is set on Loaded because the button cannot take keyboard focus before the window
        // is loaded.
        window.Loaded += (_, _) => window.OkButton.Focus();
        window.ShowDialog();
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Opens the clicked link's URI through the shell, which needs UseShellExecute for a web or
    /// mailto address. Setting Handled stops the hyperlink from navigating on its own.
    /// </summary>
    private void HomepageLink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    #endregion Private Methods
}
