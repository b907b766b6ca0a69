/*
 * One recorded point of an activity, keyed by elapsed seconds; every other measurement is nullable
 * and may be absent.
 */
namespace Lauftagebuch.Core.Models;

public sealed record ActivitySample(
    double ElapsedSeconds,
    double? DistanceKilometers,
    int? HeartRate,
    double? SpeedMetersPerSecond,
    int? Cadence,
    double? ElevationMeters,
    double? Latitude,
    double? Longitude);
