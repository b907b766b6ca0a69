/*
 * Immutable per-year activity totals and averages; AveragePace is nullable, so it can be absent.
 */
namespace Lauftagebuch.Core.Models;

public sealed record AnnualMetric(
    int Year,
    int Activities,
    double Kilometers,
    TimeSpan Duration,
    double AverageDistanceKilometers,
    TimeSpan? AveragePace,
    double AverageSpeedKilometersPerHour,
    double LongestDistanceKilometers);
