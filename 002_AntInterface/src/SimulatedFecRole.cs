/*
 * Stands in for the FE-C role when no stick is present. Start puts a sink on the pipe receiver
 * that stores the requested target, then starts a thread that queues one jittered telemetry
 * message per second around that target. The thread keeps running totals of elapsed seconds and
 * distance.
 */
using BrinoLin.AntProtocol;
using Serilog;

namespace AntInterface;

// Simulationsmodus (--simulate-fec): ersetzt den ganzen ANT-Pfad (kein
// Stick, kein Hardware-Zugriff nötig). Nimmt die Ziel-Leistung aus
// TargetPowerMessages über die Named Pipe entgegen und sendet passend dazu
// jede Sekunde eine FecTelemetryMessage - für App-Tests ohne Trainer.
internal static class SimulatedFecRole
{
    private static readonly Random Random = new();
    private static volatile int simulatedPowerWatts = 150;

    public static void Start()
    {
        ErgometerDataReceiver.TargetPowerSink = watts =>
        {
            // Uses the same 0 to 1000 W limit as the real FE-C role.
            simulatedPowerWatts = Math.Clamp(watts, 0, 1000);
            Log.Information("Simulation (FE-C): akzeptiert Ziel-Leistung {Watts} W", simulatedPowerWatts);
        };
        ErgometerDataReceiver.SetRolesState(nameof(SimulatedFecRole));

        new Thread(Run) { IsBackground = true }.Start();
        Log.Information("Simulation (FE-C): aktiv, generiere simulierte Trainer-Telemetrie...");
    }

    private static void Run()
    {
        uint elapsedSeconds = 0;
        uint distanceMeters = 0;

        while (true)
        {
            // Next(-5, 6) yields -5 to 5, so power varies by up to 5 W around the target and never
            // drops below 0.
            var power = Math.Max(0, simulatedPowerWatts + Random.Next(-5, 6));
            var cadence = 80 + Random.Next(-5, 6);
            var speedKmh = 30.0 + Random.NextDouble() * 2.0 - 1.0;
            var heartRate = 120 + Random.Next(-3, 4);

            elapsedSeconds++;
            // At about 29 to 31 km/h, each one-second tick adds round(speed / 3.6), which is
            // roughly 8 metres.
            distanceMeters += (uint)Math.Round(speedKmh / 3.6);

            DataOutputService.Send(new FecTelemetryMessage(
                power,
                cadence,
                speedKmh,
                heartRate,
                FitnessEquipmentState: 2,
                ElapsedTimeSeconds: elapsedSeconds,
                DistanceMeters: distanceMeters));

            Thread.Sleep(1000);
        }
    }
}
