// Stands in for MvvmCross: the main-thread dispatcher.
using Microsoft.Extensions.Logging;
using MvvmCross.Logging;

namespace MvvmCross.Base;

public interface IMvxMainThreadAsyncDispatcher
{
    Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true);
    Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true);
}

/// <summary>
/// There is no UI thread here: the work runs on the calling thread. Masked exceptions are logged
/// through the registered ILoggerFactory instead of reaching the caller.
/// </summary>
public class MvxMainThreadAsyncDispatcher : IMvxMainThreadAsyncDispatcher
{
    public Task ExecuteOnMainThreadAsync(Action action, bool maskExceptions = true)
        => ExecuteOnMainThreadAsync(() =>
        {
            action();
            return Task.CompletedTask;
        }, maskExceptions);

    public async Task ExecuteOnMainThreadAsync(Func<Task> action, bool maskExceptions = true)
    {
        try
        {
            await RunAsync(action);
        }
        catch (Exception e) when (maskExceptions)
        {
            MvxLogHost.Default?.LogError(e, "Work on the main thread failed");
        }
    }

    /// <summary>Runs the work on the main thread; here, where there is none, on the calling thread.</summary>
    protected virtual Task RunAsync(Func<Task> action) => action();
}
