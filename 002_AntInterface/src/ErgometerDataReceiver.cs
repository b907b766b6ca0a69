/*
 * Runs a pipe server that takes one client at a time and rebuilds itself after each disconnect. On
 * every connection it first writes a hello and status handshake, then reads JSON lines until the
 * client closes. PowerDataMessage lines overwrite the clamped power and cadence values, which
 * other threads read through the static properties. TargetPowerMessage lines go to whichever
 * delegate TargetPowerSink holds at that moment. SetValues writes the same fields directly when no
 * pipe data is used.
 */
using System.IO.Pipes;
using System.Reflection;
using BrinoLin.AntProtocol;
using Serilog;

namespace AntInterface;

// Empfängt die aktuellen Ergometerwerte (Leistung/Trittfrequenz) als
// JSON-Zeilen über eine Named Pipe vom Main-Prozess (siehe
// BrinoLin.AntProtocol.AntMessageSerializer). Die Pipe erlaubt genau
// eine Verbindung zur Zeit.
internal static class ErgometerDataReceiver
{
    /// <summary>
    /// Volatile because the pipe thread or the test generator writes these and other threads read
    /// them without a lock.
    /// </summary>
    private static volatile int currentPower;
    private static volatile int currentCadence;
    private static volatile string? rolesState;

    public static int CurrentPower => currentPower;
    public static int CurrentCadence => currentCadence;

    // Empfänger für die Ziel-Leistung aus TargetPowerMessage-Zeilen
    // (FE-C-Rolle oder Simulation).
    public static Action<int>? TargetPowerSink;

    // Benennt die aktive(n) Rolle(n) für die Statusmeldung nach dem
    // Hello-Handshake.
    public static void SetRolesState(string roles) => rolesState = roles;

    public static void Start(string pipeName)
    {
        new Thread(() => Run(pipeName)) { IsBackground = true }.Start();
    }

    private static void Run(string pipeName)
    {
        while (true)
        {
            try
            {
                // Created fresh on every pass and disposed at the end of the pass, so a
                // disconnected client frees the single instance for the next one.
                using var server = PipeServerFactory.Create(pipeName);
                Log.Information("Warte auf Verbindung über Named Pipe {PipeName}...", pipeName);
                server.WaitForConnection();
                Log.Information("Verbunden. Empfange Ergometerdaten...");

                using var reader = new StreamReader(server);
                using var writer = new StreamWriter(server) { AutoFlush = true };
                // The handshake runs before any line is read: hello first, then "starting", then
                // the roles status, but only if SetRolesState was called before this client
                // connected.
                writer.WriteLine(AntMessageSerializer.Serialize(new HelloMessage(
                    1,
                    Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                    "88fbd52")));
                writer.WriteLine(AntMessageSerializer.Serialize(new StatusMessage("antinterface", "starting")));
                if (rolesState != null)
                    writer.WriteLine(AntMessageSerializer.Serialize(new StatusMessage(rolesState, "running")));
                try
                {
                    string? line;
                    // ReadLine returns null when the client closes. The outer loop then builds a
                    // new server right away, with no pause.
                    while ((line = reader.ReadLine()) != null)
                    {
                        ParseLine(line);
                    }

                    Log.Information("Verbindung über Named Pipe getrennt.");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Verbindung über Named Pipe unterbrochen");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler beim Empfang über die Named Pipe");
                // A one-second pause only after errors in creating or connecting the pipe, so
                // repeated failures do not spin.
                Thread.Sleep(1000);
            }
        }
    }

    // Setzt die Werte direkt (Testmodus), begrenzt auf die gültigen
    // Wertebereiche.
    public static void SetValues(int power, int cadence)
    {
        // The limits are those of an unsigned 16-bit and 8-bit value; for example, -20 W becomes 0
        // and 300 rpm becomes 255.
        currentPower = Math.Clamp(power, 0, 65535);
        currentCadence = Math.Clamp(cadence, 0, 255);
    }

    private static void ParseLine(string line)
    {
        // Message types other than these two are ignored.
        switch (AntMessageSerializer.Deserialize(line))
        {
            case PowerDataMessage m:
                currentPower = Math.Clamp(m.Power, 0, 65535);
                currentCadence = Math.Clamp(m.Cadence, 0, 255);
                break;
            case TargetPowerMessage m:
                // With no sink set, the target is dropped.
                TargetPowerSink?.Invoke(m.Watts);
                break;
        }
    }
}
