/*
 * Turns a GPX track into one running entry with per-point samples. Import loads the XML,
 * ParsePoint turns each trkpt element into a point or drops it, and the points are sorted by time.
 * A single pass over the sorted points builds the samples, adding up distance and working out the
 * speed of each segment with the haversine helper. ImportMath then derives heart-rate, cadence and
 * elevation summaries from the finished samples for the RunEntry, which is returned with the file
 * name.
 */
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Lauftagebuch.Core.Import;

internal sealed class GpxActivityImporter
{
    public ActivityImportResult Import(string path)
    {
        var document = XDocument.Load(path);
        // Elements are matched by local name, so namespaced GPX documents work too. Points that
        // fail to parse come back as null and are filtered out. OrderBy is stable, so points with
        // equal timestamps keep their document order.
        List<GpxPoint> points = document.Descendants()
            .Where(x => x.Name.LocalName == "trkpt")
            .Select(ParsePoint)
            .Where(x => x is not null)
            .Cast<GpxPoint>()
            .OrderBy(x => x.Time)
            .ToList();

        // Two timed points are the minimum from which a duration and a distance can be derived.
        if (points.Count < 2)
        {
            throw new InvalidDataException("Die GPX-Datei enthält keine verwertbare Laufstrecke mit Zeitstempeln.");
        }

        DateTimeOffset startTime = points[0].Time;
        TimeSpan duration = points[^1].Time - startTime;
        // If every point carries the same timestamp, the duration is zero and the track is
        // rejected.
        if (duration <= TimeSpan.Zero)
        {
            throw new InvalidDataException("Die GPX-Datei enthält keine gültige Dauer.");
        }

        var samples = new List<ActivitySample>(points.Count);
        double cumulativeKm = 0;
        GpxPoint? previous = null;

        foreach (GpxPoint point in points)
        {
            if (previous is not null)
            {
                // The first point adds nothing, so the first sample always has a cumulative
                // distance of 0.
                cumulativeKm += ImportMath.HaversineKilometers(previous.Latitude, previous.Longitude, point.Latitude, point.Longitude);
            }

            double offsetSeconds = Math.Max(0, (point.Time - startTime).TotalSeconds);
            double? speed = null;
            if (previous is not null)
            {
                // Repeated timestamps give a zero delta, and speed then stays null rather than
                // dividing by zero.
                double deltaSeconds = (point.Time - previous.Time).TotalSeconds;
                if (deltaSeconds > 0)
                {
                    double segmentKm = ImportMath.HaversineKilometers(previous.Latitude, previous.Longitude, point.Latitude, point.Longitude);
                    // Speed is in metres per second; for example, 0.01 km covered in 4 s gives 10
                    // / 4 = 2.5.
                    speed = (segmentKm * 1000) / deltaSeconds;
                }
            }

            samples.Add(new ActivitySample(
                offsetSeconds,
                cumulativeKm,
                point.HeartRate,
                speed,
                point.Cadence,
                point.Elevation,
                point.Latitude,
                point.Longitude));

            previous = point;
        }

        // This takes the first element named "name" anywhere in the document, in document order.
        string? activityName = document.Descendants()
            .FirstOrDefault(x => x.Name.LocalName == "name")?.Value?.Trim();

        var entry = new RunEntry(
            Guid.NewGuid(),
            DateOnly.FromDateTime(startTime.LocalDateTime),
            RunType.Other,
            cumulativeKm,
            duration,
            ImportMath.AverageHeartRate(samples),
            ImportMath.MaximumHeartRate(samples),
            ImportMath.ElevationGain(samples),
            4,
            false,
            string.IsNullOrWhiteSpace(activityName) ? "Importiert aus GPX" : activityName!,
            ActivitySource.Gpx,
            "GPX",
            $"gpx:{startTime.UtcDateTime:O}:{Math.Round(cumulativeKm, 3).ToString(CultureInfo.InvariantCulture)}",
            startTime,
            ImportMath.AverageCadence(samples),
            samples,
            ActivityDiscipline.Running);

        return new ActivityImportResult(Path.GetFileName(path), [entry], []);
    }

    private static GpxPoint? ParsePoint(XElement element)
    {
        // Invariant culture makes "48.1" parse regardless of the system locale. A missing
        // attribute yields null text, TryParse fails and the point is dropped.
        if (!double.TryParse(element.Attribute("lat")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) ||
            !double.TryParse(element.Attribute("lon")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
        {
            return null;
        }

        // Timestamps without an offset are treated as UTC.
        if (!DateTimeOffset.TryParse(element.Elements().FirstOrDefault(x => x.Name.LocalName == "time")?.Value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out DateTimeOffset time))
        {
            return null;
        }

        double? elevation = ParseDouble(element.Elements().FirstOrDefault(x => x.Name.LocalName == "ele")?.Value);
        // Descendants also reach extension elements, and any element named hr or HR in any
        // namespace matches.
        int? heartRate = ParseInt(element.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals("hr", StringComparison.OrdinalIgnoreCase))?.Value);
        int? cadence = ParseInt(element.Descendants().FirstOrDefault(x => x.Name.LocalName.Equals("cad", StringComparison.OrdinalIgnoreCase))?.Value);

        return new GpxPoint(time, latitude, longitude, elevation, heartRate, cadence);
    }

    private static double? ParseDouble(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;

    /// <summary>
    /// Values that are unparsable, zero or negative become null, so they never count towards
    /// averages or maxima.
    /// </summary>
    private static int? ParseInt(string? text) =>
        int.TryParse(text, out int value) && value > 0 ? value : null;

    private sealed record GpxPoint(
        DateTimeOffset Time,
        double Latitude,
        double Longitude,
        double? Elevation,
        int? HeartRate,
        int? Cadence);
}

internal static class ImportMath
{
    /// <summary>
    /// Haversine great-circle distance, where 12,742.0176 is twice the mean Earth radius of
    /// 6,371.0088 km. Inputs are in degrees.
    /// </summary>
    public static double HaversineKilometers(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = DegreesToRadians(lat2 - lat1);
        double dLon = DegreesToRadians(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(DegreesToRadians(lat1)) * Math.Cos(DegreesToRadians(lat2)) *
                   Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 12_742.0176 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    public static int? AverageHeartRate(IEnumerable<ActivitySample> samples)
    {
        List<int> values = samples.Where(x => x.HeartRate is > 0).Select(x => x.HeartRate!.Value).ToList();
        // Samples without a heart rate are ignored. Math.Round rounds a midpoint to even, so 150
        // and 151 average to 150.5, which becomes 150.
        return values.Count == 0 ? null : (int)Math.Round(values.Average());
    }

    public static int? MaximumHeartRate(IEnumerable<ActivitySample> samples)
    {
        List<int> values = samples.Where(x => x.HeartRate is > 0).Select(x => x.HeartRate!.Value).ToList();
        return values.Count == 0 ? null : values.Max();
    }

    public static double? AverageCadence(IEnumerable<ActivitySample> samples)
    {
        List<double> values = samples.Where(x => x.Cadence is > 0).Select(x => (double)x.Cadence!.Value).ToList();
        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>
    /// Only rises between consecutive samples that have an elevation are summed. Samples without
    /// one are skipped, so for example 100, 103, 101, 105 gives 3 + 4 = 7.
    /// </summary>
    public static int ElevationGain(IEnumerable<ActivitySample> samples)
    {
        List<double?> values = samples.Select(x => x.ElevationMeters).Where(x => x.HasValue).ToList();
        // With fewer than two elevations there is no step to measure, so the gain is 0.
        if (values.Count < 2)
        {
            return 0;
        }

        double gain = 0;
        double? previous = null;
        foreach (double? currentNullable in values)
        {
            if (previous is double prev && currentNullable is double current && current > prev)
            {
                gain += current - prev;
            }
            previous = currentNullable;
        }

        return (int)Math.Round(gain);
    }

    private static double DegreesToRadians(double value) => value * Math.PI / 180.0;
}
