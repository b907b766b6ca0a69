/*
 * Carries outgoing messages from any thread to a single output-pipe client on one background
 * writer thread. Send adds to the shared Outbox and raises the pending counter. The writer
 * decrements pending after each write attempt, so WaitForDelivery can poll until everything queued
 * has been handled. After a failed write, the pipe server is disposed and a new one is created
 * half a second later. Start must be called once, or nothing is written.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using BrinoLin.AntProtocol;
using Serilog;

namespace AntInterface;

// Sendet AntMessage-Instanzen als JSON-Zeilen über die Daten-Pipe
// ("<PipeName>Out"). Send stellt die Nachrichten in eine gemeinsame
// Warteschlange, ein eigener Hintergrundthread wartet auf einen Client
// und schreibt sie nacheinander; bricht die Verbindung ab, wird sie neu
// aufgebaut.
internal static class DataOutputService
{
    private static readonly BlockingCollection<AntMessage> Outbox = new();
    /// <summary>
    /// Number of messages queued or being written; Send raises it and the writer thread lowers it,
    /// so it only reaches zero once the Outbox is drained.
    /// </summary>
    private static int pending;

    public static void Send(AntMessage message)
    {
        // Incremented before Add so WaitForDelivery can never see zero while a message is already
        // queued.
        Interlocked.Increment(ref pending);
        Outbox.Add(message);
    }

    public static bool WaitForDelivery(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 50 ms; with no client connected nothing is consumed, so this runs until the
        // deadline and returns false.
        while (Volatile.Read(ref pending) > 0)
        {
            if (DateTime.UtcNow >= deadline) return false;
            Thread.Sleep(50);
        }

        return true;
    }

    public static void Start(string outputPipeName)
    {
        new Thread(() => Run(outputPipeName)) { IsBackground = true }.Start();
    }

    private static void Run(string outputPipeName)
    {
        while (true)
        {
            try
            {
                using var server = PipeServerFactory.Create(outputPipeName);
                Log.Information("Warte auf Verbindung über Daten-Pipe {PipeName}...", outputPipeName);
                server.WaitForConnection();
                Log.Information("Daten-Pipe verbunden. Sende Telemetrie...");

                using var writer = new StreamWriter(server) { AutoFlush = true };
                // Blocks while the Outbox is empty. Messages sent before any client connects stay
                // queued and are written once one connects.
                foreach (var message in Outbox.GetConsumingEnumerable())
                {
                    try
                    {
                        writer.WriteLine(AntMessageSerializer.Serialize(message));
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Senden über die Daten-Pipe fehlgeschlagen, Verbindung wird neu aufgebaut");
                        // Leaving the loop disposes the writer and the server, and the outer loop
                        // then waits for a new client.
                        break;
                    }
                    finally
                    {
                        // Runs on success and on failure, so a message whose write failed still
                        // counts as handled for WaitForDelivery.
                        Interlocked.Decrement(ref pending);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler auf der Daten-Pipe");
            }

            Thread.Sleep(500);
        }
    }
}
