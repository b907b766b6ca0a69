/*
 * Drives the training list and the training detail view models against trainings written straight
 * into the login database by AddTrainingAsync. Each training has two points, 2 s and 10 m apart.
 * The list test checks that the filter, grouping, hidden columns and column order are written to
 * the app settings; it then builds a power profile from one training and deletes it. The detail
 * test pages between trainings and saves a note. The export test feeds file paths through the
 * dialog queue and reads each written file back, the FIT file through the FIT SDK decoder.
 */
using System.Xml.Linq;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Dynastream.Fit;
using File = System.IO.File;
using Microsoft.EntityFrameworkCore;

namespace BrinoLin.Core.Tests;

/// <summary>The training list, the training detail and the exports, on trainings stored beforehand.</summary>
public class TrainingListTests
{
    [Fact]
    public async Task List_filters_groups_keeps_columns_deletes_and_creates_a_power_profile()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        // Three trainings are added: a free one today, a power-profile one yesterday, and a free
        // one two years ago.
        var today = await AddTrainingAsync(app, System.DateTime.Now, null);
        await AddTrainingAsync(app, System.DateTime.Now.AddDays(-1), ProfileType.PowbrinoLinled);
        await AddTrainingAsync(app, System.DateTime.Now.AddYears(-2), null);
        var list = await ShowListAsync(app, shell);
        Assert.Equal(3, list.Trainings.Count);

        // The 30-day period drops the two-year-old training, and unchecking the free type drops
        // today's, leaving only the profile training.
        list.Period = TrainingPeriod.Last30Days;
        list.TypeFilters.Single(f => f.Key == TrainingSessionsViewModel.FreeTypeKey).IsChecked = false;
        list.GroupMode = TrainingGroupMode.Type;
        list["AvgPulse"].IsVisible = false;
        list.SaveColumnOrder(["AvgPower", "AvgPulse"]);

        Assert.Equal(ProfileType.PowbrinoLinled, Assert.Single(list.Trainings).ProfileType);
        Assert.True(list.IsFilterActive);
        // One of three shown; the duration of 2 s shows as 0:00 h.
        Assert.Matches(@"^1 \D+ 3 \D+ · .+ km · 0:00 h", list.Summary);
        Assert.Equal(("Last30Days", "FREE", "Type"), (app.Settings.TrainingFilterPeriod, app.Settings.HiddenTrainingTypes, app.Settings.TrainingGroupMode));
        Assert.Contains("AvgPulse", app.Settings.HiddenTrainingColumns!.Split(','));
        Assert.Equal(["AvgPower", "AvgPulse"], list.SavedColumnOrder);

        list.ResetFilterCommand.Execute(null);
        Assert.Equal(3, list.Trainings.Count);
        Assert.False(list.IsFilterActive);

        // The power profile is built from the selected training alone, which then navigates to the
        // profile page.
        list.UpdateSelection([list.Trainings.Single(t => t.Id == today)]);
        list.CreatePowerProfileCommand.Execute(null);
        await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is ProfileViewModel);
        // The list is shown again, because the profile page replaced it.
        list = await ShowListAsync(app, shell);
        list.UpdateSelection([list.Trainings.Single(t => t.Id == today)]);
        list.DeleteCommand.Execute(null);

        Assert.Equal(2, list.Trainings.Count);
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        Assert.False(await context.Training.AnyAsync(t => t.Id == today));
        var profile = await context.Profile.Include(p => p.ProfilePoints).SingleAsync();
        Assert.Equal(("Neues Profil", ProfileType.PowbrinoLinled), (profile.Name, profile.ProfileType));
        // The profile has a point at 250, the power of the training's second point.
        Assert.Contains(profile.ProfilePoints, p => p.Height == 250);
    }

    [Fact]
    public async Task Detail_moves_between_trainings_saves_its_note_and_scales_by_time()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        var older = await AddTrainingAsync(app, System.DateTime.Now.AddDays(-1), null);
        var newer = await AddTrainingAsync(app, System.DateTime.Now, null);
        await using (var setup = new EcContext(app.Settings.LoginDatabase!))
            await setup.Training.ExecuteUpdateAsync(t => t.SetProperty(x => x.MaxPulseAtRecording, 150));
        var list = await ShowListAsync(app, shell);
        list.UpdateSelection([list.Trainings.Single(t => t.Id == newer)]);

        list.ShowDetailCommand.Execute(null);
        var detail = await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is TrainingDetailViewModel { Training: not null })
            .ContinueWith(s => (TrainingDetailViewModel)s.Result.CurrentPageViewModel);
        // The newer training is opened first, so there is no previous one.
        Assert.False(detail.PreviousCommand.CanExecute(null));
        Assert.True(detail.HasPowerData);
        Assert.NotEmpty(detail.Model.Series);
        Assert.Contains(detail.Tiles, tile => tile.ColorKey == "Power" && tile.Value == "250");
        // Pulse 110 of 150 lies in zone 3 for the whole time.
        Assert.Equal([$"{0.0:P1}", $"{0.0:P1}", $"{1.0:P1}", $"{0.0:P1}", $"{0.0:P1}"], detail.ZoneLegend.Select(z => z.Percent));
        // Both changes are made before leaving: the scale setting goes to app settings, and the
        // note is saved to the training left behind.
        detail.ScaleByTime = true;
        detail.Notiz = "locker";
        detail.NextCommand.Execute(null);
        // Next leads to the older training, which the pattern matches by id.
        var next = await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is TrainingDetailViewModel { Training.Id: var id } && id == older)
            .ContinueWith(s => (TrainingDetailViewModel)s.Result.CurrentPageViewModel);
        next.BackCommand.Execute(null);

        await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is TrainingSessionsViewModel);
        Assert.True(app.Settings.TrainingDetailScaleByTime);
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        Assert.Equal("locker", (await context.Training.SingleAsync(t => t.Id == newer)).Notiz);
    }

    [Fact]
    public async Task Exports_of_a_two_point_training_read_back()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("training.db", "erik");
        // A fixed start makes the HRM date line predictable.
        await AddTrainingAsync(app, new System.DateTime(2026, 3, 1, 10, 0, 0), null);
        var list = await ShowListAsync(app, shell);
        list.UpdateSelection(list.Trainings);
        foreach (var (command, file) in new[] { (list.ExportHrmCommand, "t.hrm"), (list.ExportCsvCommand, "t.csv"), (list.ExportTcxCommand, "t.tcx"), (list.ExportCsvAllCommand, "all.csv") })
        {
            // Each save dialog takes the next queued path, so enqueuing right before each command
            // pairs every export with its own file.
            app.Dialogs.Files.Enqueue(app.PathOf(file));
            command.Execute(null);
        }
        list.ShowDetailCommand.Execute(null);
        var detail = await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is TrainingDetailViewModel { Training: not null })
            .ContinueWith(s => (TrainingDetailViewModel)s.Result.CurrentPageViewModel);
        app.Dialogs.Files.Enqueue(app.PathOf("t.fit"));
        // The FIT export is run from the detail, not the list.
        detail.ExportFitCommand.Execute(null);

        // Whole seconds: pulse, cadence and power hold the earlier point, distance runs on.
        Assert.Equal(["Sekunden;Puls;Trittfrequenz;Leistung", "0;100;80;150", "1;100;80;150", "2;110;90;250"], File.ReadAllLines(app.PathOf("t.csv")));
        var hrm = File.ReadAllLines(app.PathOf("t.hrm"));
        Assert.Contains("Date=20260301", hrm);
        // Three data rows, for seconds 0, 1 and 2, follow the [HRData] marker.
        Assert.Equal(["100\t0\t80\t0\t150", "100\t180\t80\t0\t150", "110\t180\t90\t0\t250"], hrm[(Array.IndexOf(hrm, "[HRData]") + 1)..]);
        XNamespace ns = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2";
        var tcx = XDocument.Load(app.PathOf("t.tcx"));
        Assert.Equal(["100", "110"], tcx.Descendants(ns + "HeartRateBpm").Select(e => e.Value));
        // The single lap covers the 10 m of the training.
        Assert.Equal("10", tcx.Descendants(ns + "Lap").Single().Element(ns + "DistanceMeters")!.Value);
        // Watts is matched by local name, as it sits outside the main TCX namespace.
        Assert.Equal(["150", "250"], tcx.Descendants().Where(e => e.Name.LocalName == "Watts").Select(e => e.Value));
        var all = File.ReadAllLines(app.PathOf("all.csv"));
        // A header row and one row for the single training.
        Assert.Equal(2, all.Length);
        // Start, end, duration, km, then the averages of pulse, cadence and power (current culture).
        Assert.Equal(["", "00:00:02", 0.01m.ToString(), "110", "90", "250"], all[1].Split(';')[1..7]);

        var listener = new FitListener();
        var decode = new Decode();
        decode.MesgEvent += listener.OnMesg;
        using (var fit = File.OpenRead(app.PathOf("t.fit")))
        {
            // The file's integrity is checked before its messages are decoded into the listener.
            Assert.True(decode.CheckIntegrity(fit));
            decode.Read(fit);
        }
        var records = listener.FitMessages.RecordMesgs;
        Assert.Equal([100, 100, 110], records.Select(r => (int)r.GetHeartRate()!.Value));
        // Records at seconds 0, 1 and 2; the distance is interpolated to 5 m halfway through the
        // 10 m.
        Assert.Equal([0f, 5f, 10f], records.Select(r => r.GetDistance()!.Value));
        var session = Assert.Single(listener.FitMessages.SessionMesgs);
        // One cycling session, 10 m long, with an average heart rate of 110.
        Assert.Equal((10f, (byte)110, Sport.Cycling), (session.GetTotalDistance()!.Value, session.GetAvgHeartRate()!.Value, session.GetSport()!.Value));
    }

    private static async Task<TrainingSessionsViewModel> ShowListAsync(CoreApp app, ShellViewModel shell)
    {
        shell.ShowTrainingSessionsCommand.Execute(null);
        await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is TrainingSessionsViewModel);
        // The cast is safe because the wait above ensures the list is the current page.
        return (TrainingSessionsViewModel)shell.CurrentPageViewModel;
    }

    /// <summary>Stores a training of two points, 0 s and 2 s, 10 m apart, with its figures recalculated.</summary>
    internal static async Task<int> AddTrainingAsync(CoreApp app, System.DateTime start, ProfileType? type, int? profileId = null, decimal? startOffset = null)
    {
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        var training = new Training
        {
            Start = start,
            Description = "Training",
            User_id = (await context.User.SingleAsync()).Id,
            ProfileType = type == null ? null : (string)type,
            Profile_id = profileId,
            StartOffsetMeters = startOffset,
            EfficiencyFactor = 25,
            DistanceDriven = 10,
            TrainingPoints =
            [
                new TrainingPoint { Time = 0, ActualPulse = 100, Cadence = 80, ActualPower = 150, Distance = 0, Speed = 5 },
                new TrainingPoint { Time = 2, ActualPulse = 110, Cadence = 90, ActualPower = 250, Distance = 10, Speed = 5 },
            ],
            RecoveryPulses = [],
        };
        // The derived figures are computed from the two points before the row is added, so they
        // are saved with it.
        training.RecalculateRedundantValues(false);
        context.Training.Add(training);
        await context.SaveChangesAsync();
        return training.Id;
    }
}
