/*
 * Runs whole rides through the app's own navigation. RideAsync starts a training by a given
 * command and picks the simulator on the connection page. It sets cadence 90, pulse 120 and, where
 * the power slider is enabled, 200 W, waits until the ride clock reaches the given seconds, and
 * closes the window, which saves it. Tests then read the saved training from the login database
 * and check its points and figures. They also cover what profiles, continued trainings,
 * recovery-pulse measurement and the back-fills at login store. Profiles and trainings are
 * inserted beforehand with AddProfileAsync and TrainingListTests.AddTrainingAsync.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;

namespace BrinoLin.Core.Tests;

/// <summary>Free and profile training on the ergometer simulator, through the App's own registrations.</summary>
public class TrainingTests
{
    [Fact]
    public async Task Free_training_on_the_simulator_records_follows_hotkeys_and_saves()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        var saved = 0;
        // Counts TrainingSaved events, to prove that closing the window saves exactly once.
        app.Ioc.Resolve<BrinoLinApplication>().TrainingSaved += (_, _) => saved++;

        var home = (HomeViewModel)shell.CurrentPageViewModel;

        var window = await RideAsync(app, () => home.NewFreePracticeCommand.Execute(null), 3, window =>
        {
            window.HandleHotkey(TrainingHotkey.ZoomIn);
            window.HandleHotkey(TrainingHotkey.ValueBarScaleUp);
            window.HandleHotkey(TrainingHotkey.ToggleHelp);
        });

        // ZoomIn changed the live time window for free training to 10 minutes in the settings.
        Assert.Equal(10, app.Settings.LiveTimeWindowFreeMinutes);
        // One ValueBarScaleUp raises the scale from 100 % to 105 %.
        Assert.Equal(105, window.ValueBarScalePercent);
        Assert.True(window.IsHelpOpen);
        Assert.Equal(1, saved);
        var training = await LoadTrainingAsync(app);
        Assert.Equal("Freies Training", training.Description);
        var points = training.TrainingPoints.OrderBy(p => p.Time).ToList();
        Assert.True(points.Count >= 3, $"{points.Count} points");
        // Variances of 1 keep cadence and pulse at exactly the values set.
        Assert.All(points, p => Assert.Equal((90, 120), (p.Cadence, p.ActualPulse)));
        Assert.Equal(points[^1].Distance, training.DistanceDriven);
        Assert.True(points.Zip(points.Skip(1)).All(pair => pair.Second.Distance > pair.First.Distance));
        // Duration is the last point's time, truncated to whole seconds.
        Assert.Equal((int)points[^1].Time, training.Duration);
        Assert.Equal((120m, 200m), (training.AveragePulse, training.AveragePower));
        // Work over the recorded span through the efficiency, in kcal.
        Assert.Equal((int)Math.Round((points[^1].Time - points[0].Time) * 200 / (training.EfficiencyFactor / 100) / 4184), training.Calories);
    }

    [Fact]
    public async Task Power_profile_drives_the_simulator_power_and_a_pulse_profile_records_its_target_pulse()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        // The power steps from 150 to 220 at position 0.04, early in the 4-second ride, so the
        // first and last recorded powers differ.
        var powerId = await AddProfileAsync(app, ProfileType.PowbrinoLinled, (0, 150), (0.04m, 220), (1, 220));
        var pulseId = await AddProfileAsync(app, ProfileType.PulseControlled, (0, 75), (1, 75));
        var user = app.Ioc.Resolve<BrinoLinApplication>().ConnectedUser!;
        (user.MaxPulse, user.StartingPower) = (200, 120);
        var profiles = await ShowProfileAsync(app, shell, powerId);

        await RideAsync(app, () => profiles.StartTrainingCommand.Execute(null), 4);
        profiles = await ShowProfileAsync(app, shell, pulseId);
        var pulseWindow = await RideAsync(app, () => profiles.StartTrainingCommand.Execute(null), 2);

        await using var check = new EcContext(app.Settings.LoginDatabase!);
        var power = await check.Training.Include(t => t.TrainingPoints).SingleAsync(t => t.Profile_id == powerId);
        Assert.Equal("Leistungsprofil (Profil)", power.Description);
        var powers = power.TrainingPoints.OrderBy(p => p.Time).Select(p => p.ActualPower).ToList();
        Assert.Equal(150, powers[0]);
        Assert.Equal(220, powers[^1]);
        var pulse = await check.Training.Include(t => t.TrainingPoints).SingleAsync(t => t.Profile_id == pulseId);
        Assert.All(pulse.TrainingPoints, p => Assert.Equal((150, 120), (p.TargetPulse, p.ActualPower)));
        Assert.Equal(150, pulseWindow.ErgoData!.TargetPulse);
    }

    [Fact]
    public async Task Route_profile_starts_at_the_chosen_distance_and_its_gradient_drives_the_gear_power()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        // The route is flat to 500 m, then climbs 50 m over 1000 m, a 5 % gradient.
        var profileId = await AddProfileAsync(app, ProfileType.Topographic, (0, 100), (500, 100), (1500, 150), (2000, 150));
        var profiles = await ShowProfileAsync(app, shell, profileId);

        profiles.StartTrainingCommand.Execute(null);
        var start = await app.WaitForAsync<ProfileStartViewModel>(s => s.SelectedProfile != null);
        // The start distance is given in km, so 0.6 stores 600 m as the start offset.
        start.StartDistanceValue = 0.6m;
        // Toggling the gear shifter makes the gear power follow the route's gradient.
        var window = await RideAsync(app, () => start.StartCommand.Execute(null), 3, w => w.HandleHotkey(TrainingHotkey.ToggleGearshifter));

        Assert.IsType<FreiesTraining3DWindowViewModel>(window);
        Assert.Equal(5m, window.ErgoData!.Steigung);
        var training = await LoadTrainingAsync(app);
        Assert.Equal(600m, training.StartOffsetMeters);
        var last = training.TrainingPoints.OrderBy(p => p.Time).Last();
        // The elevation is 100 plus 5 % of the distance ridden past 500 m, counted from the 600 m
        // start.
        Assert.Equal(100 + (600 + last.Distance!.Value - 500) * 0.05m, last.Elevation, 1);
        var prefs = app.Ioc.Resolve<Prefs>();
        var climb = ErgometerSpeedCalculator.CalculateBikeGearPowerRaw(1, prefs.GearBasePowerWatt, prefs.GearStepWatt, prefs.GearRealityFactorPercent, 75, (decimal)prefs.Cr, (decimal)prefs.CwA, 5);
        Assert.True(climb > prefs.GearBasePowerWatt);
        // The last recorded power equals the gear-1 climb power, clamped to 25–400 W and rounded
        // to steps of 5.
        Assert.Equal(ErgometerSpeedCalculator.ClampAndRoundPower(climb, 25, 400, 5), last.ActualPower);
    }

    [Fact]
    public async Task Continue_a_training_from_the_list_and_a_route_from_the_detail()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        var free = await TrainingListTests.AddTrainingAsync(app, DateTime.Now.AddHours(-1), null);
        var routeId = await AddProfileAsync(app, ProfileType.Topographic, (0, 100), (2000, 100));
        // The route training starts at 600 m and rides 10 m, so continuing it begins at 610 m.
        var route = await TrainingListTests.AddTrainingAsync(app, DateTime.Now.AddHours(-2), ProfileType.Topographic, routeId, 600);
        await using (var setup = new EcContext(app.Settings.LoginDatabase!))
            await setup.Training.Where(t => t.Id == free).ExecuteUpdateAsync(t => t.SetProperty(x => x.Calories, 100));
        shell.ShowTrainingSessionsCommand.Execute(null);
        var list = (TrainingSessionsViewModel)(await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is TrainingSessionsViewModel)).CurrentPageViewModel;
        list.UpdateSelection([list.Trainings.Single(t => t.Id == free)]);

        var ride = await RideAsync(app, () => list.ContinueTrainingCommand.Execute(null), 4);
        Assert.True(ride.ErgoData!.Calories >= 100, "the shown calories go on from the stored ones");
        list.UpdateSelection([list.Trainings.Single(t => t.Id == route)]);
        list.ShowDetailCommand.Execute(null);
        var detail = (TrainingDetailViewModel)(await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is TrainingDetailViewModel { Training: not null })).CurrentPageViewModel;
        detail.ContinueOnProfileCommand.Execute(null);
        var start = await app.WaitForAsync<ProfileStartViewModel>(s => s.SelectedProfile != null);
        Assert.Equal(610m, start.StartDistanceMeters);
        await RideAsync(app, () => start.StartCommand.Execute(null), 2);

        await using var context = new EcContext(app.Settings.LoginDatabase!);
        var continued = await context.Training.Include(t => t.TrainingPoints).SingleAsync(t => t.Id == free);
        // Points after the stored end at 2 s are the ones the continued ride added.
        var added = continued.TrainingPoints.Where(p => p.Time > 2).ToList();
        Assert.NotEmpty(added);
        Assert.True(added.All(p => p.Distance > 10), "the distance goes on from the stored end");
        Assert.Equal((int)added.Max(p => p.Time), continued.Duration);
        // Continuing the route created a new training instead of extending the stored one.
        var again = await context.Training.SingleAsync(t => t.Id != free && t.Id != route);
        Assert.Equal((routeId, 610m), (again.Profile_id, again.StartOffsetMeters));
    }

    [Fact]
    public async Task Recovery_pulse_window_opens_when_pedalling_stops_and_closes_when_it_resumes()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        var prefs = app.Ioc.Resolve<Prefs>();
        // Recovery-pulse measurement must be switched on and saved before the ride starts.
        prefs.RecoveryPulseMeasurement = true;
        prefs.SaveChanges();

        var window = await RideAsync(app, () => shell.NewFreePracticeCommand.Execute(null), 2, async window =>
        {
            await app.WaitForAsync<FreiesTrainingWindowViewModel>(w => w.ErgoData != null);
            // Stopping the pedals opens the recovery window.
            window.SimulatorViewModel.Cadence = 0;
            var recovery = await app.WaitForAsync<RecoveryPulseWindowViewModel>(r => r.CurrentPulse > 0);
            Assert.True(window.RecoveryMeasurementInProgress);
            // The measurement starts from the pulse of 120, with a countdown starting at 1:00.
            Assert.Equal((120, "1:00"), (recovery.StartingPulse, recovery.TimeRemainingText[..4]));
            // Resuming pedalling ends the measurement.
            window.SimulatorViewModel.Cadence = 90;
            await app.WaitForAsync<FreiesTrainingWindowViewModel>(w => !w.RecoveryMeasurementInProgress);
        });

        Assert.False(window.RecoveryMeasurementInProgress);
    }

    [Fact]
    public async Task Back_fills_add_the_training_load_and_the_route_coordinates_at_login()
    {
        using var app = new CoreApp();
        await app.LoginAsync("training.db", "erik");
        var routeId = await AddProfileAsync(app, ProfileType.Topographic, (0, 100), (2000, 100));
        await using (var context = new EcContext(app.Settings.LoginDatabase!))
        {
            var points = await context.ProfilePoint.Where(p => p.Profile_id == routeId).OrderBy(p => p.Position).ToListAsync();
            (points[0].Latitude, points[0].Longitude, points[1].Latitude, points[1].Longitude) = (50m, 8m, 50.02m, 8.04m);
            await context.SaveChangesAsync();
        }
        // A start offset of 990 puts the two points at 990 m and 1000 m of the 2000 m route. That
        // gives 50 + 0.02 × 0.495 = 50.0099 and 8 + 0.04 × 0.495 = 8.0198, then 50.01 and 8.02
        // halfway.
        var route = await TrainingListTests.AddTrainingAsync(app, DateTime.Now, ProfileType.Topographic, routeId, 990);
        var prefs = app.Ioc.Resolve<Prefs>();
        (prefs.LatLonBackfillDone, prefs.TrainingLoadBackfillDone) = (false, false);
        prefs.SaveChanges();
        await using (var context = new EcContext(app.Settings.LoginDatabase!))
            await context.Training.ExecuteUpdateAsync(t => t.SetProperty(x => x.MaxPulseAtRecording, 150));

        (await app.WaitForAsync<ShellViewModel>()).ReconnectCommand.Execute(null);
        await app.WaitForAsync<SplashScreenViewModel>(s => s.IsReconnect && !s.IsMigrating);

        await using var check = new EcContext(app.Settings.LoginDatabase!);
        var training = await check.Training.Include(t => t.TrainingPoints).SingleAsync(t => t.Id == route);
        // 2 s at pulse 110 of 150 (zone 3) give 2/60 × 3 = 0.1.
        Assert.Equal(0.1m, training.TrainingLoad);
        Assert.Equal([(50.0099m, 8.0198m), (50.01m, 8.02m)], training.TrainingPoints.OrderBy(p => p.Time).Select(p => (p.Latitude!.Value, p.Longitude!.Value)));
    }

    /// <summary>
    /// Starts a training, continues with the simulator at 200 W, 90/min and pulse 120 without
    /// jitter, rides the given seconds and closes the window, which saves the training.
    /// </summary>
    internal static Task<FreiesTrainingWindowViewModel> RideAsync(CoreApp app, Action start, int seconds, Action<FreiesTrainingWindowViewModel> during) =>
        RideAsync(app, start, seconds, window => { during(window); return Task.CompletedTask; });

    /// <summary>
    /// The during callback runs after the simulator values are set and before the wait for the ride
    /// time, so it can act on a running ride.
    /// </summary>
    internal static async Task<FreiesTrainingWindowViewModel> RideAsync(CoreApp app, Action start, int seconds, Func<FreiesTrainingWindowViewModel, Task>? during = null)
    {
        start();
        (await app.WaitForAsync<ConnectToErgometerViewModel>()).ContinueWithSimulatorCommand.Execute(null);
        var window = await app.WaitForAsync<FreiesTrainingWindowViewModel>(w => w.ShowSimulator);
        var simulator = window.SimulatorViewModel;
        (simulator.CadenceVariance, simulator.PulseVariance, simulator.Cadence, simulator.Pulse) = (1, 1, 90, 120);
        // The power can only be set while the slider is enabled, which profile rides can turn off.
        if (simulator.PowerSliderEnabled) simulator.Power = 200;
        if (during != null) await during(window);
        // The ride's own clock decides when enough seconds have passed.
        await app.WaitForAsync<FreiesTrainingWindowViewModel>(w => w.ErgoData?.Time.TotalSeconds >= seconds);
        // Closing the window is what saves the training.
        await app.Navigation.Close(window);
        return window;
    }

    internal static async Task<Training> LoadTrainingAsync(CoreApp app)
    {
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        // SingleAsync expects the ride to be the only training in the database.
        return await context.Training.Include(t => t.TrainingPoints).SingleAsync();
    }

    internal static async Task<int> AddProfileAsync(CoreApp app, ProfileType type, params (decimal Position, decimal Height)[] points)
    {
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        var profile = new Profile
        {
            Name = "Profil",
            ProfileType = type,
            ProfilePoints = points.Select(p => new ProfilePoint { Position = p.Position, Height = p.Height, ShowHeight = true }).ToList()
        };
        context.Profile.Add(profile);
        await context.SaveChangesAsync();
        return profile.Id;
    }

    private static async Task<ProfileViewModel> ShowProfileAsync(CoreApp app, ShellViewModel shell, int profileId)
    {
        shell.ShowProfilesCommand.Execute(null);
        // Waits until the profile tree has loaded the new profile, not just until the page is
        // shown.
        await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is ProfileViewModel p && Flatten(p.RootNode).Any(n => n.Profile?.Id == profileId));
        var profiles = (ProfileViewModel)shell.CurrentPageViewModel;
        profiles.SelectedNode = Flatten(profiles.RootNode).Single(n => n.Profile?.Id == profileId);
        return profiles;
    }

    /// <summary>
    /// Yields a node before its descendants, so Single and Any see the whole tree.
    /// </summary>
    private static IEnumerable<ProfileTreeNode> Flatten(ProfileTreeNode node) => node.Children.SelectMany(Flatten).Prepend(node);
}
