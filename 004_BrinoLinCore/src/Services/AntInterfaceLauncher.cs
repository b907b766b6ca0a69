/*
 * Runs the external AntInterface executable as a child process and talks to it over a local
 * named-pipe pair. Each Start variant turns devices and preferences into a set of flags for
 * StartInternal, which builds a unique pipe name and command line, then hands off to a background
 * thread. That thread launches the process, connects the control pipe, checks the HELLO handshake
 * and then starts two reader threads. The readers turn incoming lines into events and the stored
 * pulse. Send and SendTargetPower queue writes on the control pipe, and Stop clears the running
 * flag that every thread polls before releasing the pipes and killing the process.
 */
using BrinoLin.AntProtocol;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO.Pipes;

namespace BrinoLin.Core.Services
{
    /// <summary>
    /// Startet die App AntInterface.exe als separaten Prozess und verbindet
    /// sich über zwei Named Pipes (AntProtocol) mit ihr:
    ///   - &lt;name&gt;     Steuerung, Leistungs-/Kadenzdaten, Status-/Fehlermeldungen
    ///   - &lt;name&gt;Out  AntInterface -> BrinoLin: Telemetrie und Fehlermeldungen
    /// </summary>
    public class AntInterfaceLauncher
    {
        /// <summary>
        /// The process, pipe, writer and reader fields are replaced on each launch and released by
        /// Stop. They are shared between the caller's thread and the background threads.
        /// </summary>
        private Process? process;
        private NamedPipeClientStream? pipeClient;
        private StreamWriter? writer;
        private StreamReader? reader;
        /// <summary>
        /// The shared on/off switch: set by StartInternal, cleared by Stop, and polled by every
        /// loop and callback to decide whether to keep going and whether failures are worth
        /// logging.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Erhöht sich pro Start, damit die Pipe-Namen stets eindeutig sind.
        /// </summary>
        private static int pipeNameCounter;
        /// <summary>
        /// Set in StartInternal before the background thread starts. The connect thread and
        /// DataReadLoop read it, and DataReadLoop appends "Out" to it for the data pipe.
        /// </summary>
        private string pipeName = null!;

        /// <summary>
        /// Set by HandleError on a fatal message. While set, the Exited handler adds no second
        /// error about the exit code.
        /// </summary>
        private volatile bool fatalErrorReported;
        private volatile ErrorMessage? lastFatalError;

        /// <summary>
        /// Rolle des hier erzeugten Fehlers, wenn die Version von AntInterface nicht
        /// zu BrinoLin passt.
        /// </summary>
        public const string VersionErrorRole = "AntInterfaceVersion";

        //
        // Construction
        //

        public AntInterfaceLauncher(Prefs prefs, ILogger<AntInterfaceLauncher> logger)
        {
            this.Prefs = prefs;
            this.Logger = logger;
        }

        /// <summary>
        /// True only after the control pipe is connected and the handshake has passed. Reader or
        /// writer failures reset it to false while the launcher is still running.
        /// </summary>
        public bool IsConnected { get; private set; }

        private Prefs Prefs { get; }
        private ILogger<AntInterfaceLauncher> Logger { get; }

        //
        // Events
        //

        public event Action<FecTelemetryMessage>? FecTelemetryReceived;
        public event Action<int>? HrTelemetryReceived;
        public event Action<HrmDeviceFoundMessage>? HrmDeviceFound;
        public event Action<HrmScanFinishedMessage>? HrmScanFinished;
        public event Action<FecDeviceFoundMessage>? FecDeviceFound;
        public event Action<FecScanFinishedMessage>? FecScanFinished;

        /// <summary>
        /// Eingetroffener Fehler von der AntInterface-App.
        /// </summary>
        public event Action<ErrorMessage>? ErrorReceived;

        /// <summary>
        /// Letzter vom Prozess gemeldeter fataler Fehler, sonst null.
        /// </summary>
        public ErrorMessage? LastFatalError =>
            lastFatalError;

        /// <summary>
        /// Text für die Verbindungsmeldung: Bei einem Versions-Fehler dessen Text,
        /// sonst der übergebene Standardtext (z. B. den ANT-USB-Stick-Fehler).
        /// </summary>
        public string FatalErrorText(string stickErrorText)
        {
            // Reads the field once into a local, so the role check and the returned text come from
            // the same message even if a reader thread replaces it meanwhile.
            ErrorMessage? error = lastFatalError;
            return error?.Role == VersionErrorRole ? error.Text : stickErrorText;
        }

        /// <summary>
        /// Runs on whichever thread found the error (a reader thread, the connect thread or the
        /// process Exited callback), so ErrorReceived subscribers are called on that thread.
        /// Non-fatal errors are logged and forwarded but not stored.
        /// </summary>
        private void HandleError(ErrorMessage error)
        {
            Logger.LogError("AntInterface [{Role}]: {Text}", error.Role, error.Text);

            if (error.Fatal)
            {
                fatalErrorReported = true;
                lastFatalError = error;
            }

            ErrorReceived?.Invoke(error);
        }

        //
        // Lifecycle
        //

        /// <summary>
        /// Letzter vom Prozess gemeldeter Puls (bpm); 0 nach Stop.
        /// </summary>
        private int hrPulse;

        /// <summary>
        /// Maximal gleichzeitig anstehende Schreibvorgänge auf die AntInterface-Pipe
        /// (siehe WriteLineAsync).
        /// </summary>
        private const int MaxPendingWrites = 8;
        /// <summary>
        /// Counts queued but unfinished writes. Changed only with Interlocked, because
        /// WriteLineAsync and its pool tasks run on different threads.
        /// </summary>
        private int pendingWrites;

        /// <summary>
        /// Volatile.Read pairs with the Volatile.Write calls in the reader loops and Stop, so any
        /// thread sees the latest pulse without a lock.
        /// </summary>
        public int CurrentHrPulse => Volatile.Read(ref hrPulse);

        /// <summary>
        /// Startet die AntInterface-App und verbindet sich auf einem Hintergrund-Thread mit ihr.
        /// </summary>
        public void Start(BrinoLin.Model.Device? ergometerDevice, BrinoLin.Model.Device? pulsMesserDevice = null)
        {
            // Power broadcast follows the AntInterfaceEnabled preference. FE-C is requested only
            // when the ergometer connects via AntFec, and heart rate only when the pulse meter
            // connects via AntHrm. A null device turns its channel off, through the false type
            // check and the zero device number.
            StartInternal(Prefs.AntInterfaceEnabled,
                  ergometerDevice?.ConnectionType == DeviceConnectionType.AntFec,
                  ergometerDevice?.AntFecDeviceNumber ?? 0,
                  ergometerDevice?.AntFecUseSpecificDevice ?? false,
                  pulsMesserDevice?.ConnectionType == DeviceConnectionType.AntHrm,
                  pulsMesserDevice?.AntHrmDeviceNumber ?? 0,
                  false,
                  false);
        }
        /// <summary>
        /// Startet AntInterface nur mit dem FE-C-Kanal des angegebenen Ergometers,
        /// ohne Power-Broadcast und ohne Pulsmesser.
        /// </summary>
        public void StartFecTest(BrinoLin.Model.Device ergometerDevice)
        {
            // Power and heart rate are always off here. A null device still gives device number 0
            // and no specific-device flag, so the FE-C channel opens without choosing a device.
            StartInternal(false,
                  true,
                  ergometerDevice?.AntFecDeviceNumber ?? 0,
                  ergometerDevice?.AntFecUseSpecificDevice ?? false,
                  false,
                  0,
                  false,
                  false);
        }

        /// <summary>
        /// Starts only the heart-rate channel. Without a device, the number falls back to 0,
        /// StartInternal then drops heart rate, and with no channel left nothing is launched.
        /// </summary>
        public void StartHrTest(BrinoLin.Model.Device? pulsMesserDevice = null)
        {
            StartInternal(false,
                  false,
                  0,
                  false,
                  true,
                  pulsMesserDevice?.AntHrmDeviceNumber ?? 0,
                  false,
                  false);
        }

        /// <summary>
        /// Starts only the heart-rate scan. Results come back through HrmDeviceFound and
        /// HrmScanFinished.
        /// </summary>
        public void StartHrScan()
        {
            StartInternal(false,
                  false,
                  0,
                  false,
                  false,
                  0,
                  true,
                  false);
        }

        /// <summary>
        /// Starts only the FE-C scan. Results come back through FecDeviceFound and FecScanFinished.
        /// </summary>
        public void StartFecScan()
        {
            StartInternal(false,
                  false,
                  0,
                  false,
                  false,
                  0,
                  false,
                  true);
        }

        /// <summary>
        /// Turns the requested channels into command-line flags and starts the background connect
        /// thread. It returns without launching when the executable is not ready, or when no
        /// channel is left after power without a device id and heart rate without a device number
        /// are dropped.
        /// </summary>
        private void StartInternal(bool includePower, bool includeFec, int fecDeviceNumber, bool fecUseSpecificDevice, bool includeHr, int antHrmDeviceNumber, bool includeHrScan = false, bool includeFecScan = false)
        {
            if (!Prefs.AntInterfaceReady)
            {
                Logger.LogWarning("AntInterface ist nicht konfiguriert (Pfad zur exe fehlt), Start übersprungen.");
                return;
            }

            if (includePower && Prefs.AntInterfaceDeviceId <= 0)
            {
                Logger.LogWarning("AntInterfaceDeviceId ist nicht gesetzt - Power-Broadcast (Kanal 0) wird übersprungen.");
                includePower = false;
            }

            if (includeHr && antHrmDeviceNumber <= 0)
                includeHr = false;

            if (!includePower && !includeFec && !includeHr && !includeHrScan && !includeFecScan)
                return;

            // The process id plus a per-start counter keeps names unique across instances and
            // restarts, for example "BrinoLin4711_3". The data pipe appends "Out" to this name.
            pipeName = $"BrinoLin{Environment.ProcessId}_{Interlocked.Increment(ref pipeNameCounter)}";
            string arguments = "--pipe " + pipeName;
            // FE-C simulation replaces the power, FE-C and heart-rate flags, while the scan flags
            // below are still appended. For example, power with device id 5, FE-C on device 12 and
            // heart rate on device 34 give "--pipe BrinoLin4711_1 --device-id 5 --power-broadcast
            // --fec --fec-device 12 --hr --hr-device 34".
            if (includeFec && Prefs.AntFecSimulation)
            {
                arguments += " --simulate-fec";
            }
            else
            {
                if (includePower)
                {
                    arguments += $" --device-id {Prefs.AntInterfaceDeviceId} --power-broadcast";
                }
                if (includeFec)
                {
                    arguments += " --fec";
                    if (fecUseSpecificDevice)
                        arguments += $" --fec-device {fecDeviceNumber}";
                }

                if (includeHr)
                {
                    arguments += $" --hr --hr-device {antHrmDeviceNumber}";
                }
            }
            if (includeHrScan)
                arguments += " --hr-scan";
            if (includeFecScan)
                arguments += " --fec-scan";

            // Set before the thread starts, so a Stop issued while the process is still launching
            // clears it, and StartAndConnect then cleans up after Process.Start.
            running = true;
            var thread = new Thread(() => StartAndConnect(arguments)) { IsBackground = true };
            thread.Start();
        }

        internal static NamedPipeClientStream CreateControlPipeClient(string pipeName)
        {
            // The server is on the local machine ("."). The control pipe is bidirectional, for
            // commands out and status messages in, and opened in asynchronous mode.
            return new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Vergleichswert für die HELLO-Prüfung: Version und (sofern bekannt) Commit
        /// müssen übereinstimmen.
        /// </summary>
        internal static bool IsCompatibleVersion(string expectedVersion, string? actualVersion,
            string? expectedCommit, string? actualCommit)
        {
            // Versions are compared as System.Version values, so "1.2.0" and "1.2" differ because
            // one has a build component and the other does not. A missing or unparsable version on
            // either side also fails.
            if (!Version.TryParse(expectedVersion, out Version? expected) ||
                !Version.TryParse(actualVersion, out Version? actual) ||
                expected != actual)
            {
                return false;
            }

            // A commit only decides the result when both sides report a real one. For example,
            // expected "abc" against actual "unknown" or an empty commit is compatible, while
            // "abc" against "def" is not. Case is ignored.
            return !IsKnownCommit(expectedCommit) || !IsKnownCommit(actualCommit) ||
                   string.Equals(expectedCommit, actualCommit, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsKnownCommit(string? commit) =>
            !string.IsNullOrWhiteSpace(commit) && !string.Equals(commit, "unknown", StringComparison.OrdinalIgnoreCase);

        //
        // Background
        //

        private void StartAndConnect(object? state)
        {
            try
            {
                string arguments = (string)state!;

                // Runs on the background thread before each launch, with the configured executable
                // path and logger.
                AntInterfaceOrphans.KillOrphans(Prefs.AntInterfaceExePath, Logger);

                var startInfo = new ProcessStartInfo(Prefs.AntInterfaceExePath, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                process = Process.Start(startInfo);
                // Stop may have run while the process was launching. Calling Stop again here kills
                // the process just created, because the process field now holds it.
                if (!running)
                {
                    Stop();
                    return;
                }

                if (!ChildProcessJob.TryAssign(process))
                {
                    Logger.LogWarning("AntInterface konnte keinem Job-Objekt zugewiesen werden; bei einem Absturz von BrinoLin kann sie weiterlaufen.");
                }

                Process startedProcess = process!;
                startedProcess.EnableRaisingEvents = true;
                // Runs on a thread-pool thread when the process ends. An intentional Stop clears
                // running and a fatal error was already reported, so neither adds a message, and
                // exit code 0 is treated as a normal end.
                startedProcess.Exited += (_, _) =>
                {
                    if (!running || fatalErrorReported)
                    {
                        return;
                    }

                    int exitCode = startedProcess.ExitCode;
                    if (exitCode != 0)
                    {
                        HandleError(new ErrorMessage("AntInterface", $"AntInterface wurde unerwartet beendet (Exit-Code {exitCode}).", true));
                    }
                };

                pipeClient = CreateControlPipeClient(pipeName);

                // Die App muss ggf. erst starten und dann den Pipe-Server öffnen; lieber
                // mehrfach mit kurzem Timeout versuchen als einmalig lange zu blockieren.
                const int connectRetries = 5;
                const int connectTimeoutMs = 2000;
                // Up to five attempts of two seconds each. Only a timeout before the last attempt
                // is retried, so a timeout on attempt five or any other connect error reaches the
                // outer catch, which leaves IsConnected false.
                for (int attempt = 1; attempt <= connectRetries; attempt++)
                {
                    try
                    {
                        pipeClient.Connect(connectTimeoutMs);
                        break;
                    }
                    catch (TimeoutException) when (attempt < connectRetries)
                    {
                        // erneut versuchen
                    }
                }

                reader = new StreamReader(pipeClient);
                // AutoFlush pushes each command through the pipe as soon as WriteLineAsync writes
                // it, with no explicit Flush call.
                writer = new StreamWriter(pipeClient) { AutoFlush = true };

                // Protokoll-/Versionsprüfung: die App meldet zuerst HELLO. Sie muss zum
                // laufenden Exe-Stand (Version + Commit-Hash) passen, sonst hängt BrinoLin
                // ggf. eine veraltete AntInterface ein. Alte Apps ohne HELLO bleiben kompatibel.
                if (AntMessageSerializer.Deserialize(reader.ReadLine()) is HelloMessage hello)
                {
                    if (hello.ProtocolVersion != 1)
                    {
                        Logger.LogWarning(
                            "AntInterface spricht Protokoll-Version {ProtocolVersion}, erwartet {Expected}. Prozess wird beendet.",
                            hello.ProtocolVersion, 1);
                        Stop();
                        return;
                    }

                    // Kompatibilität: AntInterface muss zu diesem BrinoLin-Stand passen
                    // (Version + Commit-Hash).
                    string expectedVersion = ExpectedAntInterfaceVersion;
                    // The expected version is this assembly's own version, and the expected commit
                    // is the fixed string also shown in the messages below.
                    bool compatible = IsCompatibleVersion(expectedVersion, hello.AppVersion, "88fbd52", hello.Commit);

                    if (!compatible)
                    {
                        // The message depends on whether the process reported a version at all. A
                        // missing commit is shown with a placeholder.
                        string versionInfo = !string.IsNullOrEmpty(hello.AppVersion)
                            ? $"Die Version von AntInterface ({hello.AppVersion}, Commit {hello.Commit ?? "unbekannt"}) " +
                              $"passt nicht zu BrinoLin ({expectedVersion}, Commit {"88fbd52"}). "
                            : $"Die vorhandene AntInterface ist veraltet und meldet keine Version. " +
                              $"Erwartet wird die Version zu BrinoLin {expectedVersion} (Commit {"88fbd52"}). ";

                        // Uses VersionErrorRole so FatalErrorText shows this text instead of the
                        // stick error, and fatal so the coming exit is not reported again.
                        HandleError(new ErrorMessage(VersionErrorRole,
                            $"{versionInfo}Bitte BrinoLin neu installieren oder den manuell hinterlegten Pfad zu AntInterface.exe entfernen.",
                            true));

                        Stop();
                        return;
                    }
                }

                IsConnected = true;

                // Two background threads read at the same time: this one on the control pipe, the
                // other on the "Out" data pipe.
                var readThread = new Thread(ReadLoop) { IsBackground = true };
                readThread.Start();

                var dataReadThread = new Thread(DataReadLoop) { IsBackground = true };
                dataReadThread.Start();
            }
            catch (Exception ex)
            {
                // Any failure in launch, connect or handshake ends up here. The process may keep
                // running, since this path does not call Stop.
                IsConnected = false;
                Logger.LogWarning(ex, "AntInterface konnte nicht gestartet/verbunden werden.");
            }
        }

        /// <summary>
        /// Liest Status-/Fehlermeldungen und Telemetrie von der Steuer-Pipe.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                string? readed;
                // The loop ends when Stop clears running or the pipe returns end of stream. All
                // events are raised on this reader thread.
                while (running && (readed = reader!.ReadLine()) is not null)
                {
                    AntMessage? message = AntMessageSerializer.Deserialize(readed);
                    switch (message)
                    {
                        case ErrorMessage error:
                            HandleError(error);
                            break;
                        case StatusMessage status:
                            Logger.LogInformation("AntInterface [{Role}]: {State}", status.Role, status.State);
                            break;
                        case FecTelemetryMessage telemetry:
                            Logger.LogTrace("AntInterface FE-C-Telemetrie: {Telemetry}", telemetry);
                            FecTelemetryReceived?.Invoke(telemetry);
                            break;
                        case HrTelemetryMessage heartRate:
                            Volatile.Write(ref hrPulse, heartRate.Bpm);
                            Logger.LogTrace("AntInterface Puls: {Bpm} bpm", heartRate.Bpm);
                            HrTelemetryReceived?.Invoke(heartRate.Bpm);
                            break;
                        case HrmDeviceFoundMessage found:
                            Logger.LogInformation("AntInterface Scan: Pulsmesser {DeviceNumber} gefunden.", found.DeviceNumber);
                            HrmDeviceFound?.Invoke(found);
                            break;
                        case HrmScanFinishedMessage finished:
                            Logger.LogInformation("AntInterface Scan beendet: {Count} Pulsmesser.", finished.DeviceCount);
                            HrmScanFinished?.Invoke(finished);
                            break;
                        case FecDeviceFoundMessage fecFound:
                            Logger.LogInformation("AntInterface Scan: Trainer {DeviceNumber} gefunden.", fecFound.DeviceNumber);
                            FecDeviceFound?.Invoke(fecFound);
                            break;
                        case FecScanFinishedMessage fecScanned:
                            Logger.LogInformation("AntInterface Scan beendet: {Count} Trainer.", fecScanned.DeviceCount);
                            FecScanFinished?.Invoke(fecScanned);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // After Stop, disposing the reader makes ReadLine throw. That expected exception
                // is dropped without logging because running is already false.
                if (running)
                    Logger.LogWarning(ex, "AntInterface: Lesen von Status-/Fehlermeldungen fehlgeschlagen.");
            }
            finally
            {
                // Only an unexpected end marks the launcher disconnected. After Stop, IsConnected
                // is already false.
                if (running)
                    IsConnected = false;
            }
        }

        /// <summary>
        /// Liest die Telemetrie-Antworten der App auf einem weiteren
        /// namentlichen Kanal: &lt;pipeName&gt;Out.
        /// </summary>
        private void DataReadLoop()
        {
            // Reconnects to the data pipe in a loop. A connect timeout waits 500 ms and tries
            // again, and when the process closes its end the loop also pauses 500 ms and opens a
            // new client, until Stop clears running.
            try
            {
                while (running)
                {
                    using var dataPipe = new NamedPipeClientStream(".", pipeName + "Out", PipeDirection.In);
                    using var dataReader = new StreamReader(dataPipe);

                    try
                    {
                        dataPipe.Connect(2000);
                    }
                    catch (TimeoutException) when (running)
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    string? readed;
                    while (running && (readed = dataReader.ReadLine()) is not null)
                    {
                        // Same handling as ReadLoop except that status messages are ignored here.
                        // Telemetry from either pipe raises the same events and updates the same
                        // pulse field.
                        switch (AntMessageSerializer.Deserialize(readed))
                        {
                            case ErrorMessage error:
                                HandleError(error);
                                break;
                            case FecTelemetryMessage telemetry:
                                Logger.LogTrace("AntInterface FE-C-Telemetrie: {Telemetry}", telemetry);
                                FecTelemetryReceived?.Invoke(telemetry);
                                break;
                            case HrTelemetryMessage heartRate:
                                Volatile.Write(ref hrPulse, heartRate.Bpm);
                                Logger.LogTrace("AntInterface Puls: {Bpm} bpm", heartRate.Bpm);
                                HrTelemetryReceived?.Invoke(heartRate.Bpm);
                                break;
                            case HrmDeviceFoundMessage found:
                                Logger.LogInformation("AntInterface Scan: Pulsmesser {DeviceNumber} gefunden.", found.DeviceNumber);
                                HrmDeviceFound?.Invoke(found);
                                break;
                            case HrmScanFinishedMessage finished:
                                Logger.LogInformation("AntInterface Scan beendet: {Count} Pulsmesser.", finished.DeviceCount);
                                HrmScanFinished?.Invoke(finished);
                                break;
                            case FecDeviceFoundMessage fecFound:
                                Logger.LogInformation("AntInterface Scan: Trainer {DeviceNumber} gefunden.", fecFound.DeviceNumber);
                                FecDeviceFound?.Invoke(fecFound);
                                break;
                            case FecScanFinishedMessage fecScanned:
                                Logger.LogInformation("AntInterface Scan beendet: {Count} Trainer.", fecScanned.DeviceCount);
                                FecScanFinished?.Invoke(fecScanned);
                                break;
                        }
                    }

                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                if (running)
                    Logger.LogWarning(ex, "AntInterface: Lesen vom Datenkanal fehlgeschlagen.");
            }
        }

        //
        // Operations
        //

        /// <summary>
        /// Sendet Leistung und Kadenz an die AntInterface-App.
        /// </summary>
        public void Send(int power, int cadence)
        {
            // Does not wait for the write. It returns at once and drops the message when not
            // connected or when too many writes are queued.
            WriteLineAsync(AntMessageSerializer.Serialize(new PowerDataMessage(power, cadence)),
                           "Senden an AntInterface fehlgeschlagen.");
        }

        /// <summary>
        /// Sendet die Ziel-Leistung (Watt) an die AntInterface-App.
        /// </summary>
        public void SendTargetPower(int watts)
        {
            WriteLineAsync(AntMessageSerializer.Serialize(new TargetPowerMessage(watts)),
                           "Senden der Ziel-Leistung an AntInterface fehlgeschlagen.");
        }

        /// <summary>
        /// Schreibt eine Befehlszeile zur AntInterface-App auf einem Hintergrund-Thread, damit der
        /// Aufrufer nie auf einen langsamen Pipe-Write warten muss.
        /// StreamWriter ist nicht thread-sicher - jedes Schreiben wird daher synchronisiert.
        /// Bei mehr als MaxPendingWrites noch nicht bearbeiteten Aufträgen wird der Befehl
        /// verworfen.
        /// </summary>
        private void WriteLineAsync(string line, string failureMessage)
        {
            // Writer is null before the first connect, and running is false after Stop, so
            // commands are dropped without error in both states.
            if (writer is null || !running)
                return;

            // Reserves a slot first and gives it back if over the limit. For example, with 8
            // writes queued, the ninth call sees 9, decrements back to 8 and drops its line.
            if (Interlocked.Increment(ref pendingWrites) > MaxPendingWrites)
            {
                Interlocked.Decrement(ref pendingWrites);
                return;
            }

            // The current writer is captured, so a task queued before Stop still writes to that
            // instance. If Stop has disposed it, the write throws and the catch handles it.
            StreamWriter target = writer;
            Task.Run(() =>
            {
                try
                {
                    // Locks on the writer instance itself, so writes from several pool tasks go
                    // out one full line at a time.
                    lock (target)
                    {
                        target.WriteLine(line);
                    }
                }
                catch (Exception ex)
                {
                    // Logs only the first failure while running. Later failures see IsConnected
                    // already false and stay silent.
                    bool wasConnected = IsConnected;
                    IsConnected = false;
                    if (running && wasConnected)
                        Logger.LogWarning(ex, failureMessage);
                }
                finally
                {
                    Interlocked.Decrement(ref pendingWrites);
                }
            });
        }

        public void Stop()
        {
            // Clears running first, so the reader loops, the Exited handler and the write path
            // treat the errors caused by the disposals below as expected shutdown.
            running = false;
            IsConnected = false;
            Volatile.Write(ref hrPulse, 0);

            // Each release step has its own try, so one failing step does not skip the rest. The
            // process is killed only after the pipes are closed.
            try
            {
                writer?.Dispose();         
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "AntInterface: Writer konnte nicht geschlossen werden.");
            }

            try
            {
                reader?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "AntInterface: Reader konnte nicht geschlossen werden.");
            }

            try
            {
                pipeClient?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "AntInterface: Pipe konnte nicht geschlossen werden.");
            }

            try
            {
                process?.Kill();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "AntInterface konnte nicht beendet werden.");
            }

            // Handle freigeben.
            try
            {
                process?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "AntInterface: Process-Handle konnte nicht freigegeben werden.");
            }
        }

        /// <summary>
        /// Computed once when the class is first used. It is empty when the assembly has no
        /// version, and IsCompatibleVersion then rejects every reported version.
        /// </summary>
        private static string ExpectedAntInterfaceVersion { get; } =
            typeof(AntInterfaceLauncher).Assembly.GetName().Version?.ToString() ?? string.Empty;
    }
}
