/*
 * Grades how feasible a race goal is from three inputs: the days left, a time predicted from a
 * reference performance, and per-distance minimums for weekly volume, long run and preparation
 * weeks. Checks run from most to least severe and the first match wins. Each result carries a
 * German label and explanation, the whole weeks left, the predicted time and the goal time.
 */
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Services;

public sealed class GoalFeasibilityService
{
    public GoalEvaluation Evaluate(
        AthleteProfile athlete,
        RaceGoal goal,
        ReferencePerformance? reference,
        DateOnly today)
    {
        var daysRemaining = Math.Max(0, goal.RaceDate.DayNumber - today.DayNumber);
        // Partial weeks are dropped, so 13 days give 1 week.
        var weeks = Math.Max(0, (int)Math.Floor(daysRemaining / 7.0));
        var distanceKm = DistanceService.Kilometers(goal.Distance);
        // Without a reference there is no prediction, and the ratio below defaults to 1.0, so only
        // volume and weeks decide.
        var predicted = reference is null ? (TimeSpan?)null : PerformancePredictor.Predict(reference, distanceKm);
        var minimumWeeklyVolume = goal.Distance switch
        {
            RaceDistance.Km6 => 10,
            RaceDistance.Km10 => 15,
            RaceDistance.HalfMarathon => 22,
            RaceDistance.Marathon => 30,
            _ => 15
        };
        var minimumLongRun = goal.Distance switch
        {
            RaceDistance.Km6 => 6,
            RaceDistance.Km10 => 8,
            RaceDistance.HalfMarathon => 12,
            RaceDistance.Marathon => 18,
            _ => 8
        };
        var minimumQualityWeeks = goal.Distance switch
        {
            RaceDistance.Km6 => 6,
            RaceDistance.Km10 => 8,
            RaceDistance.HalfMarathon => 10,
            RaceDistance.Marathon => 16,
            _ => 8
        };

        // A race today or in the past yields NotRecommended whatever the athlete's fitness.
        if (daysRemaining <= 0)
        {
            return BuildEvaluation(GoalAssessment.NotRecommended, "Termin erreicht", "Das Wettkampfdatum liegt heute oder in der Vergangenheit.");
        }

        // A ratio above 1 means the predicted time is slower than the goal; for example, 52:30
        // predicted against a 50:00 goal gives 1.05.
        var ratio = predicted is null ? 1.0 : predicted.Value.TotalSeconds / goal.GoalTime.TotalSeconds;
        var volumeGap = athlete.CurrentWeeklyKilometers < minimumWeeklyVolume || athlete.LongestRecentRunKilometers < minimumLongRun;

        // Integer division sets the short-window cutoff. A marathon gets max(2, 16/3 = 5) = 5
        // weeks, a 10 km max(2, 8/3 = 2) = 2 weeks.
        if (weeks < Math.Max(2, minimumQualityWeeks / 3) && (volumeGap || ratio > 1.05))
        {
            return BuildEvaluation(GoalAssessment.NotRecommended, "Aktuell nicht sinnvoll", "Die verbleibende Zeit ist für den notwendigen Leistungsaufbau zu kurz. Der Plan priorisiert Erhaltung und Tapering statt Nachholtraining.");
        }

        if (weeks < minimumQualityWeeks || ratio > 1.10)
        {
            return BuildEvaluation(GoalAssessment.VeryAmbitious, "Sehr ambitioniert", "Ziel und aktueller Stand liegen deutlich auseinander. Umfang und Intensität sollten besonders konservativ gesteigert werden.");
        }

        // Reached only with enough weeks and a ratio of at most 1.10, so this separates mild gaps
        // from a realistic goal.
        if (ratio > 1.04 || volumeGap)
        {
            return BuildEvaluation(GoalAssessment.Ambitious, "Ambitioniert", "Das Ziel ist grundsätzlich denkbar, verlangt aber einen stabilen Trainingsverlauf und regelmäßige Neubewertung.");
        }

        return BuildEvaluation(GoalAssessment.Realistic, "Realistisch", "Zielzeit, vorhandene Grundlage und Vorbereitungsdauer passen grundsätzlich zusammen.");

        // The local function captures weeks, predicted and goal, so every return reports the same
        // figures.
        GoalEvaluation BuildEvaluation(GoalAssessment assessment, string label, string explanation)
        {
            return new GoalEvaluation(assessment, label, explanation, weeks, predicted, goal.GoalTime);
        }
    }
}
