/*
 * Builds a week-by-week running plan from the Monday of the week after today through the race
 * week. Generate checks the inputs and derives a training anchor pace from the goal and an
 * optional reference result. It sizes each week's volume by phase, then splits that volume over
 * fixed weekdays, giving each day a session type, a pace range and a heart-rate range. The final
 * week always becomes a race week of short activation runs plus the race itself.
 */
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;

namespace Lauftagebuch.Core.Services;

/// <summary>
/// Erstellt einen alltagstauglichen Laufplan von heute bis zum Wettkampf.
/// </summary>
public sealed class TrainingPlanGenerator
{
    /// <summary>
    /// Both helpers are created per generator instance. The zone calculator feeds every session's
    /// heart-rate text, while the feasibility result is only passed through into the plan.
    /// </summary>
    private readonly HeartRateZoneCalculator _heartRate = new();
    private readonly GoalFeasibilityService _feasibility = new();

    public TrainingPlan Generate(
        AthleteProfile athlete,
        RaceGoal goal,
        ReferencePerformance? reference,
        DateOnly today)
    {
        // Input checks throw ArgumentOutOfRangeException before any computation, so no partial
        // plan is built.
        Validate(athlete, goal);

        var feasibility = _feasibility.Evaluate(athlete, goal, reference, today);
        var distanceKm = DistanceService.Kilometers(goal.Distance);
        var goalPacePerKilometer = PaceCalculator.PerKilometer(goal.GoalTime, distanceKm);
        TimeSpan? referenceGoalTime = reference is null
            ? null
            : PerformancePredictor.Predict(reference, distanceKm);
        var trainingAnchorPace = referenceGoalTime is null
            ? goalPacePerKilometer
            : PaceCalculator.PerKilometer(referenceGoalTime.Value, distanceKm);
        // A smaller TimeSpan is a faster pace, so the anchor is never faster than goal pace.
        // Example: with a goal of 5:00/km, a predicted 4:40/km keeps 5:00, while a predicted
        // 5:20/km makes 5:20 the anchor for every session except race pace.
        if (trainingAnchorPace < goalPacePerKilometer)
            trainingAnchorPace = goalPacePerKilometer;

        var zones = _heartRate.Calculate(athlete);
        // Starting from tomorrow means a plan generated on a Sunday begins the next day, while one
        // generated on a Monday starts on that same Monday.
        var firstTrainingWeek = StartOfWeek(today.AddDays(1));
        // This is the number of weeks from the first Monday up to and including the race week, with
        // at least one week. Example: a race 20 days after the first Monday gives 20/7+1 = 3 weeks.
        var weekCount = Math.Max(1, (goal.RaceDate.DayNumber - firstTrainingWeek.DayNumber) / 7 + 1);
        var weeks = new List<TrainingWeek>();

        // A zero or negative current volume falls back to a per-distance default; peakKm is raised
        // to at least startKm so the build-up never slopes downward.
        var startKm = athlete.CurrentWeeklyKilometers > 0
            ? athlete.CurrentWeeklyKilometers
            : DefaultStartKm(goal.Distance);
        var peakKm = Math.Max(startKm, SuggestedPeakKm(goal.Distance, goal.GoalTime));

        for (var index = 0; index < weekCount; index++)
        {
            var weekNumber = index + 1;
            // This is zero only in the final week, which BuildSessions uses to switch to the race
            // week.
            var weeksRemaining = weekCount - weekNumber;
            var phase = PhaseFor(weekNumber, weekCount);
            // Every fourth week is an easier week, except during taper, where volume is already
            // cut.
            var recovery = phase != TrainingPhase.Taper && weekNumber % 4 == 0;
            var weekKm = CalculateWeekKilometers(startKm, peakKm, index, weekCount, phase, recovery);
            var sessions = BuildSessions(
                athlete,
                goal,
                phase,
                weekKm,
                trainingAnchorPace,
                goalPacePerKilometer,
                zones,
                weeksRemaining);

            weeks.Add(new TrainingWeek(
                weekNumber,
                firstTrainingWeek.AddDays(index * 7),
                phase,
                Math.Round(sessions.Sum(x => x.Kilometers), 1),
                recovery,
                sessions));
        }

        return new TrainingPlan(athlete, goal, feasibility, goalPacePerKilometer, zones, weeks);
    }

    private static void Validate(AthleteProfile athlete, RaceGoal goal)
    {
        if (athlete.Age is < 14 or > 100)
            throw new ArgumentOutOfRangeException(nameof(athlete.Age));

        // The accepted day counts 3 to 6 match the only keys DaysFor and WeightsFor handle without
        // throwing.
        if (athlete.TrainingDaysPerWeek is < 3 or > 6)
            throw new ArgumentOutOfRangeException(nameof(athlete.TrainingDaysPerWeek));

        if (goal.GoalTime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(goal.GoalTime));
    }

    private static DateOnly StartOfWeek(DateOnly date)
    {
        // Maps DayOfWeek, where Sunday is 0, to a Monday-based offset from Monday 0 to Sunday 6,
        // so a Wednesday steps back two days to its Monday.
        var offset = ((int)date.DayOfWeek + 6) % 7;
        return date.AddDays(-offset);
    }

    /// <summary>
    /// Fallback start volume when no current weekly kilometres are given.
    /// </summary>
    private static double DefaultStartKm(RaceDistance distance) => distance switch
    {
        RaceDistance.Km6 => 14,
        RaceDistance.Km10 => 20,
        RaceDistance.HalfMarathon => 28,
        RaceDistance.Marathon => 38,
        _ => 20
    };

    /// <summary>
    /// Marathon peaks scale with the goal: a goal of 3:30 or faster gives 65 km, up to 4:00 gives
    /// 58 km, and slower goals give 50 km.
    /// </summary>
    private static double SuggestedPeakKm(RaceDistance distance, TimeSpan goalTime) => distance switch
    {
        RaceDistance.Km6 => 28,
        RaceDistance.Km10 => 38,
        RaceDistance.HalfMarathon => 50,
        RaceDistance.Marathon when goalTime <= TimeSpan.FromHours(3.5) => 65,
        RaceDistance.Marathon when goalTime <= TimeSpan.FromHours(4.0) => 58,
        RaceDistance.Marathon => 50,
        _ => 40
    };

    private static TrainingPhase PhaseFor(int week, int totalWeeks)
    {
        // Tapering covers the last three weeks of plans of 12 weeks or more and the last two
        // otherwise; a one-week plan is entirely taper.
        if (totalWeeks - week <= (totalWeeks >= 12 ? 2 : 1))
            return TrainingPhase.Taper;

        // The remaining weeks split by position. Example: for 16 weeks, weeks 1–4 are Base (4/16 =
        // 0.25), 5–9 Build (9/16 ≈ 0.56) and 10–13 Specific, with 14–16 already taper.
        var ratio = week / (double)totalWeeks;
        if (ratio <= 0.30) return TrainingPhase.Base;
        if (ratio <= 0.62) return TrainingPhase.Build;
        return TrainingPhase.Specific;
    }

    private static double CalculateWeekKilometers(
        double startKm,
        double peakKm,
        int index,
        int totalWeeks,
        TrainingPhase phase,
        bool recovery)
    {
        double raw;

        if (phase == TrainingPhase.Taper)
        {
            // This count includes the current week, so the last week gets 42 % of peak and any
            // earlier taper week gets 62 %.
            var weeksRemaining = totalWeeks - index;
            raw = weeksRemaining <= 1 ? peakKm * 0.42 : peakKm * 0.62;
        }
        else
        {
            // Volume climbs linearly from startKm at index 0 and would reach peakKm at index
            // progressionWeeks. Example: 16 weeks from 20 to 40 km gives progressionWeeks 13, so
            // index 7 (week 8, a recovery week) yields 20 + 20 × 7/13 ≈ 30.77, then × 0.82 ≈ 25.2
            // km.
            var progressionWeeks = Math.Max(1, totalWeeks - (totalWeeks >= 12 ? 3 : 2));
            var progress = Math.Min(1, index / (double)progressionWeeks);
            raw = startKm + (peakKm - startKm) * progress;
            if (recovery) raw *= 0.82;
        }

        // After rounding to one decimal, no week drops below 8 km.
        return Math.Max(8, Math.Round(raw, 1));
    }

    private static IReadOnlyList<TrainingSession> BuildSessions(
        AthleteProfile athlete,
        RaceGoal goal,
        TrainingPhase phase,
        double weekKm,
        TimeSpan trainingAnchorPace,
        TimeSpan goalPace,
        IReadOnlyList<HeartRateZone> zones,
        int weeksRemaining)
    {
        var days = DaysFor(athlete.TrainingDaysPerWeek);
        // The last week has no weeks remaining and is always a taper week, so this branch builds
        // the race week instead of a volume split.
        if (phase == TrainingPhase.Taper && weeksRemaining == 0)
            return BuildRaceWeek(days, goal, trainingAnchorPace, goalPace, zones);

        // Each weight list sums to 1.0 and lines up index for index with DaysFor, with the last
        // and largest share going to the Sunday long run. Example: 30 km on 4 days gives Tue 6.0,
        // Thu 6.9, Sat 5.1 and Sun 12.0.
        var weights = WeightsFor(athlete.TrainingDaysPerWeek);
        var sessions = new List<TrainingSession>();

        for (var i = 0; i < days.Length; i++)
        {
            var type = TypeFor(i, days.Length, phase);
            var km = Math.Round(weekKm * weights[i], 1);
            sessions.Add(CreateSession(days[i], type, km, trainingAnchorPace, goalPace, zones, phase));
        }

        return sessions;
    }

    /// <summary>
    /// Days are listed from Monday to Sunday, and TypeFor picks session types by position in this
    /// order.
    /// </summary>
    private static DayOfWeek[] DaysFor(int count) => count switch
    {
        3 => [DayOfWeek.Tuesday, DayOfWeek.Thursday, DayOfWeek.Sunday],
        4 => [DayOfWeek.Tuesday, DayOfWeek.Thursday, DayOfWeek.Saturday, DayOfWeek.Sunday],
        5 => [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Thursday, DayOfWeek.Saturday, DayOfWeek.Sunday],
        6 => [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Saturday, DayOfWeek.Sunday],
        _ => throw new ArgumentOutOfRangeException(nameof(count))
    };

    private static double[] WeightsFor(int count) => count switch
    {
        3 => [0.28, 0.27, 0.45],
        4 => [0.20, 0.23, 0.17, 0.40],
        5 => [0.13, 0.18, 0.20, 0.14, 0.35],
        6 => [0.10, 0.16, 0.15, 0.17, 0.12, 0.30],
        _ => throw new ArgumentOutOfRangeException(nameof(count))
    };

    private static SessionType TypeFor(int index, int count, TrainingPhase phase)
    {
        // The last day, Sunday in every list, is always the long run.
        if (index == count - 1) return SessionType.LongRun;

        // The one quality session falls on Thursday with 3 to 5 days (index 1 or 2) and on
        // Wednesday with 6 days; its kind follows the phase.
        var qualityDay = count >= 5 ? 2 : 1;
        if (index == qualityDay)
        {
            return phase switch
            {
                TrainingPhase.Base => SessionType.Tempo,
                TrainingPhase.Build => SessionType.Intervals,
                TrainingPhase.Specific => SessionType.RacePace,
                TrainingPhase.Taper => SessionType.Tempo,
                _ => SessionType.Easy
            };
        }

        // With 5 or 6 days the Monday run is a recovery run; every other remaining day is easy.
        if (index == 0 && count >= 5) return SessionType.Recovery;
        return SessionType.Easy;
    }

    private static IReadOnlyList<TrainingSession> BuildRaceWeek(
        DayOfWeek[] days,
        RaceGoal goal,
        TimeSpan trainingAnchorPace,
        TimeSpan goalPace,
        IReadOnlyList<HeartRateZone> zones)
    {
        var sessions = new List<TrainingSession>();
        var distanceKm = DistanceService.Kilometers(goal.Distance);
        var raceDay = goal.RaceDate.DayOfWeek;
        var raceOffset = DayOffset(raceDay);
        // Only training days strictly before the race weekday count, and the latest three of them
        // are kept; a Monday race leaves none.
        var activationDays = days
            .Where(day => DayOffset(day) < raceOffset)
            .TakeLast(3)
            .ToArray();

        for (var i = 0; i < activationDays.Length; i++)
        {
            // The last activation run becomes an easy 3 km when it falls within two days of the
            // race; the others are 4.5 km recovery runs. Example: a Sunday race with Tue, Thu and
            // Sat gives 4.5, 4.5 and 3.0 km.
            var secondToLast = i == activationDays.Length - 1
                && raceOffset - DayOffset(activationDays[i]) <= 2;
            var type = secondToLast ? SessionType.Easy : SessionType.Recovery;
            var km = secondToLast ? 3.0 : 4.5;
            sessions.Add(CreateSession(
                activationDays[i],
                type,
                km,
                trainingAnchorPace,
                goalPace,
                zones,
                TrainingPhase.Taper));
        }

        // The race is added on its own weekday, at the full race distance, even if that day is not
        // one of the athlete's training days.
        sessions.Add(CreateSession(
            raceDay,
            SessionType.RacePace,
            distanceKm,
            trainingAnchorPace,
            goalPace,
            zones,
            TrainingPhase.Taper));

        return sessions;
    }

    /// <summary>
    /// Uses the same Monday-based offset as StartOfWeek to order days within the race week.
    /// </summary>
    private static int DayOffset(DayOfWeek day) => ((int)day + 6) % 7;

    private static TrainingSession CreateSession(
        DayOfWeek day,
        SessionType type,
        double km,
        TimeSpan trainingAnchorPace,
        TimeSpan goalPace,
        IReadOnlyList<HeartRateZone> zones,
        TrainingPhase phase)
    {
        // Zones are read by the fixed indexes 0 to 4, so the list must hold at least five entries.
        var easy = zones[1];
        var marathon = zones[2];
        var threshold = zones[3];
        var interval = zones[4];
        var recovery = zones[0];

        // Every type except race pace takes its range from the anchor pace and two offsets passed
        // to PaceCalculator.FormatRange. Race pace prints the goal pace alone, and intervals are
        // the only type given a negative offset.
        return type switch
        {
            SessionType.Recovery => new TrainingSession(
                day,
                type,
                "Regenerationslauf",
                km,
                PaceCalculator.FormatRange(trainingAnchorPace, 90, 125),
                Hr(recovery),
                "Sehr locker laufen; die Erholung steht über der Pace."),

            SessionType.Easy => new TrainingSession(
                day,
                type,
                "Lockerer Dauerlauf",
                km,
                PaceCalculator.FormatRange(trainingAnchorPace, 60, 100),
                Hr(easy),
                "Ruhiger aerober Dauerlauf mit sauberer, entspannter Technik."),

            SessionType.LongRun => new TrainingSession(
                day,
                type,
                "Langer Lauf",
                km,
                PaceCalculator.FormatRange(trainingAnchorPace, 45, 90),
                Hr(easy),
                phase == TrainingPhase.Specific
                    ? "Langer Lauf; im letzten Drittel bei guter Verfassung moderat steigern."
                    : "Gleichmäßig und bewusst locker laufen; Dauer ist wichtiger als Tempo."),

            SessionType.Tempo => new TrainingSession(
                day,
                type,
                "Tempodauerlauf",
                km,
                PaceCalculator.FormatRange(trainingAnchorPace, 5, 25),
                Hr(threshold),
                "Ein- und Auslaufen sind in der Gesamtdistanz enthalten; Mittelteil kontrolliert zügig."),

            SessionType.Intervals => new TrainingSession(
                day,
                type,
                "Intervalltraining",
                km,
                PaceCalculator.FormatRange(trainingAnchorPace, -25, 0),
                Hr(interval),
                "Qualitätseinheit mit Trabpausen; nicht jede Wiederholung maximal laufen."),

            SessionType.RacePace => new TrainingSession(
                day,
                type,
                phase == TrainingPhase.Taper ? "Wettkampf / Zieltempo" : "Wettkampftempo",
                km,
                PaceCalculator.Format(goalPace),
                Hr(marathon),
                phase == TrainingPhase.Taper
                    ? "Wettkampf bzw. kurze Aktivierung im Zieltempo."
                    : "Spezifische Einheit im geplanten Wettkampftempo; Ein-/Auslaufen bei Bedarf ergänzen."),

            _ => new TrainingSession(day, type, type.ToString(), km, "–", "–", string.Empty)
        };
    }

    /// <summary>
    /// Renders a zone's bounds as a single "min–max bpm" text.
    /// </summary>
    private static string Hr(HeartRateZone zone) => $"{zone.MinBpm}–{zone.MaxBpm} bpm";
}
