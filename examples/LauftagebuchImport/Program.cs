// Imports the activity file given on the command line (.gpx, .tcx, .fit, Apple Health .xml or .zip)
// through the running diary's ActivityImportService and prints the entries.
using System.Globalization;
using Lauftagebuch.Core.Import;
using Lauftagebuch.Core.Services;

if (args.Length != 1)
{
    Console.Error.WriteLine("Aufruf: dotnet run --project examples/LauftagebuchImport -- DATEI");
    return 1;
}

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
Lauftagebuch.Core.Models.ActivityImportResult result;
try
{
    result = new ActivityImportService().ImportFile(args[0]);
}
catch (Exception ex) when (ex is NotSupportedException or InvalidDataException or IOException or ArgumentException or UnauthorizedAccessException or System.Xml.XmlException)
{
    // The library refused the file (unknown format, missing or unreadable): its message, no trace.
    Console.Error.WriteLine("Fehler: " + ex.Message);
    return 1;
}
foreach (var entry in result.Entries)
{
    Console.WriteLine(
        $"{entry.StartTime:yyyy-MM-dd HH:mm} {entry.Source} {entry.Discipline}: {entry.DistanceKilometers:0.00} km in {entry.Duration:hh\\:mm\\:ss}, " +
        $"{PaceCalculator.Format(entry.PacePerKilometer)}, HF Ø {entry.AverageHeartRate?.ToString() ?? "-"} max {entry.MaximumHeartRate?.ToString() ?? "-"}, " +
        $"Kadenz {entry.AverageCadence?.ToString("0") ?? "-"}, Anstieg {entry.ElevationGainMeters} m, {entry.SampleCount} Messpunkte");
}

foreach (var warning in result.Warnings)
{
    Console.WriteLine("Warnung: " + warning);
}

return 0;
