// Stand-in for the Windows Runtime's Windows.Foundation types that the Bluetooth code uses: an
// IAsyncOperation<TResult> that can be awaited, and TypedEventHandler. Not the Windows SDK.
using System.Runtime.CompilerServices;

namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>An operation of the simulated radio; awaiting it gives its result.</summary>
public interface IAsyncOperation<TResult>
{
    TaskAwaiter<TResult> GetAwaiter();
}

internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
{
    public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();

    public static IAsyncOperation<TResult> Completed(TResult result) => new AsyncOperation<TResult>(Task.FromResult(result));
}
