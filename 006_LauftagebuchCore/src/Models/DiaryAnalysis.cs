/*
 * Immutable snapshot of recent training: 30-day totals, the longest run over 60 days, trend
 * percentages, and weekly and intensity breakdowns; pace and heart-rate figures are nullable and
 * may be absent.
 */
namespace Lauftagebuch.Core.Models;

public sealed record DiaryAnalysis(
    int RunsLast30Days,
    double KilometersLast30Days,
    TimeSpan DurationLast30Days,
    TimeSpan? AveragePaceLast30Days,
    int? AverageHeartRateLast30Days,
    double LongestRunLast60Days,
    double TrainingLoadLast30Days,
    double KilometerTrendPercent,
    double? PaceTrendPercent,
    double? HeartRateTrendPercent,
    IReadOnlyList<WeeklyMetric> WeeklyMetrics,
    IReadOnlyList<IntensityMetric> IntensityMetrics);
