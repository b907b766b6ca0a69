/*
 * Tests the diary snapshot, performance prediction, goal assessment, plan generation, heart-rate
 * zones and pace and distance formatting against one fixed date. Each test builds its own inputs
 * through the two helpers and calls a service directly, so the tests share no state.
 */
using Lauftagebuch.Core.Enums;
using Lauftagebuch.Core.Models;
using Lauftagebuch.Core.Services;

namespace Lauftagebuch.Tests;

public class ServiceTests
{
    /// <summary>
    /// A Monday, so week-based plan dates line up with it. Every run date is an offset from this
    /// day.
    /// </summary>
    private static readonly DateOnly Today = new(2024, 1, 1);

    /// <summary>
    /// Builds a profile in which each test changes only the one value it cares about.
    /// </summary>
    private static AthleteProfile Athlete(int age = 40, int resting = 50, int max = 180, double weeklyKm = 30, double longestKm = 14, int days = 4) =>
        new(age, resting, max, weeklyKm, longestKm, days);

    /// <summary>
    /// A negative daysAgo gives a date after Today, as the snapshot test uses for a future run.
    /// </summary>
    private static RunEntry Run(int daysAgo, double km, double minutes, bool reference = false, ActivityDiscipline discipline = ActivityDiscipline.Running) =>
        new(Guid.NewGuid(), Today.AddDays(-daysAgo), RunType.Easy, km, TimeSpan.FromMinutes(minutes), null, null, 0, 4, reference, "",
            Discipline: discipline);

    [Fact]
    public void Diary_snapshot_sums_recent_running_and_takes_the_newest_usable_reference()
    {
        // The cycling entry and the run dated tomorrow are both left out of the counted totals.
        // The longest value of 20.0 can only come from the 40-day-old run, so that figure reaches
        // back further than the 28-day count does.
        var snapshot = new DiaryTrainingSourceService().CreateSnapshot(
        [
            Run(1, 10, 50), Run(5, 5, 0, reference: true), Run(10, 12, 60, reference: true), Run(20, 8, 45),
            Run(40, 20, 120, reference: true), Run(2, 50, 100, discipline: ActivityDiscipline.Cycling), Run(-1, 30, 150)
        ], Today);

        // 10 + 5 + 12 + 8 km in the last 28 days over a fixed four weeks; the 20 km run is 40 days old.
        Assert.Equal((8.8, 20.0, 4, 1), (snapshot.AverageWeeklyKilometers, snapshot.LongestRecentRunKilometers, snapshot.RunsInLast28Days, snapshot.DaysSinceLastRun));
        // The newer flagged run has no duration and is passed over.
        Assert.Equal(new ReferencePerformance(12, TimeSpan.FromMinutes(60)), snapshot.ReferencePerformance);
    }

    [Fact]
    public void Predictor_scales_a_reference_and_refuses_a_zero_distance()
    {
        // A 50-minute 10 km reference scaled to 21.0975 km must land within one minute, between
        // 1:50 and 1:51.
        var halfMarathon = PerformancePredictor.Predict(new ReferencePerformance(10, TimeSpan.FromMinutes(50)), 21.0975);

        Assert.InRange(halfMarathon, new TimeSpan(1, 50, 0), new TimeSpan(1, 51, 0));
        // A reference distance of 0 would make scaling meaningless, so it is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => PerformancePredictor.Predict(new ReferencePerformance(0, TimeSpan.FromMinutes(50)), 10));
    }

    /// <summary>
    /// The goal is always a 50-minute 10 km. Zero days left, or a week left on 5 km a week, is not
    /// recommended. Five weeks left, or a 56-minute reference, is very ambitious. A 53-minute
    /// reference, or low volume with time to spare, is ambitious. Otherwise it is realistic.
    /// </summary>
    [Theory]
    [InlineData(0, 30, 49, GoalAssessment.NotRecommended)]
    [InlineData(7, 5, 49, GoalAssessment.NotRecommended)]
    [InlineData(140, 30, 56, GoalAssessment.VeryAmbitious)]
    [InlineData(35, 30, 49, GoalAssessment.VeryAmbitious)]
    [InlineData(140, 30, 53, GoalAssessment.Ambitious)]
    [InlineData(140, 5, 49, GoalAssessment.Ambitious)]
    [InlineData(140, 30, 49, GoalAssessment.Realistic)]
    public void Goal_is_judged_by_time_left_volume_and_predicted_time(int daysLeft, double weeklyKm, int referenceMinutes, GoalAssessment expected)
    {
        var goal = new RaceGoal(Today.AddDays(daysLeft), RaceDistance.Km10, TimeSpan.FromMinutes(50));

        var evaluation = new GoalFeasibilityService().Evaluate(Athlete(weeklyKm: weeklyKm), goal, new ReferencePerformance(10, TimeSpan.FromMinutes(referenceMinutes)), Today);

        Assert.Equal(expected, evaluation.Assessment);
    }

    [Fact]
    public void Plan_runs_from_next_monday_to_the_race_week()
    {
        // Race on Sunday 2024-04-14: 15 weeks from Monday 2024-01-01.
        var goal = new RaceGoal(new DateOnly(2024, 4, 14), RaceDistance.Km10, TimeSpan.FromMinutes(50));

        // No reference is passed, so the 5:00 goal pace below must come from the goal itself: 50
        // minutes over 10 km.
        var plan = new TrainingPlanGenerator().Generate(Athlete(), goal, null, Today);

        Assert.Equal(15, plan.Weeks.Count);
        Assert.Equal((new DateOnly(2024, 1, 1), TrainingPhase.Base), (plan.Weeks[0].StartDate, plan.Weeks[0].Phase));
        // The fourth week is the first recovery week.
        Assert.True(plan.Weeks[3].RecoveryWeek);
        Assert.All(plan.Weeks.TakeLast(3), week => Assert.Equal(TrainingPhase.Taper, week.Phase));
        Assert.Equal(TimeSpan.FromMinutes(5), plan.GoalPacePerKilometer);
        var race = plan.Weeks[^1].Sessions[^1];
        Assert.Equal((DayOfWeek.Sunday, SessionType.RacePace, 10.0, "5:00 min/km"), (race.Day, race.Type, race.Kilometers, race.Pace));
        // The race week has exactly the athlete's four days, with the race itself last.
        Assert.Equal([4.5, 4.5, 3.0, 10.0], plan.Weeks[^1].Sessions.Select(x => x.Kilometers));

        // A race on a Monday opens a week of its own.
        var monday = new TrainingPlanGenerator().Generate(Athlete(), goal with { RaceDate = new DateOnly(2024, 4, 15) }, null, Today);
        // Sunday 2024-04-14 closes week 15, so Monday 2024-04-15 starts week 16.
        Assert.Equal((16, new DateOnly(2024, 4, 15)), (monday.Weeks.Count, monday.Weeks[^1].StartDate));
    }

    [Theory]
    [InlineData(13, 4, 50)]
    [InlineData(101, 4, 50)]
    [InlineData(40, 2, 50)]
    [InlineData(40, 7, 50)]
    [InlineData(40, 4, 0)]
    public void Plan_refuses_input_outside_its_limits(int age, int days, int goalMinutes)
    {
        var goal = new RaceGoal(new DateOnly(2024, 4, 14), RaceDistance.Km10, TimeSpan.FromMinutes(goalMinutes));

        // Ages 13 and 101, two or seven training days, and a zero goal time all fall outside the
        // accepted range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TrainingPlanGenerator().Generate(Athlete(age: age, days: days), goal, null, Today));
    }

    [Theory]
    [InlineData(180)]
    [InlineData(0)]
    public void Heart_rate_zones_follow_the_reserve_and_share_their_boundaries(int maxHeartRate)
    {
        // A maximum of 0 is unset: 208 - 0.7 * 40 gives the same 180.
        var zones = new HeartRateZoneCalculator().Calculate(Athlete(max: maxHeartRate));

        // The reserve is 180 - 50 = 130. Thus 115 = 50 + 0.5 × 130 and 128 = 50 + 0.6 × 130.
        Assert.Equal([115, 128, 141, 151, 164], zones.Select(x => x.MinBpm));
        // Each zone's maximum equals the next zone's minimum.
        Assert.Equal([128, 141, 151, 164, 174], zones.Select(x => x.MaxBpm));
        // Resting 190 is above the derived maximum of 180, so the reserve would be negative.
        Assert.Throws<ArgumentException>(() => new HeartRateZoneCalculator().Calculate(Athlete(resting: 190, max: 0)));
    }

    [Fact]
    public void Pace_and_distance_are_formatted_for_display()
    {
        Assert.Equal(TimeSpan.FromMinutes(5), PaceCalculator.PerKilometer(TimeSpan.FromMinutes(50), 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => PaceCalculator.PerKilometer(TimeSpan.FromMinutes(50), 0));
        // 299.6 seconds rounds to 5:00 rather than being cut to 4:59.
        Assert.Equal("5:00 min/km", PaceCalculator.Format(TimeSpan.FromSeconds(299.6)));
        // The offsets are seconds around the 5:00 base.
        Assert.Equal("4:50–5:10 min/km", PaceCalculator.FormatRange(TimeSpan.FromMinutes(5), -10, 10));
        Assert.Equal((21.0975, "Halbmarathon (21,1 km)"), (DistanceService.Kilometers(RaceDistance.HalfMarathon), DistanceService.DisplayName(RaceDistance.HalfMarathon)));
        // 9 is not a defined distance, so it is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => DistanceService.Kilometers((RaceDistance)9));
    }
}
