/*
 * Tests drive users and training profiles through the Shell's page view models, using the database
 * that CoreApp's login creates for the test. They cover saving, cancelling and deleting users, the
 * rule against deleting a user with trainings, profile folder trees, editing points, and switching
 * between absolute and relative power. Two plain calculations are also tested:
 * Profile.GivenPowerAt and PulseProfileControl.AdjustPower. Each test opens its own EcContext on
 * app.Settings.LoginDatabase, apart from the view models, to seed rows before a page loads or to
 * check what a command stored. Commands finish asynchronously, so the Shell helper polls for each
 * expected state.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;

namespace BrinoLin.Core.Tests;

/// <summary>Users and training profiles through the Shell's pages.</summary>
public class UsersProfilesTests
{
    [Fact]
    public async Task Users_new_edit_save_cancel_delete_and_calculated_max_pulse()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("daten.db", "anna", "Anna");
        // Seeds one training with 600 points at pulse 150 for the only user. Single() requires
        // that login created exactly one user. The context is disposed before the users page
        // opens, so the page reads the stored row.
        await using (var context = new EcContext(app.Settings.LoginDatabase!))
        {
            context.Training.Add(new Training
            {
                User_id = context.User.Single().Id, Start = DateTime.Now, ProfileType = "", Description = "", Notiz = "",
                TrainingPoints = Enumerable.Range(0, 600).Select(s => new TrainingPoint { Time = s, ActualPulse = 150 }).ToList()
            });
            await context.SaveChangesAsync();
        }
        var users = await Shell.ShowAsync<UsersViewModel>(shell, shell.ShowUsersCommand);
        var anna = users.SelectedUser;
        // The delete command is disabled for anna from the start.
        Assert.False(users.DeleteCommand.CanExecute(null));

        (anna.DateOfBirth, anna.Weight, anna.Sex) = (DateTime.Today.AddYears(-40), 80, Sex.Female);
        // The tuple above edits the model directly. Passing the selection through null and back
        // makes the view model take anna up again as a new selection before the calculated maximum
        // pulse is applied.
        users.SelectedUser = null;
        users.SelectedUser = anna;
        users.ApplyCalculatedMaxPulseCommand.Execute(null);
        // 181 is the expected result for the profile set above. The command overwrites MaxPulse.
        Assert.Equal(181, anna.MaxPulse);
        anna.Ftp = 250;
        anna.RestingPulse = 50;
        // RefreshDirty recomputes the dirty state on request and returns it, so direct model edits
        // count only after this call.
        Assert.True(users.RefreshDirty());
        users.SaveCommand.Execute(null);
        // Saving runs asynchronously. The test therefore polls until IsDirty clears, with a
        // timeout of about 20 seconds.
        await Shell.UntilAsync(() => !users.IsDirty);
        await using (var context = new EcContext(app.Settings.LoginDatabase!))
        {
            var training = await context.Training.SingleAsync();
            // Saving the user also writes the current maximum pulse, resting pulse and FTP onto
            // the existing training and gives it a training load. The 600 seeded points at pulse
            // 150 are there for that calculation.
            Assert.Equal((anna.MaxPulse, 50, 250), (training.MaxPulseAtRecording, training.RestingPulseAtRecording, training.FtpAtRecording));
            Assert.NotNull(training.TrainingLoad);
        }
        // The application's connected user object also carries the saved FTP.
        Assert.Equal(250, app.Ioc.Resolve<BrinoLinApplication>().ConnectedUser.Ftp);

        anna.FirstName = "Änne";
        users.RefreshDirty();
        // Cancel reloads the stored values, so the unsaved first name reverts to the stored name.
        users.CancelCommand.Execute(null);
        await Shell.UntilAsync(() => !users.IsDirty);
        Assert.Equal("Anna", anna.FirstName);

        users.NewUserCommand.Execute(null);
        // The new user appears asynchronously, is selected, and carries the default UserID checked
        // below.
        await Shell.UntilAsync(() => users.Users.Count == 2);
        Assert.Equal("Neuer Benutzer", users.SelectedUser.UserID);
        Assert.True(users.DeleteCommand.CanExecute(null));
        users.DeleteCommand.Execute(null);
        await Shell.UntilAsync(() => users.Users.Count == 1);
        // Only anna is left in the database, whether the new user had been stored and removed or
        // never stored.
        await using (var context = new EcContext(app.Settings.LoginDatabase!))
            Assert.Equal("anna", (await context.User.SingleAsync()).UserID);
    }

    [Fact]
    public async Task A_user_with_trainings_is_not_deleted()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("daten.db", "anna", "Anna");
        await using (var context = new EcContext(app.Settings.LoginDatabase!))
        {
            // EF Core inserts the new user "bernd" through the navigation property together with
            // his training.
            context.Training.Add(new Training { User = new User { UserID = "bernd" }, Start = DateTime.Now, ProfileType = "", Description = "", Notiz = "" });
            await context.SaveChangesAsync();
        }
        var users = await Shell.ShowAsync<UsersViewModel>(shell, shell.ShowUsersCommand);
        users.SelectedUser = users.Users.Single(u => u.UserID == "bernd");

        // Here the command runs, but it refuses to delete. It shows one message, formatted from
        // the text source with the selected user, and app.Dialogs records that message.
        users.DeleteCommand.Execute(null);

        Assert.Equal(users.TextSource.GetText("UserHasTrainingsMessage", users.SelectedUser), app.Dialogs.Shown.Single());
        await using var check = new EcContext(app.Settings.LoginDatabase!);
        // Both users remain in the database: anna and bernd.
        Assert.Equal(2, check.User.Count());
    }

    [Fact]
    public async Task Test_user_list_adds_an_unsaved_user()
    {
        using var app = new CoreApp();
        await app.LoginAsync("daten.db", "anna", "Anna");
        var list = app.Ioc.IoCConstruct<TestUserListViewModel>();
        // Initialize loads the stored users and must run before AddUser, so the new entry comes
        // second.
        await list.Initialize();

        list.AddUser.Execute(null);

        // The added user is unsaved, with a null UserID and the last name "Wurst".
        Assert.Equal(["anna", null], list.Users.Select(u => u.UserID));
        Assert.Equal("Wurst", list.Users[1].LastName);
    }

    [Fact]
    public async Task Profiles_folder_tree_points_power_mode_and_plot()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("daten.db", "anna", "Anna");
        // FTP 200 is set before the page opens. Every later conversion between watts and percent
        // divides by it.
        app.Ioc.Resolve<BrinoLinApplication>().ConnectedUser.Ftp = 200;
        var profiles = await Shell.ShowAsync<ProfileViewModel>(shell, shell.ShowProfilesCommand);

        profiles.NewFolderCommand.Execute(null);
        var folder = profiles.SelectedNode;
        // The new power profile goes under the selected node, which is the folder just created.
        profiles.NewPowerProfileCommand.Execute(null);
        var power = profiles.SelectedNode;
        Assert.Same(folder, power.Parent);
        Assert.True(profiles.IsPowerAbsolute);
        profiles.AddPointCommand.Execute(null);
        profiles.AddPointCommand.Execute(null);
        // The first added point keeps its default height of 25, and the second is set to 200.
        profiles.SelectedPoint.Height = 200;
        profiles.SavePointsCommand.Execute(null);
        await Shell.UntilAsync(() => !profiles.IsDirty);
        var curve = profiles.Model.Series.OfType<ProfileAreaSeries>().Single();
        // The plot's single area series has only these two heights among its Y values.
        Assert.Equal([25d, 200d], curve.Points.Select(p => p.Y).Distinct());

        profiles.AddPointCommand.Execute(null);
        profiles.DeletePointCommand.Execute(null);
        profiles.SelectedPoint.Height = 150;
        // Cancel drops the added point, the deletion and the height edit, and restores the saved
        // pair.
        profiles.CancelPointsCommand.Execute(null);
        Assert.Equal([25m, 200m], profiles.Points.Select(p => p.ProfilePoint.Height));

        // Relative mode turns watts into percent of FTP: 25 / 200 × 100 = 12.5 and 200 / 200 × 100
        // = 100.
        profiles.SetPowerModeCommand.Execute("relative");
        await Shell.UntilAsync(() => profiles.IsPowerRelative);
        Assert.Equal([12.5m, 100m], profiles.Points.Select(p => p.ProfilePoint.Height));

        // Re-selecting the folder places the pulse profile beside the power profile. The "(1)"
        // suffix is expected because the name "Neues Profil" is already taken there.
        profiles.SelectedNode = folder;
        profiles.NewPulseProfileCommand.Execute(null);
        Assert.True(profiles.IsPulseProfileSelected);
        Assert.Equal("Neues Profil (1)", profiles.SelectedNode.Name);
        profiles.SelectedNode = folder;
        // Deleting the folder also removes the profiles in it. Selection falls back to the root,
        // and no profile or folder row remains.
        profiles.DeleteCommand.Execute(null);
        await Shell.UntilAsync(() => profiles.SelectedNode == profiles.RootNode);
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        Assert.Empty(await context.Profile.ToListAsync());
        Assert.Empty(await context.ProfileFolder.ToListAsync());
    }

    [Fact]
    public async Task Profile_editor_deleted_stored_point_is_listed_once_after_cancel_and_gone_after_power_mode_switch()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("daten.db", "anna", "Anna");
        app.Ioc.Resolve<BrinoLinApplication>().ConnectedUser.Ftp = 200;
        var profiles = await Shell.ShowAsync<ProfileViewModel>(shell, shell.ShowProfilesCommand);
        profiles.NewPowerProfileCommand.Execute(null);
        foreach (var height in new[] { 140m, 180m, 220m })
        {
            profiles.AddPointCommand.Execute(null);
            profiles.SelectedPoint.Height = height;
        }
        profiles.SavePointsCommand.Execute(null);
        await Shell.UntilAsync(() => !profiles.IsDirty);

        // Deletes the stored middle point (180) and then cancels. The restored list must hold 180
        // exactly once.
        profiles.SelectedPoint = profiles.Points[1];
        profiles.DeletePointCommand.Execute(null);
        profiles.CancelPointsCommand.Execute(null);
        Assert.Equal([140m, 180m, 220m], profiles.Points.Select(p => p.ProfilePoint.Height));

        profiles.SelectedPoint = profiles.Points[1];
        profiles.DeletePointCommand.Execute(null);
        // Switching mode stores the pending deletion together with the conversion: 140 / 200 × 100
        // = 70 and 220 / 200 × 100 = 110.
        profiles.SetPowerModeCommand.Execute("relative");
        await Shell.UntilAsync(() => profiles.IsPowerRelative);
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        Assert.Equal([70m, 110m], (await context.ProfilePoint.ToListAsync()).OrderBy(p => p.Position).Select(p => p.Height));
    }

    [Fact]
    public void Given_power_of_relative_and_absolute_profiles()
    {
        var points = new List<ProfilePoint> { new() { Position = 0, Height = 50 }, new() { Position = 10, Height = 102 } };
        var user = new User { Ftp = 300 };

        // The value is a step, not an interpolation. At position 5 the point at 0 still applies,
        // giving 50 % of 300 = 150.
        Assert.Equal(150m, new Profile { IsRelative = true, ProfilePoints = points }.GivenPowerAt(5, user));
        // Beyond the last point, 102 % of 300 = 306 comes out as 305.
        Assert.Equal(305m, new Profile { IsRelative = true, ProfilePoints = points }.GivenPowerAt(12, user));
        // An absolute profile returns the raw height of the point at or before the position, so
        // 9.9 still gives 50.
        Assert.Equal(50m, new Profile { ProfilePoints = points }.GivenPowerAt(9.9m, user));
        // An absolute profile needs no user, so null is accepted. 102 comes out as 100.
        Assert.Equal(100m, new Profile { ProfilePoints = points }.GivenPowerAt(10, null!));
        // A relative profile with a user whose FTP is left unset throws.
        Assert.Throws<InvalidOperationException>(() => new Profile { IsRelative = true, ProfilePoints = points }.GivenPowerAt(5, new User()));
    }

    [Fact]
    public void Pulse_control_lowers_the_power_above_the_target_pulse()
    {
        var control = new PulseProfileControl(100) { AdjustInterval = 0 };

        Assert.Equal(100m, control.AdjustPower(120, 150, 140));
        Assert.Equal(100m, control.AdjustPower(120, 0, 140));
        // The precision argument compares both values rounded to two decimals.
        Assert.Equal(87.14m, control.AdjustPower(100, 154, 140), 2);
    }
}

/// <summary>Opens a page of the Shell and waits for a condition, as a user watching the window would.</summary>
internal static class Shell
{
    /// <summary>
    /// Executes the navigation command and waits until the shell's current page has the requested
    /// type.
    /// </summary>
    public static async Task<T> ShowAsync<T>(ShellViewModel shell, System.Windows.Input.ICommand show) where T : class
    {
        show.Execute(null);
        await UntilAsync(() => shell.CurrentPageViewModel is T);
        // Returns the page that the wait above found to have type T.
        return (T)shell.CurrentPageViewModel;
    }

    public static async Task UntilAsync(Func<bool> condition)
    {
        // Checks the condition before each delay, so a condition that is already true returns
        // without waiting. After 400 failed checks, about 20 seconds at 50 ms, it throws
        // TimeoutException.
        for (var waited = 0; !condition(); waited++)
        {
            if (waited == 400) throw new TimeoutException();
            await Task.Delay(50);
        }
    }
}
