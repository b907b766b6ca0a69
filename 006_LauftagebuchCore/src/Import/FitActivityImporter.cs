/*
 * Checks the FIT header and CRC, then decodes the whole file into a message listener. All
 * timestamped records are sorted once. Each session then takes the records between its start and
 * its timestamp as samples. Distance, duration, heart rate and cadence come from the session
 * totals when present, and otherwise are derived from those samples. Sessions that cannot be used
 * become warnings, not errors. Any decode failure surfaces as InvalidDataException.
 */
using Dynastream.Fit;
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Import;

/// <summary>
/// Liest FIT-Aktivitäten (Garmin) und konvertiert jede Session in einen <see cref="RunEntry"/>.
/// </summary>
internal sealed class FitActivityImporter
{
    // 2^31 semicircles span 180 degrees.
    private const double DegreesPerSemicircle = 180.0 / 2147483648.0;

    /// <summary>
    /// Each session becomes one entry with the records between its start and its end; a session
    /// without start time or usable distance or duration is skipped with a warning.
    /// </summary>
    public ActivityImportResult Import(string path)
    {
        using var stream = System.IO.File.OpenRead(path);
        var decode = new Decode();
        // The header check and the CRC check both run before any message is decoded, so a damaged
        // file is refused as a whole.
        if (!decode.IsFIT(stream) || !decode.CheckIntegrity(stream))
        {
            throw new InvalidDataException("Die Datei ist keine gültige FIT-Datei.");
        }

        // The listener collects every decoded message by type. Sessions and records are read from
        // it only after Read returns.
        var listener = new FitListener();
        decode.MesgEvent += listener.OnMesg;
        try
        {
            decode.Read(stream);
        }
        catch (FitException ex)
        {
            // Wrapping the SDK exception means callers handle one exception type for unreadable
            // files, with the SDK text kept in the message.
            throw new InvalidDataException("Die FIT-Datei kann nicht gelesen werden: " + ex.Message, ex);
        }

        // Records without a timestamp are dropped here. This lets the later filters use the
        // null-forgiving operator on GetTimestamp.
        var records = listener.FitMessages.RecordMesgs
            .Where(x => x.GetTimestamp() is not null)
            .OrderBy(x => x.GetTimestamp()!.GetTimeStamp())
            .ToList();
        var entries = new List<RunEntry>();
        var warnings = new List<string>();

        foreach (var session in listener.FitMessages.SessionMesgs)
        {
            // Without a session start time, the first record of the whole file stands in.
            var fitStart = session.GetStartTime() ?? records.FirstOrDefault()?.GetTimestamp();
            if (fitStart is null)
            {
                warnings.Add("Eine FIT-Session ohne gültigen Startzeitpunkt wurde übersprungen.");
                continue;
            }

            var start = new DateTimeOffset(fitStart.GetDateTime());
            // A session without a timestamp gets uint.MaxValue as its end, so every record from
            // its start onward belongs to it.
            var end = session.GetTimestamp()?.GetTimeStamp() ?? uint.MaxValue;
            var samples = records
                .Where(x => x.GetTimestamp()!.GetTimeStamp() >= fitStart.GetTimeStamp() && x.GetTimestamp()!.GetTimeStamp() <= end)
                .Select(x => ToSample(x, fitStart))
                .ToList();

            // Session totals come first; without them the last record's distance and time count.
            var kilometers = session.GetTotalDistance() / 1000.0
                ?? samples.LastOrDefault(x => x.DistanceKilometers.HasValue)?.DistanceKilometers
                ?? 0;
            // Timer time is preferred over elapsed time. The last resort is the last sample's
            // offset from the session start. If all three are missing, the duration is zero and
            // the session is skipped.
            var duration = TimeSpan.FromSeconds(session.GetTotalTimerTime()
                ?? session.GetTotalElapsedTime()
                ?? samples.LastOrDefault()?.ElapsedSeconds
                ?? 0);

            if (kilometers <= 0 || duration <= TimeSpan.Zero)
            {
                warnings.Add($"FIT-Session vom {start.LocalDateTime:dd.MM.yyyy} ohne verwertbare Distanz/Dauer wurde übersprungen.");
                continue;
            }

            // Discipline: a session with no sport set is taken as running.
            entries.Add(new RunEntry(
                Id: Guid.NewGuid(),
                Date: DateOnly.FromDateTime(start.LocalDateTime),
                Type: RunType.Easy,
                DistanceKilometers: kilometers,
                Duration: duration,
                AverageHeartRate: Positive(session.GetAvgHeartRate()) ?? ImportMath.AverageHeartRate(samples),
                MaximumHeartRate: Positive(session.GetMaxHeartRate()) ?? ImportMath.MaximumHeartRate(samples),
                ElevationGainMeters: ImportMath.ElevationGain(samples),
                PerceivedExertion: 4,
                UseAsPerformanceReference: false,
                Notes: "Importiert aus FIT",
                Source: ActivitySource.GarminFit,
                SourceName: "FIT",
                ExternalId: $"fit:{start.UtcDateTime:O}",
                StartTime: start,
                AverageCadence: Positive(session.GetAvgCadence()) ?? ImportMath.AverageCadence(samples),
                Samples: samples,
                Discipline: session.GetSport() switch
                {
                    null or Sport.Running => ActivityDiscipline.Running,
                    Sport.Walking => ActivityDiscipline.Walking,
                    Sport.Hiking => ActivityDiscipline.Hiking,
                    Sport.Cycling => ActivityDiscipline.Cycling,
                    _ => ActivityDiscipline.Other
                }));
        }

        // A file whose sessions were all skipped already has warnings, so this text appears only
        // when there was no session at all.
        if (entries.Count == 0 && warnings.Count == 0)
        {
            warnings.Add("Die FIT-Datei enthält keine Aktivität.");
        }

        return new ActivityImportResult(Path.GetFileName(path), entries, warnings);
    }

    /// <summary>
    /// ElapsedSeconds is cast to double before subtracting, so a record earlier than the start
    /// would give a negative number instead of wrapping around. A record 125 s after the start
    /// gives 125. Positions convert from semicircles: 2^30 gives 90 degrees. A missing position,
    /// distance or altitude stays null.
    /// </summary>
    private static ActivitySample ToSample(RecordMesg record, Dynastream.Fit.DateTime start) => new(
        ElapsedSeconds: (double)record.GetTimestamp()!.GetTimeStamp() - start.GetTimeStamp(),
        DistanceKilometers: record.GetDistance() / 1000.0,
        HeartRate: Positive(record.GetHeartRate()),
        SpeedMetersPerSecond: record.GetSpeed(),
        Cadence: Positive(record.GetCadence()),
        ElevationMeters: record.GetAltitude(),
        Latitude: record.GetPositionLat() * DegreesPerSemicircle,
        Longitude: record.GetPositionLong() * DegreesPerSemicircle);

    /// <summary>
    /// As in the TCX importer, 0 counts as missing, so it never enters an average.
    /// </summary>
    private static int? Positive(byte? value) => value is > 0 ? value : null;
}
