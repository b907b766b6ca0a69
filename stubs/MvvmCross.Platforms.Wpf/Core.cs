// Stands in for the MvvmCross WPF platform: the setup that builds the container, logging, the view
// presenter, the navigation and the app, with the hooks a program's Setup overrides.
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Core;

public abstract class MvxWpfSetup
{
    private Dispatcher? dispatcher;
    private ContentControl? root;

    public void PlatformInitialize(Dispatcher uiThreadDispatcher, ContentControl root)
    {
        dispatcher = uiThreadDispatcher;
        this.root = root;
    }

    /// <summary>First chance, logging, presenter and navigation, the app's Initialize, last chance.</summary>
    public void Initialize()
    {
        // Registers only the logger factory, presenter, dispatchers, navigation and app, far fewer
        // services than MvvmCross's setup registers. All of it runs at once.
        var iocProvider = new MvxIoCProvider();
        Mvx.IoCProvider = iocProvider;
        InitializeFirstChance(iocProvider);
        var logFactory = CreateLogFactory() ?? NullLoggerFactory.Instance;
        if (CreateLogProvider() is { } logProvider)
        {
            logFactory.AddProvider(logProvider);
        }
        iocProvider.RegisterSingleton(logFactory);
        var presenter = CreateViewPresenter(root!);
        var viewDispatcher = new MvxWpfViewDispatcher(dispatcher!, presenter);
        iocProvider.RegisterSingleton(presenter);
        iocProvider.RegisterSingleton<IMvxViewDispatcher>(viewDispatcher);
        iocProvider.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(viewDispatcher);
        iocProvider.RegisterSingleton<IMvxNavigationService>(new MvxNavigationService(iocProvider));
        var app = CreateApp(iocProvider);
        iocProvider.RegisterSingleton(app);
        app.Initialize();
        InitializeLastChance(iocProvider);
    }

    protected virtual void InitializeFirstChance(IMvxIoCProvider iocProvider)
    {
    }

    protected virtual void InitializeLastChance(IMvxIoCProvider iocProvider)
    {
    }

    protected virtual IMvxWpfViewPresenter CreateViewPresenter(ContentControl root) => new MvxWpfViewPresenter(root);

    protected abstract IMvxApplication CreateApp(IMvxIoCProvider iocProvider);

    /// <summary>
    /// Gives null here. MvvmCross declares this and CreateLogFactory abstract.
    /// </summary>
    protected virtual ILoggerProvider? CreateLogProvider() => null;

    protected virtual ILoggerFactory? CreateLogFactory() => null;
}

/// <summary>Runs the presenter and the main-thread work on the UI thread's dispatcher.</summary>
public class MvxWpfViewDispatcher(Dispatcher dispatcher, IMvxWpfViewPresenter presenter) : MvxMainThreadAsyncDispatcher, IMvxViewDispatcher
{
    public Task<bool> ShowViewModel(MvxViewModelRequest request) => dispatcher.InvokeAsync(() => presenter.Show(request)).Task.Unwrap();

    public Task<bool> ChangePresentation(MvxPresentationHint hint) => dispatcher.InvokeAsync(() => presenter.ChangePresentation(hint)).Task.Unwrap();

    protected override Task RunAsync(Func<Task> action) => dispatcher.InvokeAsync(action).Task.Unwrap();
}
