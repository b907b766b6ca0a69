// Stands in for MvvmCross: navigation between view models, as the WPF modal windows do it.
using MvvmCross.IoC;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Navigation;

public interface IMvxNavigationService
{
    Task<bool> Navigate<TViewModel>(IMvxBundle? presentationBundle = null, CancellationToken cancellationToken = default)
        where TViewModel : class, IMvxViewModel;

    Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle? presentationBundle = null, CancellationToken cancellationToken = default)
        where TViewModel : class, IMvxViewModel<TParameter>;

    Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default);
}

/// <summary>
/// Builds the view model through the container, calls Prepare and Initialize, shows it (ViewAppeared)
/// and completes the awaited Navigate only when the view model is closed, like a modal window.
/// </summary>
public class MvxNavigationService(IMvxIoCProvider iocProvider) : IMvxNavigationService
{
    private readonly List<Navigation> navigations = [];

    /// <summary>The view models shown and not yet closed, oldest first.</summary>
    public IReadOnlyList<IMvxViewModel> OpenViewModels
    {
        get
        {
            lock (navigations)
            {
                return navigations.Where(n => n.Shown).Select(n => n.ViewModel).ToList();
            }
        }
    }

    public Task<bool> Navigate<TViewModel>(IMvxBundle? presentationBundle = null, CancellationToken cancellationToken = default)
        where TViewModel : class, IMvxViewModel
        => Show(iocProvider.IoCConstruct<TViewModel>(), null, cancellationToken);

    public Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle? presentationBundle = null, CancellationToken cancellationToken = default)
        where TViewModel : class, IMvxViewModel<TParameter>
    {
        TViewModel viewModel = iocProvider.IoCConstruct<TViewModel>();
        return Show(viewModel, () => viewModel.Prepare(param), cancellationToken);
    }

    public Task<bool> Close(IMvxViewModel viewModel, CancellationToken cancellationToken = default)
    {
        Navigation? navigation;
        lock (navigations)
        {
            navigation = navigations.FirstOrDefault(n => n.ViewModel == viewModel);
            if (navigation == null)
            {
                return Task.FromResult(false);
            }
            navigations.Remove(navigation);
        }
        if (navigation.Shown)
        {
            viewModel.ViewDisappearing();
        }
        navigation.Closed.TrySetResult(true);
        if (navigation.Shown && iocProvider.TryResolve<IMvxViewDispatcher>(out var views))
        {
            _ = views.ChangePresentation(new MvxClosePresentationHint(viewModel));
        }
        return Task.FromResult(true);
    }

    private async Task<bool> Show(IMvxViewModel viewModel, Action? prepare, CancellationToken cancellationToken)
    {
        // Listed before Initialize, so that a view model may close itself while it initializes.
        var navigation = new Navigation(viewModel);
        lock (navigations)
        {
            navigations.Add(navigation);
        }
        try
        {
            prepare?.Invoke();
            await viewModel.Initialize();
        }
        catch
        {
            lock (navigations)
            {
                navigations.Remove(navigation);
            }
            throw;
        }
        lock (navigations)
        {
            navigation.Shown = navigations.Contains(navigation);
        }
        if (navigation.Shown)
        {
            viewModel.ViewAppeared();
            // A platform with views (005's WPF presenter) shows the view model's view.
            if (iocProvider.TryResolve<IMvxViewDispatcher>(out var views))
            {
                await views.ShowViewModel(new MvxViewModelRequest(viewModel));
            }
        }
        return await navigation.Closed.Task.WaitAsync(cancellationToken);
    }

    private sealed class Navigation(IMvxViewModel viewModel)
    {
        public IMvxViewModel ViewModel { get; } = viewModel;
        public TaskCompletionSource<bool> Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Shown { get; set; }
    }
}
