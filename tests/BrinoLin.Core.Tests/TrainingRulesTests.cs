/*
 * Checks the pure calculations behind training, using fixed numbers. ErgometerSpeedCalculator
 * gives the steady speed, the speed step by step, and the gear power. Profile gives its targets by
 * position, intensity and FTP, and ProfileLookup gives the gradient and height of a route.
 * PulseProfileControl lowers power above a pulse target, TrainingLoadCalculator gives zone
 * seconds, load and focus, and TrainingPointInterpolation resamples points to whole seconds.
 * Profile builds throwaway profiles.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using BrinoLin.Selections;

namespace BrinoLin.Core.Tests;

/// <summary>The rules that training rests on: speed, profile targets, pulse control, zones and load, interpolation.</summary>
public class TrainingRulesTests
{
    /// <summary>
    /// The rolling-resistance and drag-area coefficients shared by every speed and gear-power call
    /// below.
    /// </summary>
    private const decimal Cr = 0.005m, CwA = 0.4m;

    [Fact]
    public void Speed_rises_to_the_steady_speed_of_the_power_and_a_climb_lowers_it()
    {
        var flat = ErgometerSpeedCalculator.CalculateBikeSpeed(200, 75, Cr, CwA, 0);
        var climb = ErgometerSpeedCalculator.CalculateBikeSpeed(200, 75, Cr, CwA, 5);
        var descent = ErgometerSpeedCalculator.CalculateBikeSpeed(200, 75, Cr, CwA, -5);
        Assert.InRange(flat, 8.5m, 9m);
        Assert.True(climb < flat && flat < descent);

        // Speed is stepped one second at a time from standstill; it must never fall and must end
        // within 1 % of the steady speed.
        var speeds = new List<decimal> { 0 };
        for (var second = 0; second < 60; second++)
            speeds.Add(ErgometerSpeedCalculator.CalculateNextBikeSpeed(200, 90, speeds[^1], 75, Cr, CwA, 0));
        Assert.True(speeds.Zip(speeds.Skip(1)).All(pair => pair.Second >= pair.First));
        Assert.InRange(speeds[^1], flat * 0.99m, flat);
        // Without cadence the bike rolls out and stops, never below zero.
        var rolling = new List<decimal> { 1 };
        for (var second = 0; second < 20; second++)
            rolling.Add(ErgometerSpeedCalculator.CalculateNextBikeSpeed(0, 0, rolling[^1], 75, Cr, CwA, 0));
        Assert.True(rolling[1] < 1m);
        Assert.Equal(0m, rolling[^1]);
    }

    [Fact]
    public void Gear_power_grows_on_a_climb_only_and_is_rounded_into_the_device_range()
    {
        var flat = ErgometerSpeedCalculator.CalculateBikeGearPowerRaw(3, 100, 20, 50, 75, Cr, CwA, 0);
        var climb = ErgometerSpeedCalculator.CalculateBikeGearPowerRaw(3, 100, 20, 50, 75, Cr, CwA, 5);
        // With these settings the raw gear power on the flat is 140.
        Assert.Equal(140.0, (double)flat, 3);
        Assert.True(climb > flat);
        // A descent does not lower the gear power below the flat value.
        Assert.Equal(140m, ErgometerSpeedCalculator.CalculateBikeGearPowerRaw(3, 100, 20, 50, 75, Cr, CwA, -5));
        // 137 rounds to the step of 5, giving 135; a maximum of 130 clamps it to 130.
        Assert.Equal((135, 130, 0), (ErgometerSpeedCalculator.ClampAndRoundPower(137, 25, 400, 5), ErgometerSpeedCalculator.ClampAndRoundPower(137, 25, 130, 5),
            ErgometerSpeedCalculator.CalculateBikeGearPower(3, 0, 100, 20, 50, 60, 5, 75, Cr, CwA, 0, 25, 400, 5).power));
    }

    [Fact]
    public void Profile_targets_follow_the_step_the_intensity_and_the_ftp()
    {
        var user = new User { Ftp = 250, MaxPulse = 200 };
        var power = Profile(ProfileType.PowbrinoLinled, (0, 100), (10, 202), (20, 202));
        // Height 100 holds until just before position 10; the 202 at 10 comes out as 200.
        Assert.Equal((100m, 100m, 200m), (power.GivenPowerAt(0, user), power.GivenPowerAt(9.9m, user), power.GivenPowerAt(10, user)));
        power.IncreaseHeight();
        // One IncreaseHeight raises 100 to 105.
        Assert.Equal(105m, power.GivenPowerAt(0, user));
        power.IsRelative = true;
        power.ResetHeight();
        // When relative, a reset height of 100 means 100 % of the FTP of 250, which gives 250.
        Assert.Equal(250m, power.GivenPowerAt(0, user));
        // A relative target needs an FTP, so a user without one throws.
        Assert.Throws<InvalidOperationException>(() => power.GivenPowerAt(0, new User()));
        // A pulse height of 75 is 75 % of the maximum pulse of 200, which gives 150.
        Assert.Equal(150m, Profile(ProfileType.PulseControlled, (0, 75), (5, 75)).GivenPulseAt(1, user));

        var route = new ProfileLookup(Profile(ProfileType.Topographic, (0, 100), (1000, 150), (2000, 150)));
        // A rise of 50 m over 1000 m is a 5 % gradient, the flat part is 0 %, and halfway up the
        // height is 125.
        Assert.Equal((5m, 0m, 125m), (route.Steigung(500), route.Steigung(1500), route.HeightAt(500)));
    }

    [Fact]
    public void Profile_from_a_training_ends_at_its_rounded_length_and_a_drawn_pulse_target_takes_the_calculated_maximum()
    {
        // 100 s at 200 W round to 2 minutes, where the last step ends.
        var training = new Training { Duration = 100, TrainingPoints = new[] { 0m, 50m, 100m }.Select(t => new TrainingPoint { Time = t, ActualPower = 200 }).ToList() };
        Assert.Equal([(0m, 200m), (2m, 200m)], BrinoLin.Model.Profile.CreateNewPowerProfile(training).ProfilePoints.Select(p => (p.Position, p.Height)));

        // 40 years and 80 kg give a calculated maximum of 185.
        var user = new User { Sex = Sex.Male, DateOfBirth = DateTime.Today.AddYears(-40).AddDays(-1), Weight = 80 };
        Assert.Equal(0.75 * 185, Profile(ProfileType.PulseControlled, (0, 75), (5, 75)).GetDrawingPoints(user)[0].Y, 6);
    }

    [Fact]
    public void Pulse_control_lowers_the_power_when_the_pulse_is_above_its_target()
    {
        // With AdjustInterval at 0, every call may adjust the power.
        var control = new PulseProfileControl(200) { AdjustInterval = 0 };
        // A pulse of 0 leaves the power unchanged.
        Assert.Equal(200m, control.AdjustPower(200, 0, 150));
        // The first reading above the target still returns 200; only the next one lowers the
        // power.
        Assert.Equal(200m, control.AdjustPower(200, 165, 150));
        // 10 % above the target gives 90 % of the power; the rise since the last reading is taken off too.
        Assert.Equal(180m, control.AdjustPower(200, 165, 150));
        // 20 % above at 180 W gives 144 W, less 15/150 of 180 W for the rise of 15.
        Assert.Equal(126m, control.AdjustPower(180, 180, 150));
    }

    [Fact]
    public void Zones_load_and_focus_of_a_training()
    {
        // 10 min at 120 (zone 2 of 190) after a start point, then 10 min at 175 (zone 5).
        var points = new[] { Point(0, 100), Point(600, 120), Point(1200, 175), Point(1260, 0) };
        // With a maximum of 190, the last point at 1260 only ends the span; the 60 s before it, at
        // 175, count in no zone.
        var analysis = TrainingLoadCalculator.Analyze(points, 190);
        Assert.Equal([0, 600, 0, 0, 600], analysis.ZoneSeconds);
        // Load is minutes times zone number: 10 × 2 + 10 × 5 = 70.
        Assert.Equal(10 * 2 + 10 * 5, analysis.Load);
        Assert.Equal(TrainingFocus.Interval, analysis.Focus);
        Assert.Equal(TrainingFocus.Recovering, TrainingLoadCalculator.DetermineFocus([700, 100, 100, 0, 0]));
        Assert.Equal(TrainingFocus.Basis, TrainingLoadCalculator.DetermineFocus([100, 400, 400, 100, 0]));
        Assert.Equal(TrainingFocus.Undefined, TrainingLoadCalculator.DetermineFocus([0, 500, 0, 0, 0]));

        var training = new Training { MaxPulseAtRecording = 190, TrainingPoints = points };
        // Update writes the load and focus computed from the training's own points and maximum
        // pulse.
        TrainingLoadCalculator.Update(training, null);
        Assert.Equal(((decimal?)70m, (TrainingFocus?)TrainingFocus.Interval), (training.TrainingLoad, training.TrainingFocus));
    }

    [Fact]
    public void Whole_seconds_hold_pulse_cadence_and_power_and_interpolate_distance()
    {
        var points = TrainingPointInterpolation.ToWholeSeconds(
        [
            new TrainingPoint { Time = 0.5m, ActualPulse = 100, Cadence = 80, ActualPower = 150, Distance = 0, Speed = 4, Elevation = 10 },
            new TrainingPoint { Time = 2.5m, ActualPulse = 110, Cadence = 90, ActualPower = 250, Distance = 20, Speed = 8, Elevation = 20 },
        ]).ToList();

        Assert.Equal([1m, 2m, 3m], points.Select(p => p.Time));
        Assert.Equal([150, 150, 250], points.Select(p => p.ActualPower));
        // Distance runs linearly from 0 to 20 between 0.5 s and 2.5 s, giving 5 and 15; second 3
        // lies past the last point and keeps 20.
        Assert.Equal([5m, 15m, 20m], points.Select(p => p.Distance!.Value));
        // Speed is interpolated the same way from 4 to 8, giving 5 and 7; past the end it keeps 8.
        Assert.Equal([5m, 7m, 8m], points.Select(p => p.Speed));
        Assert.Equal(12.5m, TrainingPointInterpolation.ValueAt(0.5m, 10, 2.5m, 20, 1m));
    }

    private static TrainingPoint Point(decimal time, int pulse) => new() { Time = time, ActualPulse = pulse };

    private static Profile Profile(ProfileType type, params (decimal Position, decimal Height)[] points) => new()
    {
        ProfileType = type,
        ProfilePoints = points.Select(p => new ProfilePoint { Position = p.Position, Height = p.Height }).ToList()
    };
}
