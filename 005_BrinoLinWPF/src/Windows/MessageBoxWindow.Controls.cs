using System.Windows;
using BrinoLin.Core.Services;
using BrinoLin.Core.Skins;
using BrinoLin.WPF.Controls;
using BrinoLin.WPF.Services;
using MvvmCross;
using MvvmCross.Localization;
using Wpf.Ui.Controls;

namespace BrinoLin.WPF.Windows;

/// <summary>
/// Meldungsbox im WPF-UI-Designsystem mit themengesteuerter Titelleiste. Ersetzt
/// <see cref="System.Windows.MessageBox"/> für Information, Ja/Nein und Ja/Nein/Abbrechen.
/// </summary>
public partial class MessageBoxWindow : Window
{
    /// <summary>Bild-Ressourcen passend zum ausgewählten Skin, an die <see cref="ImageButton"/> gebunden sind.</summary>
    public ImageService ImageService { get; } = new();

    private MessageBoxWindow()
    {
        InitializeComponent();
        ImageService.LoadSkin(App.Skin);
        // Binding to the window itself lets XAML reach ImageService; the skin must be loaded
        // before that.
        DataContext = this;
        SourceInitialized += (_, _) => WindowChromeHelper.ApplyDarkModeCaption(this, App.Skin == Skin.Dark);
        Loaded += (_, _) => WindowScreenCentering.CenterOnOwnersScreen(this);
    }

    /// <summary>Zeigt den Dialog mit OK-Schaltfläche an.</summary>
    public static void ShowInfo(Window owner, string message)
    {
        var dlg = new MessageBoxWindow { Owner = owner, Title = AppInfo.Product };
        dlg.MessageIcon.Symbol = SymbolRegular.Info24;
        dlg.MessageText.Text = message;
        dlg.OkButton.Visibility = Visibility.Visible;
        dlg.OkButton.IsDefault = true;
        // Being both default and cancel, OK answers Enter and Escape alike.
        dlg.OkButton.IsCancel = true;
        dlg.Loaded += (_, _) => dlg.OkButton.Focus();
        dlg.ShowDialog();
    }

    /// <summary>Zeigt den Dialog mit Ja/Nein-Schaltflächen und liefert true bei "Ja".</summary>
    public static bool ShowYesNo(Window owner, string title, string message)
    {
        var text = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        var dlg = new MessageBoxWindow { Owner = owner, Title = title };
        dlg.MessageIcon.Symbol = SymbolRegular.QuestionCircle24;
        dlg.MessageText.Text = message;
        dlg.YesButton.Visibility = Visibility.Visible;
        dlg.YesButton.Label = text.GetText(null!, "MessageBoxWindow", "Yes");
        dlg.YesButton.Click += (_, _) => { dlg.DialogResult = true; };
        dlg.NoButton.Visibility = Visibility.Visible;
        dlg.NoButton.Label = text.GetText(null!, "MessageBoxWindow", "No");
        dlg.NoButton.IsCancel = true;
        // Focus starts on No so a stray Enter does not confirm.
        dlg.Loaded += (_, _) => dlg.NoButton.Focus();
        // Closing by X or Escape leaves DialogResult unset or false, so only "Yes" yields true.
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// Zeigt den Dialog mit drei Schaltflächen (zwei Wahlmöglichkeiten und Abbrechen).
    /// Liefert <c>true</c> für die erste Wahl, <c>false</c> für die zweite, <c>null</c> bei Abbruch
    /// oder Schließen per X.
    /// </summary>
    public static bool? ShowYesNoCancel(Window owner, string title, string message,
        string yesLabel, string noLabel, string cancelLabel)
    {
        var dlg = new MessageBoxWindow { Owner = owner, Title = title };
        dlg.MessageIcon.Symbol = SymbolRegular.QuestionCircle24;
        dlg.MessageText.Text = message;
        // Closing by X leaves result null, which callers read as cancel.
        bool? result = null;
        dlg.YesButton.Visibility = Visibility.Visible;
        dlg.YesButton.Label = yesLabel;
        // DialogResult is not used here because it can only tell true from false; the captured
        // result keeps three states.
        dlg.YesButton.Click += (_, _) => { result = true; dlg.Close(); };
        dlg.NoButton.Visibility = Visibility.Visible;
        dlg.NoButton.Label = noLabel;
        // Die zweite Wahl erhält das Verwerfen-Symbol.
        dlg.NoButton.Margin = new Thickness(0);
        // The binding resolves against DataContext, which the constructor sets to the window
        // itself, so the icon follows the loaded skin.
        dlg.NoButton.SetBinding(ImageButton.IconProperty, new System.Windows.Data.Binding("ImageService.Discard"));
        dlg.NoButton.Click += (_, _) => { result = false; dlg.Close(); };
        dlg.CancelButton.Visibility = Visibility.Visible;
        dlg.CancelButton.Label = cancelLabel;
        dlg.CancelButton.IsCancel = true;
        dlg.Loaded += (_, _) => dlg.YesButton.Focus();
        dlg.ShowDialog();
        return result;
    }
}
