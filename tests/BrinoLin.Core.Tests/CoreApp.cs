using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrinoLin.Core;
using BrinoLin.Core.Services;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Navigation;

// The MvvmCross container is one static, so the core's tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrinoLin.Core.Tests;

/// <summary>
/// Starts the core as the host does: the platform's registrations, settings and dialogs, then the
/// real App.Initialize.
/// </summary>
internal sealed class CoreApp
{
    public CoreApp(TestSettings? settings = null)
    {
        Settings = settings ?? new TestSettings();
        var ioc = new MvxIoCProvider();
        Mvx.IoCProvider = ioc;
        ioc.RegisterSingleton<ILoggerFactory>(LoggerFactory.Create(_ => { }));
        Navigation = new MvxNavigationService(ioc);
        ioc.RegisterSingleton<IMvxNavigationService>(Navigation);
        ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new MvxMainThreadAsyncDispatcher());
        ioc.RegisterSingleton<ISettings>(Settings);
        ioc.RegisterSingleton<IDialogService>(Dialogs);
        new App().Initialize();
        Ioc = ioc;
    }

    public IMvxIoCProvider Ioc { get; }
    public MvxNavigationService Navigation { get; }
    public TestSettings Settings { get; }
    public TestDialogs Dialogs { get; } = new();

    /// <summary>Waits until a view model of type T is shown.</summary>
    public async Task<T> WaitForAsync<T>(int seconds = 20) where T : class
    {
        for (var waited = 0; waited < seconds * 20; waited++)
        {
            if (Navigation.OpenViewModels.OfType<T>().LastOrDefault() is { } shown) return shown;
            await Task.Delay(50);
        }
        throw new TimeoutException($"{typeof(T).Name} was not shown.");
    }
}

/// <summary>Settings kept in memory.</summary>
internal sealed class TestSettings : ISettings
{
    private readonly Dictionary<string, object?> values = [];

    private T Get<T>(T fallback, [CallerMemberName] string name = "") =>
        values.TryGetValue(name, out var value) ? (T)value! : fallback;

    private void Set(object? value, [CallerMemberName] string name = "")
    {
        values[name] = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string? LoginDatabase { get => Get<string?>(null); set => Set(value); }
    public string? LoginUser { get => Get<string?>(null); set => Set(value); }
    public bool AutoLogin { get => Get(false); set => Set(value); }
    public DateTime TestDateTimeValue { get => Get(default(DateTime)); set => Set(value); }
    public string? Language { get => Get<string?>(null); set => Set(value); }
    public string? Skin { get => Get<string?>(null); set => Set(value); }
    public string? HiddenTrainingColumns { get => Get<string?>(null); set => Set(value); }
    public string? TrainingColumnOrder { get => Get<string?>(null); set => Set(value); }
    public string? TrainingFilterPeriod { get => Get<string?>(null); set => Set(value); }
    public string? TrainingFilterDateFrom { get => Get<string?>(null); set => Set(value); }
    public string? TrainingFilterDateTo { get => Get<string?>(null); set => Set(value); }
    public string? HiddenTrainingTypes { get => Get<string?>(null); set => Set(value); }
    public string? TrainingGroupMode { get => Get<string?>(null); set => Set(value); }
    public bool TrainingDetailScaleByTime { get => Get(false); set => Set(value); }
    public bool IsNavigationPaneVisible { get => Get(true); set => Set(value); }
    public bool IsTrainingSessionsDetailVisible { get => Get(true); set => Set(value); }
    public double MapDriverZoom { get => Get(14d); set => Set(value); }
    public int ValueBarScalePercent { get => Get(100); set => Set(value); }
    public bool ShowAverageValues { get => Get(true); set => Set(value); }
    public int ProfileZoomRangeIndex { get => Get(0); set => Set(value); }
    public int LiveTimeWindowFreeMinutes { get => Get(20); set => Set(value); }
    public int LiveTimeWindowProfileMinutes { get => Get(0); set => Set(value); }
    public int LivePulseHeightPercent { get => Get(60); set => Set(value); }
    public string? Training3DLayout { get => Get<string?>(null); set => Set(value); }
}

/// <summary>Dialogs that answer from a queue of file names and record what was shown.</summary>
internal sealed class TestDialogs : IDialogService
{
    public Queue<string> Files { get; } = new();
    public List<string> Shown { get; } = [];

    public void Info(string message) => Shown.Add(message);
    public bool OpenFileDialog(out string file, string? filter = null, string? initialDirectory = null) => Next(out file);
    public bool CreateFileDialog(out string file, string? filter = null, string? defaultExt = null,
        string? initialDirectory = null, string? suggestedFileName = null) => Next(out file);
    public bool CreateFolderDialog(out string folder, string? title = null, string? initialDirectory = null) => Next(out folder);
    public IProgressScope BeginProgress(string title, string progressFormat, int total) => new NoProgress();
    public bool YesNoDialog(string title, string message) => true;
    public bool? YesNoCancelDialog(string title, string message, string yesLabel, string noLabel, string cancelLabel) => true;
    public void About() { }

    private bool Next(out string file) => Files.TryDequeue(out file!);

    private sealed class NoProgress : IProgressScope
    {
        public CancellationToken CancellationToken => CancellationToken.None;
        public Task ReportAsync(int current) => Task.CompletedTask;
        public void Dispose() { }
    }
}
