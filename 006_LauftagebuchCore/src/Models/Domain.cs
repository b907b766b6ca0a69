/*
 * Immutable records for running-diary data: a reference performance, a race goal, a snapshot of
 * recent training, a goal evaluation, heart-rate zones and distance per intensity.
 */
namespace Lauftagebuch.Core.Models;

using Lauftagebuch.Core.Enums;

public sealed record ReferencePerformance(double DistanceKilometers, TimeSpan Time);

public sealed record RaceGoal(DateOnly RaceDate, RaceDistance Distance, TimeSpan GoalTime);

public sealed record DiaryTrainingSnapshot(
    double AverageWeeklyKilometers,
    double LongestRecentRunKilometers,
    ReferencePerformance ReferencePerformance,
    int RunsInLast28Days,
    int DaysSinceLastRun);

/// <summary>
/// PredictedTime is nullable, so an evaluation can be built without a prediction, while GoalTime is
/// always set.
/// </summary>
public sealed record GoalEvaluation(
    GoalAssessment Assessment,
    string Label,
    string Explanation,
    int WeeksAvailable,
    TimeSpan? PredictedTime,
    TimeSpan GoalTime);

public sealed record HeartRateZone(string Name, int MinBpm, int MaxBpm, string Purpose);

public sealed record IntensityMetric(string Name, double Kilometers, double SharePercent);
