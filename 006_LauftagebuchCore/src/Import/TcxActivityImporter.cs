/*
 * Reads a TCX XML file and turns each running activity in it into a RunEntry, collecting German
 * warning texts for activities it skips. Import walks every Activity element, finds its start
 * time, and parses its trackpoints into ActivitySample records through ParseTrackpoint. Lap
 * summaries for distance, time and heart rate are preferred, and values computed from the samples
 * are the fallback. Elements are matched by local name only, so any XML namespace is ignored. A
 * missing or malformed file throws from XDocument.Load rather than becoming a warning.
 */
using System.Globalization;
using System.Xml.Linq;
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Import;

/// <summary>
/// Liest TCX-Aktivitäten (Garmin Training Center XML) und konvertiert sie in <see cref="RunEntry"/>.
/// </summary>
internal sealed class TcxActivityImporter
{
    public ActivityImportResult Import(string path)
    {
        var document = XDocument.Load(path, LoadOptions.None);
        var activities = document.Descendants().Where(x => x.Name.LocalName == "Activity").ToList();

        var entries = new List<RunEntry>();
        var warnings = new List<string>();

        foreach (var activity in activities)
        {
            var sport = activity.Attribute("Sport")?.Value;

            // A missing or blank Sport attribute is accepted as running; only an explicitly named
            // other sport is skipped, and without a warning.
            if (!string.IsNullOrWhiteSpace(sport) &&
                !sport.Equals("Running", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var activityId = activity.Elements().FirstOrDefault(x => x.Name.LocalName == "Id")?.Value;
            // The activity Id is tried as a timestamp first; if it does not parse, the first
            // trackpoint with a readable Time is used instead.
            var start = ParseDate(activityId) ?? activity
                .Descendants()
                .Where(x => x.Name.LocalName == "Trackpoint")
                .Select(x => ParseDate(x.Elements().FirstOrDefault(e => e.Name.LocalName == "Time")?.Value))
                .FirstOrDefault(x => x.HasValue);

            if (start is null)
            {
                warnings.Add("Eine TCX-Aktivität ohne gültigen Startzeitpunkt wurde übersprungen.");
                continue;
            }

            // Trackpoints without a readable Time are dropped. Sorting by elapsed time makes the
            // last sample the latest one, which the distance and duration fallbacks below rely on.
            var samples = activity
                .Descendants()
                .Where(x => x.Name.LocalName == "Trackpoint")
                .Select(x => ParseTrackpoint(x, start.Value))
                .Where(x => x is not null)
                .Cast<ActivitySample>()
                .OrderBy(x => x.ElapsedSeconds)
                .ToList();

            // A lap without a readable DistanceMeters adds 0. Example: laps of 5000 and 5012.5 m
            // give 10.0125 km.
            var totalDistanceMeters = activity
                .Descendants()
                .Where(x => x.Name.LocalName == "Lap")
                .Sum(x => ParseDouble(x.Elements().FirstOrDefault(e => e.Name.LocalName == "DistanceMeters")?.Value) ?? 0);

            // The fallback takes the last sample's cumulative distance; if that sample has none,
            // the result is 0.
            var kilometers = totalDistanceMeters > 0
                ? totalDistanceMeters / 1000.0
                : samples.LastOrDefault()?.DistanceKilometers ?? 0;

            // A GPS sum needs at least two samples to form a segment.
            if (kilometers <= 0 && samples.Count > 1)
            {
                kilometers = CalculateGpsDistance(samples);
            }

            var totalSeconds = activity
                .Descendants()
                .Where(x => x.Name.LocalName == "Lap")
                .Sum(x => ParseDouble(x.Elements().FirstOrDefault(e => e.Name.LocalName == "TotalTimeSeconds")?.Value) ?? 0);

            // Elapsed seconds count from the start, so the last sample's value is the whole
            // duration; a single sample spans no time.
            var duration = totalSeconds > 0
                ? TimeSpan.FromSeconds(totalSeconds)
                : samples.Count > 1
                    ? TimeSpan.FromSeconds(samples[^1].ElapsedSeconds)
                    : TimeSpan.Zero;

            if (kilometers <= 0 || duration <= TimeSpan.Zero)
            {
                warnings.Add($"TCX-Aktivität vom {start.Value.LocalDateTime:dd.MM.yyyy} ohne verwertbare Distanz/Dauer wurde übersprungen.");
                continue;
            }

            // A zero, negative or unreadable value in the file falls back to values computed from
            // the samples. Every lap counts: lap averages are weighted by lap time, like the sums above.
            var lapAverages = LapHeartRates(activity, "AverageHeartRateBpm");
            var lapSeconds = lapAverages.Sum(x => x.Seconds);
            // Example: laps at 150 bpm for 600 s and 160 bpm for 1200 s give (90000 + 192000) /
            // 1800 = 156.67, rounded to 157. If every lap time is 0, the plain mean of the lap
            // values is used.
            var avgHeartRate = lapAverages.Count == 0
                ? ImportMath.AverageHeartRate(samples)
                : (int)Math.Round(lapSeconds > 0 ? lapAverages.Sum(x => x.Bpm * x.Seconds) / lapSeconds : lapAverages.Average(x => x.Bpm));

            // The cast to int? makes Max return null on an empty list instead of throwing, which
            // selects the sample fallback.
            var maxHeartRate = LapHeartRates(activity, "MaximumHeartRateBpm").Select(x => (int?)x.Bpm).Max()
                ?? ImportMath.MaximumHeartRate(samples);

            // Every Cadence element anywhere under the activity counts equally, whether at lap or
            // trackpoint level.
            var cadenceValues = activity
                .Descendants()
                .Where(x => x.Name.LocalName == "Cadence")
                .Select(x => ParseInt(x.Value))
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .ToList();

            var cadence = cadenceValues.Count > 0 ? cadenceValues.Average() : ImportMath.AverageCadence(samples);

            // Type and PerceivedExertion are fixed defaults. The date uses the machine's local
            // time zone, so a run just after midnight UTC can land on another day. ExternalId
            // reuses the activity Id, or the UTC start in round-trip format, so importing the same
            // file twice yields the same key, unlike the new Guid in Id.
            entries.Add(new RunEntry(
                Id: Guid.NewGuid(),
                Date: DateOnly.FromDateTime(start.Value.LocalDateTime),
                Type: RunType.Easy,
                DistanceKilometers: kilometers,
                Duration: duration,
                AverageHeartRate: avgHeartRate,
                MaximumHeartRate: maxHeartRate,
                ElevationGainMeters: ImportMath.ElevationGain(samples),
                PerceivedExertion: 4,
                UseAsPerformanceReference: false,
                Notes: "Importiert aus TCX",
                Source: ActivitySource.Tcx,
                SourceName: "TCX",
                ExternalId: $"tcx:{(string.IsNullOrWhiteSpace(activityId) ? start.Value.UtcDateTime.ToString("O") : activityId)}",
                StartTime: start,
                AverageCadence: cadence,
                Samples: samples,
                Discipline: ActivityDiscipline.Running));
        }

        // The generic message appears only when nothing was imported and nothing was warned about,
        // as when all activities have another sport.
        if (entries.Count == 0 && warnings.Count == 0)
        {
            warnings.Add("Die TCX-Datei enthält keine Laufaktivität.");
        }

        return new ActivityImportResult(Path.GetFileName(path), entries, warnings);
    }

    /// <summary>
    /// Returns null when the Time is missing or unreadable. Points earlier than the start are
    /// clamped to 0 s, and a distance of 0 is stored as null. Speed and position are searched among
    /// all descendants because they sit in nested elements.
    /// </summary>
    private static ActivitySample? ParseTrackpoint(XElement point, DateTimeOffset start)
    {
        var time = ParseDate(point.Elements().FirstOrDefault(x => x.Name.LocalName == "Time")?.Value);

        if (time is null)
        {
            return null;
        }

        var distanceMeters = ParseDouble(point.Elements().FirstOrDefault(x => x.Name.LocalName == "DistanceMeters")?.Value);
        var altitude = ParseDouble(point.Elements().FirstOrDefault(x => x.Name.LocalName == "AltitudeMeters")?.Value);
        var heartRate = ParseInt(point.Elements()
            .FirstOrDefault(x => x.Name.LocalName == "HeartRateBpm")
            ?.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "Value")
            ?.Value);

        var cadence = ParseInt(point.Elements().FirstOrDefault(x => x.Name.LocalName == "Cadence")?.Value);
        var speed = ParseDouble(point.Descendants().FirstOrDefault(x => x.Name.LocalName == "Speed")?.Value);
        var latitude = ParseDouble(point.Descendants().FirstOrDefault(x => x.Name.LocalName == "LatitudeDegrees")?.Value);
        var longitude = ParseDouble(point.Descendants().FirstOrDefault(x => x.Name.LocalName == "LongitudeDegrees")?.Value);

        var elapsed = Math.Max(0, (time.Value - start).TotalSeconds);

        return new ActivitySample(
            ElapsedSeconds: elapsed,
            DistanceKilometers: distanceMeters > 0 ? distanceMeters / 1000.0 : null,
            HeartRate: heartRate,
            SpeedMetersPerSecond: speed,
            Cadence: cadence,
            ElevationMeters: altitude,
            Latitude: latitude,
            Longitude: longitude);
    }

    /// <summary>
    /// The heart rate summary named <paramref name="name"/> of each lap that has one, with the lap's time.
    /// </summary>
    private static List<(int Bpm, double Seconds)> LapHeartRates(XElement activity, string name) => activity
        .Descendants()
        .Where(x => x.Name.LocalName == "Lap")
        .Select(lap => (Bpm: ParseInt(lap.Elements().FirstOrDefault(x => x.Name.LocalName == name)
                ?.Descendants().FirstOrDefault(x => x.Name.LocalName == "Value")?.Value),
            Seconds: ParseDouble(lap.Elements().FirstOrDefault(x => x.Name.LocalName == "TotalTimeSeconds")?.Value) ?? 0))
        .Where(x => x.Bpm.HasValue)
        .Select(x => (x.Bpm!.Value, x.Seconds))
        .ToList();

    /// <summary>
    /// Sums the haversine distances between consecutive samples that have both coordinates; samples
    /// lacking either are skipped, so a gap joins its neighbours directly.
    /// </summary>
    private static double CalculateGpsDistance(IReadOnlyList<ActivitySample> samples)
    {
        var total = 0.0;
        ActivitySample? previous = null;

        foreach (var sample in samples.Where(x => x.Latitude.HasValue && x.Longitude.HasValue))
        {
            if (previous is not null)
            {
                total += ImportMath.HaversineKilometers(
                    previous.Latitude!.Value,
                    previous.Longitude!.Value,
                    sample.Latitude!.Value,
                    sample.Longitude!.Value);
            }

            previous = sample;
        }

        return total;
    }

    /// <summary>
    /// Text without an offset is read as UTC; unreadable or null text gives null.
    /// </summary>
    internal static DateTimeOffset? ParseDate(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;

    /// <summary>
    /// Parses with invariant culture, so a comma decimal separator does not parse and the value
    /// becomes null.
    /// </summary>
    internal static double? ParseDouble(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Zero and negative values count as absent, so a 0 bpm or 0 cadence reading is ignored; unlike
    /// the other parsers, this one uses the current culture.
    /// </summary>
    private static int? ParseInt(string? text) =>
        int.TryParse(text, out var value) && value > 0
            ? value
            : null;
}
