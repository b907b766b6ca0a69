using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO.Ports;

namespace BrinoLin.Ec2
{
    /// <summary>
    /// Übernommen aus Ec2Protocol und angepasst
    /// </summary>
    public class KettlerErgometer : IErgometer
    {
        /// <summary>
        /// Actual-power readings above this value are treated as invalid and replaced by 0 in
        /// ConvertReceiveString.
        /// </summary>
        public int PowerMax { get; set; } = 400;


        /// <summary>
        /// Stopwatch timestamp of the last logged unreadable response. 0 means none has been logged
        /// yet, so the first one is always logged.
        /// </summary>
        private long lastUnreadableResponseLogTicks;

        /// <summary>
        /// Counts unreadable responses dropped since the last warning. It is reset when a warning
        /// is written.
        /// </summary>
        private int suppressedUnreadableResponses;

        /// <summary>
        /// Maximal mehrfach loggen (Warning), wenn ein Gerät Befehlen etwas zurückschickt, das
        /// kein Daten-Frame ist (etwa Echo/Prompt/Firmware-Text). Am Topeak Indoor Hybrid tritt
        /// das direkt nach dem Einschalten auf.
        /// </summary>
        private static readonly TimeSpan UnreadableResponseLogInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// ob die Verbindung zum Ergometer hergestellt ist (tatsaechlich verwendetes Protokoll
        /// und "Empfangsbefehl" werden beim Verbindungsaufbau ermittelt)
        /// </summary>
        private bool ConnectionEstablished { get; set; } = false;

        /// <summary>
        /// SerialPort für die serielle Kommunikation mit dem Ergometer
        /// </summary>
        private SerialPort SerialPort { get; set; }

        /// <summary>
        /// Befehl zum Senden eines Leistungs-Sollvorgabe-Kommandos (für Kettler wird das "PW" verwendet)
        /// </summary>
        readonly string SendCommand = "PW";

        /// <summary>
        /// Befehl zum Anfordern von Messwerten (wird je nach Messgerät im Verlauf der Verbindungsherstellung ermittelt).
        /// </summary>
        string ReceiveCommand { get; set; }

        /// <summary>
        /// Logger fuer die seriellen Roh-Datenfolgen; laeuft getrennt vom ANT+-Log.
        /// </summary>
        private ILogger Logger { get; }

        public KettlerErgometer(ILogger<KettlerErgometer> logger)
        {
            Logger = logger;
            // Placeholder port so SerialPort is never null. Open replaces it with the requested
            // port and baud rate.
            SerialPort = new SerialPort("COM1");
            ReceiveCommand = "DB"; // Standard-Befehl für den Empfang von Messwerten
            InitializePort();
        }

        /// <summary>
        /// Name des verwendeten seriellen Ports (z.B. "COM3"). Null, solange kein Port feststeht.
        /// </summary>
        public string SerialPortName => SerialPort?.PortName;

        /// <summary>
        /// Baudrate des verwendeten seriellen Ports. Null, solange kein Port feststeht.
        /// </summary>
        public int? SerialBaudRate => SerialPort?.BaudRate;

        /// <summary>
        /// SerialPort.GetPortNames. Off Windows it lists no pseudo-terminal, so the existing ports
        /// named in BRINOLIN_SERIAL_PORTS (separated by ':') are added, e.g. a stand-in ergometer.
        /// </summary>
        public static string[] PortNames() => OperatingSystem.IsWindows() ? SerialPort.GetPortNames()
            : [.. SerialPort.GetPortNames(), .. (Environment.GetEnvironmentVariable("BRINOLIN_SERIAL_PORTS") ?? "")
                .Split(':', StringSplitOptions.RemoveEmptyEntries).Where(File.Exists)];

        /// <summary>
        /// Schreibt eine Diagnose-Zeile ins Datenfolgen-Log, falls dieses aktiviert ist.
        /// </summary>
        private void LogSerialDebug(string message)
        {
            if (BrinoLin.Model.Services.Reg.EnableSerialPortLogging)
                Logger.LogDebug(message);
        }

        /// <summary>
        /// Initialisiert den seriellen Port mit den Standard-Einstellungen.
        /// </summary>
        private void InitializePort()
        {
            // A read that gets no complete line within 1000 ms throws, and ReadLine turns that
            // into ReceiveDataException.
            SerialPort.ReadTimeout = 1000;
            // ReadLine splits on CR LF, so each device reply must end with "\r\n".
            SerialPort.NewLine = "\r\n";
        }

        public void Open(string portName, int baudRate)
        {
            try
            {
                SerialPort = new SerialPort(portName, baudRate);
                // Must follow the new instance. Settings made on the previous port object are not
                // carried over.
                InitializePort();
                LogSerialDebug($"***** opening serial port {SerialPort.PortName} *****");
                SerialPort.Open();
                LogSerialDebug($"***** serial port successfully opened *****");
            }
            catch (Exception ex)
            {
                var msg = $"Error while opening serial port {SerialPort.PortName}";
                Logger.LogError(ex, msg);
                // The original exception is kept as the inner exception.
                throw new Exception(msg, ex);
            }
        }

        public void Close()
        {
            try
            {
                ConnectionEstablished = false;
                LogSerialDebug($"***** closing serial port {SerialPort.PortName} *****");
                SerialPort.Close();
                LogSerialDebug($"***** serial port successfully closed *****");
            }
            catch (Exception ex)
            {
                var msg = $"Error while closing serial port {SerialPort.PortName}";
                Logger.LogError(ex, msg);
                throw new Exception(msg, ex);
            }
        }

        public bool Connected
        {
            get
            {
                return ConnectionEstablished;
            }
        }

        public PowerRange? PowerRange => null;

        public void EstablishConnection(string portName, int baudRate)
        {
            // verbindung aufbauen zum Ergometer
            // 1. COM-Port mit übergebenen Eigenschaften (vor allem baudRate) öffnen
            try
            {
                ConnectionEstablished = false;
                // A port that is already open is closed first, because Open builds a fresh port
                // object with the new name and baud rate.
                if (SerialPort.IsOpen)
                {
                    Close();
                }
                if (!SerialPort.IsOpen)
                {
                    Open(portName, baudRate);
                }

                LogSerialDebug($"***** Establishing connection (PORT={portName},BaudRate={baudRate}) *****");

                // Two attempts only help when the reply is neither ACK nor RUN. A read timeout on
                // CM propagates at once and ends the attempt through the catch below.
                int tries = 2; // es kann sein, dass nach dem Ausschalten des Ergometers noch der letzte 8-fach-String im 
                // Puffer ist, deshalb mehrere Versuche. Allerdings gibt's hier evtl. auch noch eine nicht erfolgreiche
                // erste Abfrage

                while (tries > 0)
                {
                    var cm = WriteAndRead("CM");
                    LogSerialDebug("Sent: CM, Received: " + cm);
                    tries--;
                    if (cm == "ACK" || cm == "RUN")
                    {
                        // Test, welchen Empfangsbefehl verwendet werden soll
                        ErgometerData firstReceive;
                        try { firstReceive = Receive(); } catch (ReceiveDataException) { firstReceive = null; }
                        if (firstReceive == null)
                        {
                            // The default DB gave no parsable reading, so the other command is
                            // tried once. ReceiveCommand keeps whichever one worked.
                            if (ReceiveCommand == "DB")
                            {
                                ReceiveCommand = "ST";
                            }
                            else
                            {
                                ReceiveCommand = "DB";
                            }
                            if (Receive() == null)
                            {
                                throw new Exception("Fehler, bei ST/DB keine gültigen Daten empfangen");
                            }
                        }
                        LogSerialDebug("Detected " + ReceiveCommand + " as receive command");             

                        LogSerialDebug("*** Connection established");
                        // From here on, read timeouts in WriteAndRead are logged as warnings
                        // before they are rethrown.
                        ConnectionEstablished = true;
                        break;
                    }
                }
                if (!ConnectionEstablished)
                {
                    throw new Exception("Fehler beim Senden von CM, kein ACK oder RUN empfangen");
                }
            }
            catch (Exception e)
            {
                // Every failure closes the port, including the exception thrown just above when no
                // ACK or RUN came back, and Close leaves the ergometer unconnected.
                Close();
                throw new Exception("Exception occured when establishing connection", e);
            }
        }

        /// <summary>
        /// sendet "command" und gibt die Antwort zurück.
        /// </summary>
        public string WriteAndRead(string command)
        {
            // Discarding stale input first means the line read next is the answer to this command,
            // not a leftover.
            ClearBuffer();
            var startTimestamp = Stopwatch.GetTimestamp();
            WriteLine(command);
            try
            {
                var response = ReadLine();
                LogSerialDebug($"Antwort auf \"{command}\" nach {Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds:F0} ms");
                return response;
            }
            catch (ReceiveDataException) when (ConnectionEstablished)
            {
                // kommt erst vor, nachdem der Verbindungsaufbau durch ist; beim Öffnen des
                // Ports und beim Test auf den Empfangsbefehl sind Timeouts Normalzustand.
                // Die ReceiveDataException wird unverändert durchgereicht.
                Logger.LogWarning("Keine Antwort auf \"{Command}\" nach {Milliseconds:F0} ms.", command, Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds);
                throw;
            }
        }

        /// <summary>
        /// schreibt command auf COM-Port
        /// </summary>
        public void WriteLine(string command)
        {
            // Write errors are logged and swallowed, so WriteAndRead still goes on to read a
            // reply.
            try
            {
                LogSerialDebug("WriteLine(\"" + command + "\")");
                SerialPort.WriteLine(command);
                LogSerialDebug("WriteLine() ok");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "WriteLine() Exception");
            }
        }

        /// <summary>
        /// liest alle noch im Puffer befindlichen Bytes
        /// </summary>
        private void ClearBuffer()
        {
            try
            {
                LogSerialDebug("ClearBuffer()");
                // Read errors here are logged and not rethrown.
                string buffer = SerialPort.ReadExisting();
                LogSerialDebug($"Cleared {buffer.Length} bytes: {buffer}");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "ClearBuffer Exception");
            }
        }

        public string ReadLine()
        {
            String value;
            try
            {
                LogSerialDebug($"ReadLine(), Timeout={SerialPort.ReadTimeout}");
                // Blocks for up to ReadTimeout. The returned line excludes the "\r\n" terminator.
                value = SerialPort.ReadLine();
                LogSerialDebug("ReadLine() read " + value.Length + " bytes: " + value);
            }
            catch (Exception e)
            {
                // Error while receiving data
                throw new ReceiveDataException("Fehler beim Empfangen von Ergometer-Daten", e);
            }

            return value;
        }

        /// <summary>
        /// sollte nicht verwendet werden, da Zeilenumbrüche (z.B. im 8fach-String) nicht verarbeitet werden können
        /// </summary>
        public string ReadExisting()
        {
            string value = "";
            try
            {
                LogSerialDebug("ReadExisting()");
                value = SerialPort.ReadExisting();
                LogSerialDebug($"ReadExisting read {value.Length} bytes");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "ReadExisting()  Exception");
            }
            return value;
        }

        /// <summary>
        /// kompletten Sende-String aus Sende-Befehl und Leistung bilden
        /// </summary>
        private static string BuildWriteString(string sendCommand, int leistung)
        {
            // Right-aligns the power to three characters, e.g. 75 gives "PW  75" and 150 gives "PW
            // 150". Values with four or more digits are not cut.
            string sLeistungsangabe = leistung.ToString().PadLeft(3, ' ');
            return sendCommand + " " + sLeistungsangabe;
        }

        public ErgometerData ConvertReceiveString(string receiveString)
        {
            ErgometerData erg = null;
            var token = receiveString.Split('\t');
            if (token != null)
            {
                // z.B. 7-fach-Format: "23\t70\t133\t248\t60\t10\t0"
                // oder 8-fach-Format: "124\t230\t233\t8\t10\t0\t0\t20"
                if ((token.GetUpperBound(0) == 7) || (token.GetUpperBound(0) == 8))
                {
                    int offset = 0;
                    // With nine fields every index is shifted by one, e.g. the actual power is
                    // read from field 8 instead of field 7.
                    if (token.GetUpperBound(0) == 8)
                        // bei 8-fach-Protokoll wird die Leistung 1s-versetzt zurueckgegeben, das kann ja
                        // noch eine Weile so bleiben
                        offset = 1;
                    // Convert.ToInt32 throws on a non-numeric field, and that is not caught here.
                    var tagesKilometer = Convert.ToInt32(token[offset]);
                    var geschwindigkeit = Convert.ToInt32(token[1 + offset]);
                    var puls = Convert.ToInt32(token[4 + offset]);
                    var leistungIst = Convert.ToInt32(token[7 + offset]);
                    if (leistungIst > PowerMax)
                        leistungIst = 0;   // auf Wert > 400 (die hab ich am Ergometer noch nicht gebracht) wird nur reagiert, weil das als Fehlerhaft erachtet wird 
                    erg = new ErgometerData(puls, geschwindigkeit, tagesKilometer, leistungIst);
                }
            }
            return erg;
        }

        public ErgometerData SendAndReceive(int leistung)
        {
            var writeString = BuildWriteString(SendCommand, leistung);
            // The reply to the power command is parsed like a receive reply and gives null when it
            // is not a data line.
            return ConvertAndLog(writeString, WriteAndRead(writeString));
        }
        public ErgometerData Receive()
        {
            // Either "DB" or "ST", as chosen in EstablishConnection.
            var writeString = ReceiveCommand;
            return ConvertAndLog(writeString, WriteAndRead(writeString));
        }

        /// <summary>
        /// Wandelt eine Antwortzeile in ErgometerData um; zusaetzlich wird eine unlesbare, aber
        /// erhaltene Antwort WarnLevel-geloggt.
        /// </summary>
        private ErgometerData ConvertAndLog(string command, string response)
        {
            var ed = ConvertReceiveString(response);
            // Empty replies return null without a warning. Only non-empty lines that fail to parse
            // are logged.
            if (ed == null && !string.IsNullOrEmpty(response))
            {
                LogUnreadableResponse(command, response);
            }
            return ed;
        }

        private void LogUnreadableResponse(string command, string response)
        {
            var now = Stopwatch.GetTimestamp();
            // At most one warning is logged per 30 s. Replies inside that window are only counted.
            // For example, with 5 unreadable replies within 30 s, the first is logged and the next
            // warning reports 4 suppressed.
            if ((lastUnreadableResponseLogTicks != 0) &&
                (Stopwatch.GetElapsedTime(lastUnreadableResponseLogTicks, now) < UnreadableResponseLogInterval))
            {
                suppressedUnreadableResponses++;
                return;
            }
            var suppressed = suppressedUnreadableResponses;
            suppressedUnreadableResponses = 0;
            lastUnreadableResponseLogTicks = now;
            Logger.LogWarning(
                "Ergometer auf \"{Command}\" nicht lesbar geantwortet: \"{Response}\" ({Suppressed} Hinweise seit dem letzten wurden unterdrueckt)",
                command, response, suppressed);
        }

        public void CloseConnection()
        {
            Close();
        }
    }
}
