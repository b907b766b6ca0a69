/*
 * Immutable weekly totals of kilometres, training load and runs, keyed by week start.
 */
namespace Lauftagebuch.Core.Models;

public sealed record WeeklyMetric(
    DateOnly WeekStart,
    double Kilometers,
    double TrainingLoad,
    int Runs);
