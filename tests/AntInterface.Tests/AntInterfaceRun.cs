using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using BrinoLin.AntProtocol;

namespace AntInterface.Tests;

/// <summary>
/// Runs the AntInterface program on the stand-in stick and talks to it as the app does: the
/// messages arriving on the data pipe "&lt;pipe&gt;Out" are collected, commands go out on the
/// control pipe "&lt;pipe&gt;". The stand-in writes what the stick transmits to TxLog.
/// </summary>
internal sealed class AntInterfaceRun : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private readonly string pipe = "AntTest" + Guid.NewGuid().ToString("N")[..8];
    private readonly string txLog = Path.GetTempFileName();
    private readonly Process process;
    private readonly BlockingCollection<AntMessage> received = new();
    private readonly ConcurrentQueue<string> output = new();
    private StreamWriter? control;

    public AntInterfaceRun(string arguments, bool stick = true, bool connect = true)
    {
        var start = new ProcessStartInfo("dotnet", $"AntInterface.dll {arguments} --pipe {pipe}")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
        };
        start.Environment["ANT_STUB_TX_LOG"] = txLog;
        // The program's log file goes below the test output, not into the user's folder.
        start.Environment["XDG_DATA_HOME"] = Path.Combine(AppContext.BaseDirectory, "data");
        if (!stick) start.Environment["ANT_STUB_NO_STICK"] = "1";
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) output.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        if (!connect) return;

        var data = new NamedPipeClientStream(".", pipe + "Out", PipeDirection.In);
        data.Connect(Timeout);
        new Thread(() =>
        {
            using var reader = new StreamReader(data);
            while (reader.ReadLine() is { } line)
                if (AntMessageSerializer.Deserialize(line) is { } message) received.Add(message);
        }) { IsBackground = true }.Start();
    }

    public void Send(AntMessage message)
    {
        if (control is null)
        {
            var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
            client.Connect(Timeout);
            control = new StreamWriter(client) { AutoFlush = true };
        }
        control.WriteLine(AntMessageSerializer.Serialize(message));
    }

    /// <summary>The next message of type T on the data pipe that matches, skipping the others.</summary>
    public T Next<T>(Func<T, bool>? match = null) where T : AntMessage
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (received.TryTake(out var message, Max(deadline - DateTime.UtcNow)))
            if (message is T wanted && (match?.Invoke(wanted) ?? true)) return wanted;
        throw new TimeoutException($"No {typeof(T).Name} arrived");
    }

    /// <summary>Waits until the stick has transmitted the given number of lines that match.</summary>
    public string[] Transmitted(Func<string, bool> match, int count) =>
        WaitFor(() => File.ReadAllLines(txLog).Where(match).ToArray(), lines => lines.Length >= count);

    public string[] Output(Func<string, bool> match, int count) =>
        WaitFor(() => output.Where(match).ToArray(), lines => lines.Length >= count);

    public int ExitCode()
    {
        Assert.True(process.WaitForExit(Timeout), "the program did not exit");
        return process.ExitCode;
    }

    private static T WaitFor<T>(Func<T> read, Func<T, bool> done)
    {
        var deadline = DateTime.UtcNow + Timeout;
        for (var value = read(); ; value = read())
        {
            if (done(value) || DateTime.UtcNow > deadline) return value;
            Thread.Sleep(100);
        }
    }

    private static TimeSpan Max(TimeSpan left) => left > TimeSpan.Zero ? left : TimeSpan.Zero;

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        process.WaitForExit();
        File.Delete(txLog);
        // The killed program leaves its pipes' socket files behind.
        foreach (var name in new[] { pipe, pipe + "Out" })
            File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name));
    }
}
