using BrinoLin.Core.Services;
using BrinoLin.Core.ViewModels;
using BrinoLin.Host;
using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Navigation;

// The MvvmCross container is one static, so the core's tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrinoLin.Core.Tests;

/// <summary>
/// Starts the core through the example host, with settings in a file of the test's own folder and
/// dialogs that answer from a queue; the folder goes with Dispose.
/// </summary>
internal sealed class CoreApp : IDisposable
{
    public CoreApp(Action<JsonSettings>? configure = null)
    {
        Directory.CreateDirectory(Folder);
        Settings = new JsonSettings(Path.Combine(Folder, "settings.json"));
        configure?.Invoke(Settings);
        Navigation = CoreHost.Start(Settings, Dialogs);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "brinolin-" + Guid.NewGuid().ToString("N"));
    public IMvxIoCProvider Ioc => Mvx.IoCProvider!;
    public MvxNavigationService Navigation { get; }
    public JsonSettings Settings { get; }
    public TestDialogs Dialogs { get; } = new();

    public string PathOf(string file) => Path.Combine(Folder, file);

    /// <summary>Waits until the newest open view model is a T and matches the condition.</summary>
    public async Task<T> WaitForAsync<T>(Func<T, bool>? until = null) where T : class
    {
        for (var waited = 0; waited < 400; waited++)
        {
            if (Navigation.OpenViewModels.LastOrDefault() is T shown && (until?.Invoke(shown) ?? true)) return shown;
            await Task.Delay(50);
        }
        throw new TimeoutException($"{typeof(T).Name} was not shown; open: {string.Join(", ", Navigation.OpenViewModels.Select(v => v.GetType().Name))}");
    }

    /// <summary>Creates the database and the user through the splash screen and connects the user, as the splash screen does.</summary>
    public async Task<ShellViewModel> LoginAsync(string database, string user, string? firstName = null)
    {
        var splash = await WaitForAsync<SplashScreenViewModel>();
        Dialogs.Files.Enqueue(PathOf(database));
        splash.CreateNewDatabase.Execute(null);
        var setup = await WaitForAsync<InitialUserSetupViewModel>();
        setup.NewUser!.UserID = user;
        if (firstName != null) setup.NewUser.FirstName = firstName;
        setup.CreateUserCommand.Execute(null);
        await WaitForAsync<SplashScreenViewModel>(s => s.Users?.Count == 1 && !s.IsMigrating);
        splash.CurrentUser = splash.Users[0];
        splash.ConnectUser.Execute(null);
        return await WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is HomeViewModel);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}

/// <summary>Dialogs that answer from a queue of file names and record the messages shown.</summary>
internal sealed class TestDialogs : IDialogService
{
    public Queue<string> Files { get; } = new();
    public List<string> Shown { get; } = [];

    public void Info(string message) => Shown.Add(message);
    public bool OpenFileDialog(out string file, string? filter = null, string? initialDirectory = null) => Next(out file);
    public bool CreateFileDialog(out string file, string? filter = null, string? defaultExt = null,
        string? initialDirectory = null, string? suggestedFileName = null) => Next(out file);
    public bool CreateFolderDialog(out string folder, string? title = null, string? initialDirectory = null) => Next(out folder);
    public IProgressScope BeginProgress(string title, string progressFormat, int total) => new ConsoleDialogs().BeginProgress(title, progressFormat, total);
    public bool YesNoDialog(string title, string message) => true;
    public bool? YesNoCancelDialog(string title, string message, string yesLabel, string noLabel, string cancelLabel) => true;
    public void About() => Shown.Add("About");

    private bool Next(out string file) => Files.TryDequeue(out file!);
}
