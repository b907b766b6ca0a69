/*
 * Keeps the root ContentControl as a Window when it is one. Shown windows get App.Skin's dark
 * caption after SourceInitialized, and modal ones get an owner. ChangePresentation compares a
 * close hint's view model with the one in that root window's content, closes the window on a
 * match, and still passes the hint to the base presenter.
 */
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace BrinoLin.WPF;

/// <summary>
/// Erweitert den Standard-Presenter um das Schließen des Hauptfensters,
/// wenn dessen View-Model geschlossen werden soll, sowie um den
/// Dunkelmodus-Titelbalken und den Besitzer modaler Fenster.
/// </summary>
public class MvxCloseableWpfViewPresenter : MvxWpfViewPresenter
{
    public MvxCloseableWpfViewPresenter(ContentControl control) : base(control)
    {
        // Null when the root is not a Window, which turns the close handling in ChangePresentation
        // off.
        Window = control as Window;
    }

    private Window? Window { get; }

    protected override Task<bool> ShowWindow(FrameworkElement element, MvxWindowPresentationAttribute attribute, MvxViewModelRequest request)
    {
        if (element is Window window)
        {
            if (attribute.Modal)
            {
                window.Owner = WindowChromeHelper.GetActiveOrMainWindow();
            }
            // SourceInitialized: das HWND existiert erst danach.
            window.SourceInitialized += (_, _) =>
                WindowChromeHelper.ApplyDarkModeCaption(window, App.Skin == Core.Skins.Skin.Dark);
        }

        return base.ShowWindow(element, attribute, request);
    }

    public override Task<bool> ChangePresentation(MvxPresentationHint hint)
    {
        if (hint is MvxClosePresentationHint closeHint
            && Window?.Content is IMvxWpfView contentView
            && closeHint.ViewModelToClose == contentView.ViewModel)
        {
            // After closing, execution falls through, so the base presenter also handles the hint.
            Window.Close();
        }

        return base.ChangePresentation(hint);
    }
}
