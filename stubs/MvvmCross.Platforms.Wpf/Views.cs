// Stands in for the MvvmCross WPF platform: the view base classes and the application that builds
// the registered setup and starts the app.
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Core;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.ViewModels;

namespace MvvmCross.Platforms.Wpf.Views;

public interface IMvxWpfView
{
    IMvxViewModel? ViewModel { get; set; }
}

/// <summary>A view inside a window; its view model is its DataContext.</summary>
public class MvxWpfView : UserControl, IMvxWpfView
{
    public IMvxViewModel? ViewModel
    {
        get => DataContext as IMvxViewModel;
        set => DataContext = value;
    }
}

/// <summary>A window of its own; its view model is its DataContext.</summary>
public class MvxWindow : Window, IMvxWpfView
{
    public IMvxViewModel? ViewModel
    {
        get => DataContext as IMvxViewModel;
        set => DataContext = value;
    }
}

/// <summary>
/// On its first activation, when the main window (the presenter's root) exists, it builds the setup
/// that RegisterSetup registered, initializes it and starts the app.
/// </summary>
public abstract class MvxApplication : Application
{
    private MvxWpfSetup? setup;

    protected MvxApplication()
    {
        RegisterSetup();
    }

    protected virtual void RegisterSetup()
    {
    }

    protected override void OnActivated(EventArgs e)
    {
        if (setup == null && MvxSetupExtensions.RegisteredSetupType is { } setupType)
        {
            setup = (MvxWpfSetup)Activator.CreateInstance(setupType)!;
            setup.PlatformInitialize(Dispatcher, MainWindow);
            setup.Initialize();
            Mvx.IoCProvider!.Resolve<IMvxAppStart>().Start();
        }
        base.OnActivated(e);
    }
}
