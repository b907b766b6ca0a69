// Stands in for MvvmCross: commands for the views to bind to.
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using MvvmCross.Logging;

namespace MvvmCross.Commands;

/// <summary>
/// Only RaiseCanExecuteChanged is added to ICommand here. MvvmCross's IMvxCommand also has
/// parameterless Execute and CanExecute.
/// </summary>
public interface IMvxCommand : ICommand
{
    void RaiseCanExecuteChanged();
}

public interface IMvxCommand<T> : IMvxCommand
{
}

/// <summary>
/// This interface has no ExecuteAsync or Cancel, unlike MvvmCross's, so a caller can neither await
/// a run nor cancel it.
/// </summary>
public interface IMvxAsyncCommand : IMvxCommand
{
}

public interface IMvxAsyncCommand<T> : IMvxAsyncCommand, IMvxCommand<T>
{
}

public abstract class MvxCommandBase : IMvxCommand
{
    public event EventHandler? CanExecuteChanged;

    public abstract bool CanExecute(object? parameter);

    public abstract void Execute(object? parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    protected static T Cast<T>(object? parameter) => parameter is null ? default! : (T)parameter;
}

/// <summary>Execute runs the action only while CanExecute is true.</summary>
public class MvxCommand(Action execute, Func<bool>? canExecute = null) : MvxCommandBase
{
    public override bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public override void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            execute();
        }
    }
}

public class MvxCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : MvxCommandBase, IMvxCommand<T>
{
    public override bool CanExecute(object? parameter) => canExecute?.Invoke(Cast<T>(parameter)) ?? true;

    public override void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            execute(Cast<T>(parameter));
        }
    }
}

/// <summary>
/// Unless concurrent runs are allowed, CanExecute is false while a run is going and a second
/// Execute does nothing. A failed run is logged through the registered ILoggerFactory.
/// </summary>
public abstract class MvxAsyncCommandBase(bool allowConcurrentExecutions) : MvxCommandBase
{
    private int running;

    public override bool CanExecute(object? parameter)
        => (allowConcurrentExecutions || Volatile.Read(ref running) == 0) && CanExecuteCore(parameter);

    public override async void Execute(object? parameter)
    {
        try
        {
            await RunAsync(parameter);
        }
        catch (Exception e)
        {
            MvxLogHost.Default?.LogError(e, "{Command} failed", GetType().Name);
        }
    }

    protected abstract bool CanExecuteCore(object? parameter);

    protected abstract Task ExecuteCoreAsync(object? parameter);

    private async Task RunAsync(object? parameter)
    {
        if (!CanExecuteCore(parameter))
        {
            return;
        }
        if (allowConcurrentExecutions)
        {
            await ExecuteCoreAsync(parameter);
            return;
        }
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
        {
            return;
        }
        RaiseCanExecuteChanged();
        try
        {
            await ExecuteCoreAsync(parameter);
        }
        finally
        {
            Volatile.Write(ref running, 0);
            RaiseCanExecuteChanged();
        }
    }
}

public class MvxAsyncCommand(Func<Task> execute, Func<bool>? canExecute = null, bool allowConcurrentExecutions = false)
    : MvxAsyncCommandBase(allowConcurrentExecutions), IMvxAsyncCommand
{
    protected override bool CanExecuteCore(object? parameter) => canExecute?.Invoke() ?? true;

    protected override Task ExecuteCoreAsync(object? parameter) => execute();
}

public class MvxAsyncCommand<T>(Func<T, Task> execute, Func<T, bool>? canExecute = null, bool allowConcurrentExecutions = false)
    : MvxAsyncCommandBase(allowConcurrentExecutions), IMvxAsyncCommand<T>
{
    protected override bool CanExecuteCore(object? parameter) => canExecute?.Invoke(Cast<T>(parameter)) ?? true;

    protected override Task ExecuteCoreAsync(object? parameter) => execute(Cast<T>(parameter));
}
