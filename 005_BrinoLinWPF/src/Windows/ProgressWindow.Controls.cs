using System;
using System.ComponentModel;
using BrinoLin.Core.Services;
using BrinoLin.Core.Skins;
using BrinoLin.WPF.Services;
using MvvmCross;
using MvvmCross.Localization;

namespace BrinoLin.WPF.Windows;

/// <summary>
/// Fortschrittsanzeige für langdauernde Vorgänge mit Abbruchmöglichkeit.
/// </summary>
public partial class ProgressWindow
{
    private readonly Action cancel;
    /// <summary>
    /// Stays false until the owner closes the window, so any other close attempt becomes a cancel.
    /// </summary>
    private bool closeAllowed;

    public ImageService ImageService { get; } = new();

    /// <summary>
    /// Erstellt den Fortschrittsdialog mit Abbruchknopf.
    /// </summary>
    /// <param name="owner">Zugeordnetes Programmfenster.</param>
    /// <param name="title">Titel der Fortschrittsanzeige.</param>
    /// <param name="total">Gesamtanzahl der Verarbeitungsschritte.</param>
    /// <param name="cancel">Rückruf zum Abbruch des laufenden Vorgangs.</param>
    public ProgressWindow(System.Windows.Window owner, string title, int total, Action cancel)
    {
        InitializeComponent();
        ImageService.LoadSkin(App.Skin);
        DataContext = this;
        this.cancel = cancel;
        Owner = owner;
        Title = title;
        // Progress values run from 0 to total; with total 10 and completed 4 the bar is 40 % full.
        Bar.Maximum = total;

        IMvxTextProvider text = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        CancelButton.Label = text.GetText(null!, "ProgressWindow", "Cancel");
        CancelButton.Click += (_, _) => RequestCancel();
        SourceInitialized += (_, _) => WindowChromeHelper.ApplyDarkModeCaption(this, App.Skin == Skin.Dark);
        Loaded += (_, _) => WindowScreenCentering.CenterOnOwnersScreen(this);
    }

    /// <summary>Aktualisiert den Fortschrittsbalken und den Statustext.</summary>
    /// <param name="completed">Anzahl bereits abgeschlossener Verarbeitungsschritte.</param>
    /// <param name="message">Aktueller Statustext.</param>
    public void SetProgress(int completed, string message)
    {
        Bar.Value = completed;
        MessageText.Text = message;
    }

    /// <summary>Blockiert ein Schließen per X und löst denselben Abbruch wie die Schaltfläche aus.</summary>
    /// <param name="e">Ereignis des Fensterschließens.</param>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!closeAllowed)
        {
            // The window stays open until the owner calls CloseFromOwner once the operation has
            // really stopped.
            e.Cancel = true;
            RequestCancel();
        }
        base.OnClosing(e);
    }

    private void RequestCancel()
    {
        // Disabling the button keeps repeated clicks from calling cancel again, but closing by X
        // still calls it every time.
        CancelButton.IsEnabled = false;
        cancel();
    }

    /// <summary>Schließt das Fenster, ohne einen Abbruch auszulösen.</summary>
    public void CloseFromOwner()
    {
        // The flag must be set before Close, because OnClosing checks it.
        closeAllowed = true;
        Close();
    }
}
