/*
 * Immutable athlete data (age, heart rates and recent training volume) with value-based equality.
 */
namespace Lauftagebuch.Core.Models;

public sealed record AthleteProfile(
    int Age,
    int RestingHeartRate,
    int MaxHeartRate,
    double CurrentWeeklyKilometers,
    double LongestRecentRunKilometers,
    int TrainingDaysPerWeek);
