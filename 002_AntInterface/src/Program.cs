/*
 * Entry point. It reads the command line, starts the pipe services or the test generator, and then
 * either runs the FE-C simulation or opens the ANT stick. When it opens the stick, it sets the
 * network key, builds the role list, starts every role, and sends their combined name as the
 * running status. The main thread then polls the running flag that Ctrl+C clears. On the ANT path,
 * Cleanup stops the roles and disposes the device in a finally block. The outer finally flushes
 * the log on every path after logging is configured, including the simulation and error exits.
 */
using ANT_Managed_Library;
using BrinoLin.AntProtocol;
using Serilog;
using System.Reflection;
using System.Text.Json;

namespace AntInterface;

// ANT-Brücke für BrinoLin.
// Betreibt den angeschlossenen ANT+ USB-Stick in einer oder mehreren
// Rollen (siehe AntInterface/Roles/): Power-Broadcast (Kanal 0, sendet die
// Ergometerwerte als ANT+ Leistungssensor), FE-C (Kanal 1, empfängt und
// steuert einen Smart-Trainer) und Puls (Kanal 2). Die Scan-Rollen
// (--hr-scan, --fec-scan, --raw-scan) laufen jeweils als einzige Rolle.
// Ergometerdaten und Steuerbefehle kommen über eine Named Pipe, Telemetrie
// geht über "<PipeName>Out" zurück.
//
// ANT+ Netzwerkschlüssel: Der offizielle ANT+ Netzwerkschlüssel muss in
// AntPlusNetworkKey eingetragen werden. Solange dort nur Nullen stehen,
// nehmen echte ANT+-Geräte die Verbindungen nicht an.
#pragma warning disable CA1416
internal class Program
{
    /// <summary>
    /// Network slot used when the key is set; the roles in this document use the same number 0 when
    /// they assign their channels.
    /// </summary>
    private const byte NetworkNumber = 0;
    private const uint ExpectedReplyTimeoutMs = 500;

    private static ANT_Device? device;
    /// <summary>
    /// Power-broadcast device number; ParseArgs replaces it when a valid --device-id is given.
    /// </summary>
    private static ushort DeviceNumber = 12345;
    /// <summary>
    /// Both stay 0 unless --fec-device or --hr-device is given. The help text describes 0 as a
    /// wildcard that pairs with the first device found.
    /// </summary>
    private static ushort FecDeviceNumber;
    private static ushort HrDeviceNumber;
    private static string PipeName = "AntInterface";
    private static readonly List<AntInterface.Roles.IAntChannelRole> roles = new();
    /// <summary>
    /// Volatile because the Ctrl+C handler clears it on another thread while Main polls it.
    /// </summary>
    private static volatile bool running = true;

    private static readonly byte[] AntPlusNetworkKey =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };

    private static void Main(string[] args)
    {
        ConfigureLogging();

        // Starting with no arguments only prints help, so the power-broadcast default below
        // applies only when some other argument is present.
        if (args.Length == 0 || args.Contains("--help") || args.Contains("-h") || args.Contains("-?"))
        {
            ShowHelp();
            return;
        }

        if (args.Contains("--version"))
        {
            Console.WriteLine(GetVersion());
            return;
        }

        var testMode = args.Contains("--test");
        var simulateFec = args.Contains("--simulate-fec");
        var powerBroadcast = args.Contains("--power-broadcast");
        var fec = args.Contains("--fec");
        var hr = args.Contains("--hr");
        var hrScan = args.Contains("--hr-scan");
        var fecScan = args.Contains("--fec-scan");
        // --raw-scan and --simulate-fec are not in this check, so either one alone also sets
        // powerBroadcast. That has no effect, because the raw-scan branch and the simulation
        // return take precedence.
        if (!powerBroadcast && !fec && !hr && !hrScan && !fecScan) powerBroadcast = true;

        // Runs after the flag checks and before anything uses PipeName or the device numbers.
        ParseArgs(args);

        // Jeder Prozessstart wird mit Version und Commit protokolliert.
        Log.Information("{AppName} Version {Version} (Commit {Commit})",
            "AntInterface",
            GetVersion(),
            "88fbd52");

        try
        {
            // Strg+C beendet die Hauptschleife, danach wird aufgeräumt.
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancelling the event keeps the process alive, so the loops below exit normally
                // and the finally blocks run.
                e.Cancel = true;
                running = false;
            };

            // The pipes run unless only --test is set. In that case TestDataGenerator feeds the
            // values instead, and no client receives anything.
            if (simulateFec || !testMode)
            {
                ErgometerDataReceiver.Start(PipeName);
                DataOutputService.Start(PipeName + "Out");
            }
            else
            {
                TestDataGenerator.Start();
            }

            if (simulateFec)
            {
                // The simulation returns before any ANT code runs, so Cleanup is never reached.
                // Only the log flush in the outer finally runs.
                AntInterface.SimulatedFecRole.Start();
                Log.Information("Simulationsmodus FE-C: Fake-Trainer über die Named Pipe (kein ANT-Stick). (Strg+C zum Beenden)...");
                while (running) Thread.Sleep(100);
                return;
            }

            Log.Information("Suche ANT+ USB-Stick...");
            try
            {
                device = new ANT_Device();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Kein ANT-Stick gefunden oder Verbindung fehlgeschlagen");
                // Simulation has already returned by this point, so this reports the error over
                // the output pipe only when not in test mode. It waits at most 5 seconds for a
                // client to take it, then exits with code 1.
                if (simulateFec || !testMode)
                {
                    DataOutputService.Send(new ErrorMessage("ANT-Stick", ex.Message, true));
                    DataOutputService.WaitForDelivery(TimeSpan.FromSeconds(5));
                }
                Environment.ExitCode = 1;
                return;
            }

            device.deviceResponse += Device_deviceResponse;

            try
            {
                Log.Information("Setze Netzwerkschlüssel...");
                // A key of all zero bytes produces only a warning; startup continues either way.
                if (IsZeroKey(AntPlusNetworkKey))
                {
                    Log.Warning("Es ist noch kein echter ANT+ Netzwerkschlüssel eingetragen. Echte ANT+-Geräte werden diese Verbindungen damit NICHT annehmen. Siehe Kommentar am Anfang von Program.cs.");
                }
                // A rejected key is only logged, and the roles are still started.
                if (!device.setNetworkKey(NetworkNumber, AntPlusNetworkKey, ExpectedReplyTimeoutMs))
                {
                    Log.Warning("Der Stick hat den ANT+ Netzwerkschlüssel nicht angenommen.");
                }

                // The scan modes exclude each other and every combined role, in the order raw,
                // heart rate, FE-C. Only without a scan flag can up to three roles run together.
                if (args.Contains("--raw-scan"))
                {
                    roles.Add(new AntInterface.Roles.RawScanRole(device));
                }
                else if (hrScan)
                {
                    roles.Add(new AntInterface.Roles.HrScanRole(device));
                }
                else if (fecScan)
                {
                    roles.Add(new AntInterface.Roles.FecScanRole(device));
                }
                else
                {
                    if (powerBroadcast) roles.Add(new AntInterface.Roles.PowerBroadcastRole(device, DeviceNumber));
                    if (fec) roles.Add(new AntInterface.Roles.FecControlRole(device, FecDeviceNumber));
                    if (hr) roles.Add(new AntInterface.Roles.HrDisplayRole(device, HrDeviceNumber));
                }

                // Started in list order: power broadcast, then FE-C, then heart rate.
                foreach (var role in roles) role.Start();

                // The joined type names, for example "PowerBroadcastRole+FecControlRole" for
                // --power-broadcast --fec, are stored for later input-pipe handshakes and also
                // queued once on the output pipe.
                ErgometerDataReceiver.SetRolesState(string.Join("+", roles.Select(r => r.GetType().Name)));
                SendStatus(string.Join("+", roles.Select(r => r.GetType().Name)), "running");

                if (testMode)
                {
                    Log.Information("TESTMODUS: Sende zufällige Testwerte (Strg+C zum Beenden)...");
                }
                else
                {
                    Log.Information("Kanäle offen. (Strg+C zum Beenden)...");
                }
                while (running) Thread.Sleep(100);
            }
            finally
            {
                // Runs even when a role's Start throws, so the channels that did start are closed
                // and the device is released.
                Cleanup();
            }
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    private static void SendStatus(string role, string state)
    {
        DataOutputService.Send(new StatusMessage(role, state));
    }

    // Protokolliert auf die Konsole und in eine täglich rotierende Datei
    // unter %LocalAppData%\BrinoLin3\logs.
    private static void ConfigureLogging()
    {
        // The log directory is built from the per-user local application data folder.
        var logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrinoLin3", "logs");
        // The rolling file sink inserts a date stamp before the extension, keeps 14 files, and
        // caps each at 1 GiB.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "{Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(logDir, "antinterface-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14)
            .CreateLogger();
    }

    private static string? GetVersion()
    {
        // InformationalVersion ohne "+<Hash>"-Suffix, sonst die
        // Assembly-Version.
        var product = Assembly.GetExecutingAssembly().GetName().Version;
        var informationalVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Splits at the first '+', so "1.4.0+abc" gives "1.4.0". Without the attribute, the
        // assembly version is used, and the result is null if that is missing too.
        if (!string.IsNullOrEmpty(informationalVersion)) return informationalVersion.Split('+')[0];
        return product?.ToString();
    }

    private static void ShowHelp()
    {
        Console.WriteLine("AntInterface - ANT+ Bridge für BrinoLin (Power-Broadcast, FE-C, Puls)");
        Console.WriteLine();
        Console.WriteLine("Version: " + GetVersion());
        Console.WriteLine();
        Console.WriteLine("Zweck:");
        Console.WriteLine("  AntInterface betreibt den angeschlossenen ANT+ USB-Stick mit bis zu");
        Console.WriteLine("  drei Rollen gleichzeitig (feste Kanalzuordnung 0/1/2): Power-Broadcast");
        Console.WriteLine("  (Empfänger wie eine Garmin Smartwatch sieht die Ergometerwerte als");
        Console.WriteLine("  ANT+ Leistungssensor), FE-C (empfängt/steuert einen Smart-Trainer) und");
        Console.WriteLine("  Puls (empfängt einen externen ANT+ Brustgurt). Ergometerdaten/Steuer-");
        Console.WriteLine("  befehle kommen über eine Named Pipe im JSON-Format von BrinoLin.");
        Console.WriteLine();
        Console.WriteLine("Voraussetzungen:");
        Console.WriteLine("  - Ein ANT+ USB-Stick ist angeschlossen (32-Bit-Treiber erforderlich).");
        Console.WriteLine("  - Es ist ein offizieller ANT+ Netzwerkschlüssel eingetragen");
        Console.WriteLine("    (siehe Kommentar am Anfang von Program.cs).");
        Console.WriteLine();
        Console.WriteLine("Verwendung:");
        Console.WriteLine("  AntInterface [Optionen]");
        Console.WriteLine();
        Console.WriteLine("Optionen:");
        Console.WriteLine("  --pipe <name>          Named-Pipe-Name für Ergometerdaten (Default: AntInterface)");
        Console.WriteLine("  --device-id <id>       ANT+ Device Number für den Power-Broadcast-Kanal");
        Console.WriteLine("                         als ushort (Default: 12345).");
        Console.WriteLine("  --power-broadcast      Kanal 0: als ANT+ Bike-Power-Sensor senden");
        Console.WriteLine("                         (Default, wenn kein Rollen-Flag angegeben ist).");
        Console.WriteLine("  --fec                  Kanal 1: als ANT+ FE-C Display einen Smart-Trainer");
        Console.WriteLine("                         empfangen und steuern.");
        Console.WriteLine("  --fec-device <id>      Feste ANT+ Device Number für die FE-C-Suche");
        Console.WriteLine("                         (Default 0 = Wildcard, pairt mit dem ersten Trainer).");
        Console.WriteLine("  --simulate-fec         FE-C-Simulation: Fake-Trainer über die Named Pipe,");
        Console.WriteLine("                         ohne ANT-Stick (für App-Tests ohne Hardware).");
        Console.WriteLine("  --hr                   Kanal 2: einen externen ANT+ Pulsbrustgurt");
        Console.WriteLine("                         (HRM, 0x78) als Display empfangen.");
        Console.WriteLine("  --hr-device <id>       Feste ANT+ Device Number für die Puls-Suche");
        Console.WriteLine("                         (Default 0 = Wildcard, pairt mit dem ersten Gurt).");
        Console.WriteLine("                         Nützlich bei mehreren Sendern im Raum.");
        Console.WriteLine("  --hr-scan              Kanal 3: alle ANT+ Pulsmesser (HRM, 0x78) in der");
        Console.WriteLine("                         Umgebung auflisten (für die Geräteauswahl). Läuft");
        Console.WriteLine("                         als einzige Rolle - sendet pro Fund eine");
        Console.WriteLine("                         HrmDeviceFoundMessage und am Ende HrmScanFinished.");
        Console.WriteLine("  --fec-scan             Kanal 3: alle ANT+ Trainer (Fitness Equipment,");
        Console.WriteLine("                         0x11) in der Umgebung auflisten (für die");
        Console.WriteLine("                         Geräteauswahl, analog zu --hr-scan). Läuft als");
        Console.WriteLine("                         einzige Rolle - sendet pro Fund eine");
        Console.WriteLine("                         FecDeviceFoundMessage und am Ende FecScanFinished.");
        Console.WriteLine("  --raw-scan             Diagnose: loggt jeden ANT+-Sender in Reichweite (Scan-Modus,");
        Console.WriteLine("                         alle Device Types). Läuft als einzige Rolle.");
        Console.WriteLine("  --test                 Testmodus: sendet zufällige Testwerte (25-400 W, 60-80 rpm)");
        Console.WriteLine("  --version              Zeigt die Versionsnummer an");
        Console.WriteLine("  --help, -h, -?         Zeigt diese Hilfe an");
        Console.WriteLine();
        Console.WriteLine("Ohne Optionen wird diese Hilfe angezeigt.");
    }

    /// <summary>
    /// Options that take a value consume the next argument with ++i, so the value is not read again
    /// as an option. An option in last position fails its when guard and is ignored, as are all
    /// unknown arguments.
    /// </summary>
    private static void ParseArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--pipe" when i + 1 < args.Length:
                    PipeName = args[++i];
                    break;
                case "--device-id" when i + 1 < args.Length:
                    // TryParse fails for text and for anything outside 0 to 65535, for example
                    // "70000". The default is then kept and a warning is logged.
                    if (ushort.TryParse(args[++i], out var deviceNumber))
                        DeviceNumber = deviceNumber;
                    else
                        Log.Warning("Ungültige --device-id {Value}, verwende Default {DeviceNumber}", args[i], DeviceNumber);
                    break;
                case "--fec-device" when i + 1 < args.Length:
                    if (ushort.TryParse(args[++i], out var fecDeviceNumber))
                        FecDeviceNumber = fecDeviceNumber;
                    else
                        Log.Warning("Ungültige --fec-device {Value}, verwende Wildcard (0)", args[i]);
                    break;
                case "--hr-device" when i + 1 < args.Length:
                    if (ushort.TryParse(args[++i], out var hrDeviceNumber))
                        HrDeviceNumber = hrDeviceNumber;
                    else
                        Log.Warning("Ungültige --hr-device {Value}, verwende Wildcard (0)", args[i]);
                    break;
            }
        }
    }

    /// <summary>
    /// Returns false at the first nonzero byte; an array with no bytes also counts as all zero.
    /// </summary>
    private static bool IsZeroKey(byte[] key)
    {
        foreach (var b in key)
            if (b != 0) return false;
        return true;
    }

    private static void Cleanup()
    {
        foreach (var role in roles)
        {
            // Exceptions are swallowed so that one failing role cannot stop the others from
            // closing or the device from being disposed.
            try { role.Stop(); } catch { }
        }

        try { device?.Dispose(); } catch { }
        Log.Information("Beendet.");
    }

    /// <summary>
    /// Subscribed in Main, but it has no body, so device-level responses are discarded.
    /// </summary>
    private static void Device_deviceResponse(ANT_Response response)
    {
    }
}
