/*
 * Hosts the main window: it holds the current page view model, a navigation-pane flag saved to
 * settings, and commands that switch pages. Each page switch first asks the current page to
 * confirm leaving, then builds the new view model through IoC, gives shell-child pages a
 * back-reference, initializes it, and only then disposes the old page and makes the new one
 * current. The shell registers itself as the application's unsaved-changes guard and forwards to
 * the current page. When a training is saved, it reloads the home or sessions page.
 */
using System;
using System.Threading.Tasks;
using BrinoLin.Core.Services;
using MvvmCross.Commands;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace BrinoLin.Core.ViewModels;

public class ShellViewModel : MvxViewModel, IUnsavedChangesGuard
{
    private IMvxCommand toggleNavigationPaneCommand;
    private IMvxViewModel currentPageViewModel;
    private IMvxAsyncCommand showHomeCommand;
    private IMvxAsyncCommand showTrainingSessionsCommand;
    private IMvxAsyncCommand preferencesCommand;
    private IMvxAsyncCommand newFreePracticeCommand;
    private IMvxAsyncCommand showProfilesCommand;
    private IMvxAsyncCommand showUsersCommand;
    private IMvxAsyncCommand showDevicesCommand;
    private IMvxAsyncCommand reconnectCommand;
    private bool isNavigationPaneVisible = true;

    protected ShellViewModel()
    {
    }

    public ShellViewModel(
        IMvxIoCProvider iocProvider,
        IMvxNavigationService navigationService,
        BrinoLinApplication application,
        ISettings settings)
    {
        IoCProvider = iocProvider;
        NavigationService = navigationService;
        Application = application;
        Settings = settings;

        // Written to the field directly, so the setter does not run and nothing is written back to
        // settings during construction.
        isNavigationPaneVisible = settings.IsNavigationPaneVisible;

        // An async lambda on the event, so the reload runs without the raiser awaiting it.
        Application.TrainingSaved += async (s, e) => await RefreshCurrentPageAsync();

        Application.UnsavedChangesGuard = this;
    }

    /// <summary>
    /// False when there is no page or the page does not implement the guard.
    /// </summary>
    public bool HasUnsavedChanges => CurrentPageViewModel is IUnsavedChangesGuard g && g.HasUnsavedChanges;

    /// <summary>
    /// Pages without a guard are always left without a prompt.
    /// </summary>
    public Task<bool> ConfirmLeaveAsync()
        => CurrentPageViewModel is IUnsavedChangesGuard g ? g.ConfirmLeaveAsync() : Task.FromResult(true);

    private IMvxIoCProvider IoCProvider { get; }

    private IMvxNavigationService NavigationService { get; }

    private BrinoLinApplication Application { get; }

    private ISettings Settings { get; }

    public bool IsNavigationPaneVisible
    {
        get => isNavigationPaneVisible;
        set
        {
            // Settings are written and the inverse property is notified only when the value
            // actually changes.
            if (SetProperty(ref isNavigationPaneVisible, value))
            {
                Settings.IsNavigationPaneVisible = value;
                RaisePropertyChanged(nameof(IsNavigationPaneHidden));
            }
        }
    }

    public bool IsNavigationPaneHidden => !IsNavigationPaneVisible;

    public IMvxCommand ToggleNavigationPaneCommand => toggleNavigationPaneCommand
        ?? (toggleNavigationPaneCommand = new MvxCommand(() => IsNavigationPaneVisible = !IsNavigationPaneVisible));

    public string HideNavigation => TextSource.GetText(nameof(HideNavigation));

    public string ShowNavigation => TextSource.GetText(nameof(ShowNavigation));

    public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

    public async override Task Initialize()
    {
        await base.Initialize();
        await ShowHomeAsync();
    }

    public IMvxViewModel CurrentPageViewModel
    {
        get => currentPageViewModel;
        set => SetProperty(ref currentPageViewModel, value);
    }

    public int? PendingTrainingSelectionId { get; set; }

    /// <summary>
    /// Every page command can always execute; the leave confirmation happens inside the page switch
    /// instead.
    /// </summary>
    public IMvxAsyncCommand ShowHomeCommand => showHomeCommand
        ?? (showHomeCommand = new MvxAsyncCommand(ShowHomeAsync, () => true));

    public IMvxAsyncCommand ShowTrainingSessionsCommand => showTrainingSessionsCommand
        ?? (showTrainingSessionsCommand = new MvxAsyncCommand(ShowTrainingSessionsAsync, () => true));

    public IMvxAsyncCommand PreferencesCommand => preferencesCommand
        ?? (preferencesCommand = new MvxAsyncCommand(ShowPreferencesAsync, () => true));

    public IMvxAsyncCommand NewFreePracticeCommand => newFreePracticeCommand
        ?? (newFreePracticeCommand = new MvxAsyncCommand(NewFreePracticeAsync, () => true));

    public IMvxAsyncCommand ShowProfilesCommand => showProfilesCommand
        ?? (showProfilesCommand = new MvxAsyncCommand(ShowProfilesAsync, () => true));

    public IMvxAsyncCommand ShowUsersCommand => showUsersCommand
        ?? (showUsersCommand = new MvxAsyncCommand(ShowUsersAsync, () => true));

    public IMvxAsyncCommand ShowDevicesCommand => showDevicesCommand
        ?? (showDevicesCommand = new MvxAsyncCommand(ShowDevicesAsync, () => true));

    public IMvxAsyncCommand ReconnectCommand => reconnectCommand
        ?? (reconnectCommand = new MvxAsyncCommand(ReconnectAsync, () => true));

    public async Task ReconnectAsync()
    {
        if (!await ConfirmLeaveAsync())
        {
            return;
        }

        // Navigates to the splash screen with true, after the current page has allowed leaving.
        await NavigationService.Navigate<SplashScreenViewModel, bool>(true);
    }

    public Task ShowHomeAsync() => ShowPageAsync<HomeViewModel>();

    public Task ShowTrainingSessionsAsync() => ShowPageAsync<TrainingSessionsViewModel>();

    public Task ShowPreferencesAsync() => ShowPageAsync<PreferencesViewModel>();

    public Task ShowProfilesAsync() => ShowPageAsync<ProfileViewModel>();

    public Task ShowUsersAsync() => ShowPageAsync<UsersViewModel>();

    public Task ShowDevicesAsync() => ShowPageAsync<DevicesViewModel>();

    public Task ShowTrainingDetailAsync(int trainingId) => ShowPageAsync<TrainingDetailViewModel, int>(trainingId);

    /// <summary>
    /// Opens a separate navigation target without asking the current page, so the current page
    /// stays in place.
    /// </summary>
    public Task NewFreePracticeAsync()
        => NavigationService.Navigate<FreiesTrainingWindowViewModel, FreiesTrainingRequest>(new FreiesTrainingRequest());

    private async Task ShowPageAsync<TViewModel>()
        where TViewModel : class, IMvxViewModel
    {
        if (!await ConfirmLeaveAsync())
        {
            return;
        }

        // Builds a fresh instance each time with its constructor dependencies resolved, so
        // switching to the same page type still creates a new view model.
        var viewModel = IoCProvider.IoCConstruct<TViewModel>();
        // Done before Initialize so the page can already use its Shell while it initializes.
        SetShell(viewModel);
        await viewModel.Initialize();
        // The old page stays current until the new one has initialized; if Initialize throws, no
        // switch happens.
        Activate(viewModel);
    }

    private async Task ShowPageAsync<TViewModel, TParam>(TParam param)
        where TViewModel : class, IMvxViewModel<TParam>
    {
        if (!await ConfirmLeaveAsync())
        {
            return;
        }

        var viewModel = IoCProvider.IoCConstruct<TViewModel>();
        SetShell(viewModel);
        // Prepare runs before Initialize, as the MvvmCross view-model lifecycle expects.
        viewModel.Prepare(param);
        await viewModel.Initialize();
        Activate(viewModel);
    }

    private void SetShell(IMvxViewModel viewModel)
    {
        if (viewModel is IShellChildViewModel shellChild)
        {
            shellChild.Shell = this;
        }
    }

    private void Activate(IMvxViewModel viewModel)
    {
        (CurrentPageViewModel as IDisposable)?.Dispose();
        CurrentPageViewModel = viewModel;
    }

    /// <summary>
    /// Rebuilds only home and training sessions, through the normal page switch, so the
    /// unsaved-changes check also runs; on any other page, nothing happens.
    /// </summary>
    private Task RefreshCurrentPageAsync()
        => CurrentPageViewModel switch
        {
            HomeViewModel => ShowHomeAsync(),
            TrainingSessionsViewModel => ShowTrainingSessionsAsync(),
            _ => Task.CompletedTask
        };
}
