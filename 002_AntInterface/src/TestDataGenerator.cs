using Serilog;

namespace AntInterface;

// Testmodus: erzeugt fortlaufend zufällige Testwerte innerhalb der
// vereinbarten Wertebereiche statt echte Daten von BrinoLin zu bekommen.
internal static class TestDataGenerator
{
    private static readonly Random Random = new();

    public static void Start()
    {
        new Thread(Run) { IsBackground = true }.Start();
        Log.Information("Testmodus aktiv: generiere zufällige Testwerte...");
    }

    private static void Run()
    {
        while (true)
        {
            ErgometerDataReceiver.SetValues(
                Random.Next(25, 401),   // 25-400 W
                Random.Next(60, 81));   // 60-80 rpm
            // New values four times a second.
            Thread.Sleep(250);
        }
    }
}
