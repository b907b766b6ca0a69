/*
 * Immutable record of one logged activity, manual or imported, with optional detail samples, from
 * which it derives pace and sample count.
 */
namespace Lauftagebuch.Core.Models;

using Lauftagebuch.Core.Enums;

public sealed record RunEntry(
    Guid Id,
    DateOnly Date,
    RunType Type,
    double DistanceKilometers,
    TimeSpan Duration,
    int? AverageHeartRate,
    int? MaximumHeartRate,
    int ElevationGainMeters,
    int PerceivedExertion,
    bool UseAsPerformanceReference,
    string Notes,
    ActivitySource Source = ActivitySource.Manual,
    string? SourceName = null,
    string? ExternalId = null,
    DateTimeOffset? StartTime = null,
    double? AverageCadence = null,
    IReadOnlyList<ActivitySample>? Samples = null,
    ActivityDiscipline Discipline = ActivityDiscipline.Running)
{
    /// <summary>
    /// Seconds per kilometre, e.g. 50 minutes over 10 km gives 3000 / 10 = 300 s, a 5:00 pace; zero
    /// or negative distance yields zero instead of dividing.
    /// </summary>
    public TimeSpan PacePerKilometer =>
        DistanceKilometers > 0
            ? TimeSpan.FromSeconds(Duration.TotalSeconds / DistanceKilometers)
            : TimeSpan.Zero;

    /// <summary>
    /// A null Samples list counts as zero.
    /// </summary>
    public int SampleCount => Samples?.Count ?? 0;
}
