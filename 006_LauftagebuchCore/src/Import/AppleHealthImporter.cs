/*
 * Reads an Apple Health export.xml, either as a file or from inside a ZIP, in one forward pass.
 * That pass keeps every Workout element as a tree and every heart-rate Record as a time and bpm
 * pair. Each workout is then turned into one run entry. Its heart-rate samples are the records
 * inside its start and end. Its distance, duration, heart rate and elevation each come from the
 * first source that gives a value. Workouts without dates, distance or duration are only counted,
 * and the count turns into a single warning. ParseDate and ParseDouble come from the statically
 * imported TCX importer.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;
using static Lauftagebuch.Core.Import.TcxActivityImporter;

namespace Lauftagebuch.Core.Import;

/// <summary>
/// Liest die Trainings eines Apple-Health-Exports (export.xml, einzeln oder im Export-ZIP) und
/// konvertiert sie in <see cref="RunEntry"/>.
/// </summary>
internal sealed class AppleHealthImporter
{
    // Dates such as "2024-05-01 07:30:00 +0200" and numbers are read as in the TCX importer.
    private const string HeartRateType = "HKQuantityTypeIdentifierHeartRate";

    /// <summary>
    /// The entry is matched on its file name alone, in any folder and in any case. The first match
    /// is taken.
    /// </summary>
    public ActivityImportResult ImportZip(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        // The export zip holds apple_health_export/export.xml beside export_cda.xml and the routes.
        var export = archive.Entries.FirstOrDefault(x => x.Name.Equals("export.xml", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Das ZIP-Archiv enthält keinen Apple-Health-Export (export.xml).");
        // The entry stream is declared after the archive, so it is disposed before the archive is
        // closed.
        using var stream = export.Open();
        return Import(stream, Path.GetFileName(path));
    }

    public ActivityImportResult ImportXml(string path)
    {
        using var stream = File.OpenRead(path);
        return Import(stream, Path.GetFileName(path));
    }

    /// <summary>
    /// Each Workout becomes one entry; its samples are the heart-rate records within its time.
    /// </summary>
    private static ActivityImportResult Import(Stream stream, string fileName)
    {
        // An export starts with a DOCTYPE and can be very large, so it is streamed element by
        // element and only workouts and heart-rate records are kept.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true };
        using var reader = XmlReader.Create(stream, settings);
        // MoveToContent skips the XML declaration and the ignored DOCTYPE. The first element must
        // be HealthData, or the file is refused before any data is read.
        if (reader.MoveToContent() != XmlNodeType.Element || reader.LocalName != "HealthData")
        {
            throw new InvalidDataException("Die Datei ist kein Apple-Health-Export.");
        }

        var workouts = new List<XElement>();
        var heartRates = new List<(DateTimeOffset Time, int Bpm)>();
        while (!reader.EOF)
        {
            // XNode.ReadFrom consumes the whole element and leaves the reader on the next node.
            // That is why the loop continues without Read, which would otherwise skip a node.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Workout")
            {
                workouts.Add((XElement)XNode.ReadFrom(reader));
                continue;
            }

            // A heart-rate record is kept only if its start date parses and its value gives a
            // positive bpm. Its attributes are read without moving the reader.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Record" &&
                reader.GetAttribute("type") == HeartRateType &&
                ParseDate(reader.GetAttribute("startDate")) is { } time &&
                Bpm(reader.GetAttribute("value")) is { } bpm)
            {
                heartRates.Add((time, bpm));
            }

            reader.Read();
        }

        var entries = new List<RunEntry>();
        var skipped = 0;
        foreach (var workout in workouts)
        {
            // A missing or unparsable date becomes null, and the workout is then skipped below.
            var start = ParseDate(workout.Attribute("startDate")?.Value);
            var end = ParseDate(workout.Attribute("endDate")?.Value);
            var statistics = workout.Elements().Where(x => x.Name.LocalName == "WorkoutStatistics").ToList();
            // Older exports carry the distance on the workout, newer ones only in its statistics.
            var kilometers = Kilometers(workout.Attribute("totalDistance")?.Value, workout.Attribute("totalDistanceUnit")?.Value)
                ?? statistics
                    .Where(x => x.Attribute("type")?.Value.StartsWith("HKQuantityTypeIdentifierDistance", StringComparison.Ordinal) == true)
                    .Select(x => Kilometers(x.Attribute("sum")?.Value, x.Attribute("unit")?.Value))
                    .FirstOrDefault(x => x.HasValue)
                ?? 0;
            // A duration in minutes is taken as given: "32.5" becomes 32:30. With any other unit
            // the span is end minus start. If either date is null, the difference is null and the
            // duration falls to zero.
            var duration = workout.Attribute("durationUnit")?.Value == "min" && ParseDouble(workout.Attribute("duration")?.Value) is { } minutes
                ? TimeSpan.FromMinutes(minutes)
                : end - start ?? TimeSpan.Zero;

            // Skipped workouts are only counted here; the single warning is built after the loop.
            if (start is null || end is null || kilometers <= 0 || duration <= TimeSpan.Zero)
            {
                skipped++;
                continue;
            }

            // Both bounds are inclusive. Offsets are seconds from the workout start, so a record
            // 90 seconds in gives 90. Only the heart-rate field is set. The whole heart-rate list
            // is scanned once for each workout.
            var samples = heartRates
                .Where(x => x.Time >= start && x.Time <= end)
                .OrderBy(x => x.Time)
                .Select(x => new ActivitySample((x.Time - start.Value).TotalSeconds, null, x.Bpm, null, null, null, null, null))
                .ToList();
            // The workout's heart-rate statistic supplies average and maximum if present.
            // Otherwise ImportMath derives them from the samples.
            var heartRate = statistics.FirstOrDefault(x => x.Attribute("type")?.Value == HeartRateType);
            // Elevation comes as metadata such as "4520 cm".
            var ascended = workout.Elements()
                .FirstOrDefault(x => x.Name.LocalName == "MetadataEntry" && x.Attribute("key")?.Value == "HKElevationAscended")
                ?.Attribute("value")?.Value.Split(' ');

            // ElevationGainMeters: "4520 cm" splits into two parts and gives 45.2, rounded to 45.
            // Any other unit is taken as meters, and a missing or malformed entry gives 0.
            // ExternalId depends only on the start time in UTC, so two workouts starting at the
            // same instant share it.
            entries.Add(new RunEntry(
                Id: Guid.NewGuid(),
                Date: DateOnly.FromDateTime(start.Value.LocalDateTime),
                Type: RunType.Easy,
                DistanceKilometers: kilometers,
                Duration: duration,
                AverageHeartRate: Bpm(heartRate?.Attribute("average")?.Value) ?? ImportMath.AverageHeartRate(samples),
                MaximumHeartRate: Bpm(heartRate?.Attribute("maximum")?.Value) ?? ImportMath.MaximumHeartRate(samples),
                ElevationGainMeters: ascended is [var value, var unit] && ParseDouble(value) is { } height
                    ? (int)Math.Round(unit == "cm" ? height / 100 : height)
                    : 0,
                PerceivedExertion: 4,
                UseAsPerformanceReference: false,
                Notes: "Importiert aus Apple Health",
                Source: ActivitySource.AppleHealth,
                SourceName: "Apple Health",
                ExternalId: $"applehealth:{start.Value.UtcDateTime:O}",
                StartTime: start,
                AverageCadence: null,
                Samples: samples,
                Discipline: workout.Attribute("workoutActivityType")?.Value switch
                {
                    "HKWorkoutActivityTypeRunning" => ActivityDiscipline.Running,
                    "HKWorkoutActivityTypeWalking" => ActivityDiscipline.Walking,
                    "HKWorkoutActivityTypeHiking" => ActivityDiscipline.Hiking,
                    "HKWorkoutActivityTypeCycling" => ActivityDiscipline.Cycling,
                    _ => ActivityDiscipline.Other
                }));
        }

        // Only one warning is added. If any workout was skipped, the "no trainings" text is not
        // added, even when no entry was made.
        var warnings = new List<string>();
        // Workouts without distance, such as strength training, are counted in one warning.
        if (skipped > 0)
        {
            warnings.Add($"{skipped} Apple-Health-Training(s) ohne Zeitraum, Distanz oder Dauer wurden übersprungen.");
        }
        else if (entries.Count == 0)
        {
            warnings.Add("Der Apple-Health-Export enthält keine Trainings.");
        }

        return new ActivityImportResult(fileName, entries, warnings);
    }

    /// <summary>
    /// An unknown unit yields null, so the caller's chain moves on to the next source. For example,
    /// 5012 with "m" gives 5.012 km, and 3.1 with "mi" gives about 4.989 km.
    /// </summary>
    private static double? Kilometers(string? value, string? unit) => ParseDouble(value) is not { } distance
        ? null
        : unit switch
        {
            "km" => distance,
            "m" => distance / 1000,
            "mi" => distance * 1.609344,
            _ => null
        };

    /// <summary>
    /// Heart rates are decimals in the export; 0 or below counts as missing.
    /// </summary>
    private static int? Bpm(string? text) => ParseDouble(text) is > 0 and var value ? (int)Math.Round(value) : null;
}
