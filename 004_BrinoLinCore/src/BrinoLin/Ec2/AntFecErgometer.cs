/*
 * Adapts ANT+ FE-C telemetry from the launcher to the ergometer interface. The constructor
 * subscribes OnFecTelemetry to the launcher event. Each message replaces one cached sample under
 * dataLock and stamps its arrival time, and Receive and SendAndReceive hand back that cached
 * sample. CloseConnection clears the connected flag and unsubscribes, so later launcher events
 * stop reaching the cache.
 */
using System;
using BrinoLin.AntProtocol;
using BrinoLin.Core.Services;
using Microsoft.Extensions.Logging;

namespace BrinoLin.Ec2
{
    public class AntFecErgometer : IErgometer
    {
        private readonly AntInterfaceLauncher launcher;
        private readonly ILogger<AntFecErgometer> logger;
        private readonly object dataLock = new();

        // Written under dataLock, read under dataLock.
        private ErgometerData latestData = new(0, 0, 0, 0);

        /// <summary>
        /// Stopwatch timestamp of the last sample, written with Interlocked; zero means no sample
        /// has arrived yet, which DataAge reports as null.
        /// </summary>
        private long lastDataTimestamp;

        private volatile bool connected;

        public AntFecErgometer(AntInterfaceLauncher launcher, ILogger<AntFecErgometer> logger)
        {
            this.launcher = launcher;
            this.logger = logger;
            launcher.FecTelemetryReceived += OnFecTelemetry;
        }

        public bool Connected => this.connected;

        public TimeSpan? DataAge => this.lastDataTimestamp == 0
            ? null
            : System.Diagnostics.Stopwatch.GetElapsedTime(System.Threading.Interlocked.Read(ref this.lastDataTimestamp));
        
        public PowerRange? PowerRange => null;

        private void OnFecTelemetry(FecTelemetryMessage telemetry)
        {
            // Missing fields become 0. For example, Power null, Cadence 90 and HeartRate 140 give
            // power 0, frequency 90, pulse 140 and powerActual 0. Power fills both the target and
            // the actual slot.
            var data = new ErgometerData(
                telemetry.Power ?? 0,
                telemetry.Cadence ?? 0,
                telemetry.HeartRate ?? 0,
                telemetry.Power ?? 0);

            lock (this.dataLock)
            {
                this.latestData = data;
            }

            System.Threading.Interlocked.Exchange(ref this.lastDataTimestamp, System.Diagnostics.Stopwatch.GetTimestamp());
            this.connected = true;
        }

        public ErgometerData Receive()
        {
            lock (this.dataLock)
            {
                return this.latestData;
            }
        }
        
        /// <summary>
        /// The target goes out through the launcher without waiting for an answer, and the result
        /// is the latest cached sample rather than a reply to this power value.
        /// </summary>
        public ErgometerData SendAndReceive(int power)
        {
            launcher.SendTargetPower(power);
            return Receive();

        }

        public void CloseConnection()
        {
            this.connected = false;
            launcher.FecTelemetryReceived -= OnFecTelemetry;
        }
    }
}
