/*
 * Condenses run entries into a training snapshot as of a given day. Only running entries dated on
 * or before that day count, sorted newest first. From them it derives the average weekly
 * kilometres over the last 28 days, the longest run over 56 days, the days since the latest run,
 * and the newest run flagged as a performance reference.
 */
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Services;

public sealed class DiaryTrainingSourceService
{
    public DiaryTrainingSnapshot CreateSnapshot(IEnumerable<RunEntry> source, DateOnly today)
    {
        var runs = source
            .Where(x => x.Date <= today && x.Discipline == ActivityDiscipline.Running)
            .OrderByDescending(x => x.Date)
            .ToList();

        // AddDays(-27) includes today, so the window is exactly 28 days; the sum is then divided
        // by 4 as four weeks.
        var last28 = runs.Where(x => x.Date >= today.AddDays(-27)).ToList();
        var last56 = runs.Where(x => x.Date >= today.AddDays(-55)).ToList();

        var averageWeeklyKm = last28.Sum(x => x.DistanceKilometers) / 4d;
        var longestLast8Weeks = last56.Count == 0 ? 0 : last56.Max(x => x.DistanceKilometers);

        var latest = runs.FirstOrDefault();
        // With no runs at all, int.MaxValue stands for no previous run.
        var daysSinceLast = latest is null ? int.MaxValue : today.DayNumber - latest.Date.DayNumber;

        var candidate = runs
            .Where(x => x.UseAsPerformanceReference && x.DistanceKilometers > 0 && x.Duration > TimeSpan.Zero)
            .OrderByDescending(x => x.Date)
            .FirstOrDefault();

        var reference = candidate is null ? null : new ReferencePerformance(candidate.DistanceKilometers, candidate.Duration);
        return new DiaryTrainingSnapshot(Math.Round(averageWeeklyKm, 1), Math.Round(longestLast8Weeks, 1), reference, last28.Count, daysSinceLast);
    }
}
