/*
 * Immutable plan bundling athlete, goal, evaluation, goal pace, heart-rate zones and weeks.
 */
namespace Lauftagebuch.Core.Models;

public sealed record TrainingPlan(
    AthleteProfile Athlete,
    RaceGoal Goal,
    GoalEvaluation Evaluation,
    TimeSpan GoalPacePerKilometer,
    IReadOnlyList<HeartRateZone> HeartRateZones,
    IReadOnlyList<TrainingWeek> Weeks);
