using System.Security.Cryptography;
using BrinoLin.Core.Services;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Localization;

namespace BrinoLin.Core.Tests;

public class StartTests
{
    /// <summary>
    /// The version that every new or migrated database must reach; it also names migrated copies,
    /// such as alt.3.1.4.0.db.
    /// </summary>
    private static readonly Version ModelVersion = new(3, 1, 4, 0);

    [Fact]
    public async Task New_database_first_user_home_and_reconnect()
    {
        using var app = new CoreApp();
        var splash = await app.WaitForAsync<SplashScreenViewModel>();
        // The file dialog opened by the create command takes its answer from this queue.
        app.Dialogs.Files.Enqueue(app.PathOf("neu.db"));

        splash.CreateNewDatabase.Execute(null);
        var setup = await app.WaitForAsync<InitialUserSetupViewModel>();
        setup.NewUser!.UserID = "anna";
        setup.NewUser.FirstName = "Anna";
        setup.CreateUserCommand.Execute(null);
        // Waits until the new user is listed and no migration is running.
        await app.WaitForAsync<SplashScreenViewModel>(s => s.Users.Count == 1 && !s.IsMigrating);
        Assert.Equal(app.PathOf("neu.db"), app.Settings.LoginDatabase);
        // ToString(3) drops the fourth component, so the splash shows 3.1.4.
        Assert.Equal(ModelVersion.ToString(3), splash.DatabaseVersion);

        splash.CurrentUser = splash.Users[0];
        splash.ConnectUser.Execute(null);
        var shell = await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is HomeViewModel);
        Assert.Equal("anna", app.Settings.LoginUser);
        Assert.Contains("Anna", ((HomeViewModel)shell.CurrentPageViewModel).WelcomeText);

        // Reconnect returns to the splash with the logged-in user preselected and IsReconnect set.
        shell.ReconnectCommand.Execute(null);
        var again = await app.WaitForAsync<SplashScreenViewModel>(s => s.CurrentUser != null);
        Assert.True(again.IsReconnect);
        Assert.Equal("anna", again.CurrentUser.UserID);
    }

    [Fact]
    public async Task Select_existing_database()
    {
        using var app = new CoreApp();
        var splash = await app.WaitForAsync<SplashScreenViewModel>();
        var path = app.PathOf("vorhanden.db");
        // The setting is filled for the creation and cleared afterwards, so the later assertion
        // proves that the selection stored the path.
        app.Settings.LoginDatabase = path;
        await app.Ioc.Resolve<IMigrationService>().CreateNewDatabaseAsync(path);
        app.Settings.LoginDatabase = null;
        await using (var context = new EcContext(path))
        {
            // A user added directly gives the selected database one user to list.
            context.User.Add(new BrinoLin.Model.User { UserID = "bernd" });
            await context.SaveChangesAsync();
        }
        app.Dialogs.Files.Enqueue(path);

        splash.SelectDatabase.Execute(null);

        // Selecting loads the users, stores the path, shows the connected text and marks the
        // application connected.
        await app.WaitForAsync<SplashScreenViewModel>(s => s.Users?.Count == 1);
        Assert.Equal(path, app.Settings.LoginDatabase);
        Assert.Equal(Text("SplashScreenViewModel", "Connected"), splash.DisplayStatusText);
        Assert.True(app.Ioc.Resolve<BrinoLinApplication>().Connected);
    }

    [Fact]
    public async Task Migrates_a_2_2_3_53_database_into_a_copy()
    {
        var app = new CoreApp();
        using var _ = app;
        var old = app.PathOf("alt.db");
        Execute(old, OldSchema + OldRows);
        // The hash is taken before start-up so the test can later show that the original was never
        // written.
        var before = Hash(old);
        app.Settings.LoginDatabase = old;

        var splash = await StartAgainAsync(app);

        Assert.Equal(before, Hash(old));
        // The migration writes to a copy named after the model version, and the settings switch to
        // that copy.
        Assert.Equal(app.PathOf("alt.3.1.4.0.db"), app.Settings.LoginDatabase);
        Assert.Equal("carla", Assert.Single(splash.Users).UserID);
        await using var context = new EcContext(app.Settings.LoginDatabase!);
        var training = await context.Training.Include(t => t.TrainingPoints).Include(t => t.Profile).SingleAsync();
        // Energy 1000 becomes 239 calories (1000 / 4.184 ≈ 239). DistanceTo 5000 minus
        // DistanceFrom 2000 gives 3000 driven, and DistanceFrom becomes the start offset.
        Assert.Equal(239, training.Calories);
        Assert.Equal(3000m, training.DistanceDriven);
        Assert.Equal(2000m, training.StartOffsetMeters);
        // The profile is reached through the old ProfileTraining link.
        Assert.Equal("Runde", training.Profile.Name);
        var point = Assert.Single(training.TrainingPoints);
        // The point at position 2000 equals the start offset and becomes distance 0. Actual power
        // comes from PowerActual 210, not Power 200, and elevation comes from ProfileHeight.
        Assert.Equal((85, 140, 210, 0m, 12.5m), (point.Cadence, point.ActualPulse, point.ActualPower, point.Distance, point.Elevation));
        // The stored version keeps all four components.
        Assert.Equal(ModelVersion.ToString(), new Prefs(context).DatabaseVersion);
    }

    [Fact]
    public async Task Migrates_a_3_0_3_0_database_through_the_pending_migrations()
    {
        var app = new CoreApp();
        using var _ = app;
        var old = app.PathOf("daten.db");
        await using (var context = new EcContext(old))
            await context.Database.MigrateAsync("Version_3_0_3_0");
        Execute(old, """
            INSERT INTO User (Id, UserID, Weight) VALUES (1, 'dora', 70);
            INSERT INTO Training (Id, User_id, Start, Energy, DistanceFrom, DistanceTo, AverageFrequency, AveragePower, AveragePulse, AverageSpeed, Duration, EfficiencyFactor, MaxFrequency, MaxPower, MaxPulse)
                VALUES (1, 1, '2025-01-01 10:00:00', 418.4, 0, 1500, 0, 0, 0, 0, 600, 0, 0, 0, 0);
            INSERT INTO Preferences (Key, Type, Value) VALUES ('Database|Version', 'string', '3.0.3.0');
            """);
        app.Settings.LoginDatabase = old;

        var splash = await StartAgainAsync(app);

        Assert.Equal(app.PathOf("daten.3.1.4.0.db"), app.Settings.LoginDatabase);
        // The status text names the migrated copy by its file name only.
        Assert.Equal(Text("SplashScreenViewModel", "Migrated", "daten.3.1.4.0.db"), splash.DisplayStatusText);
        await using var migrated = new EcContext(app.Settings.LoginDatabase!);
        var training = await migrated.Training.SingleAsync();
        // Energy 418.4 gives 100 calories (418.4 / 4.184), the distance driven is 1500 − 0, and
        // the weight survives unchanged.
        Assert.Equal((100, 1500m, 70m), (training.Calories, training.DistanceDriven, (await migrated.User.SingleAsync()).Weight));
    }

    [Fact]
    public async Task Language_switch_changes_a_text()
    {
        using var app = new CoreApp(settings => settings.Language = "de");
        var splash = await app.WaitForAsync<SplashScreenViewModel>();
        var german = splash.TextSource.GetText("Connected");

        // Choosing English saves the language at once and reloads the texts, so the same key
        // yields a different string.
        splash.SelectedLanguage = splash.Languages.Single(l => l.CultureName == "en");

        Assert.Equal("en", app.Settings.Language);
        Assert.NotEqual(german, splash.TextSource.GetText("Connected"));
    }

    [Theory]
    [InlineData("9.0.0.0", "AboveModelVersion", "9.0.0", "3.1.4")]
    [InlineData("2.0.0.0", "BelowMinVersion", "2.2.3.53", "2.0.0.0")]
    public async Task Version_out_of_range_is_refused(string stored, string message, string first, string second)
    {
        using var app = new CoreApp();
        var path = app.PathOf("fremd.db");
        // Only a Preferences table with a version row, which is enough for the version check to
        // read.
        Execute(path, $"CREATE TABLE Preferences (Id INTEGER PRIMARY KEY, User_id INTEGER, Key TEXT, Type TEXT, Value TEXT); INSERT INTO Preferences (Key, Value) VALUES ('Database|Version', '{stored}');");

        // The check throws a plain Exception whose message is the localized text.
        var refused = await Assert.ThrowsAsync<Exception>(() => app.Ioc.Resolve<IMigrationService>().MigrationNeededAsync(path));

        Assert.Equal(app.Ioc.Resolve<IMvxTextProvider>().GetText(null, nameof(MigrationService), message, first, second), refused.Message);
    }

    [Fact]
    public async Task Failed_migration_leaves_the_original_and_offers_retry()
    {
        var app = new CoreApp();
        using var _ = app;
        var old = app.PathOf("kaputt.db");
        // The old Training table lacks a column that the 3.0 schema expects.
        Execute(old, (OldSchema + OldRows).Replace("StageNo INTEGER, ", ""));
        var before = Hash(old);
        app.Settings.LoginDatabase = old;

        // Waits until a retry is offered, instead of waiting for users to appear.
        var splash = await StartAgainAsync(app, s => s.RetryMigrationVisible);

        Assert.Equal(before, Hash(old));
        Assert.Equal(old, app.Settings.LoginDatabase);
        // No copy is left beside the original and the settings file.
        Assert.Equal(["kaputt.db", "settings.json"], Directory.GetFiles(app.Folder).Select(Path.GetFileName).Order().ToArray());
        Assert.Equal(Text("SplashScreenViewModel", "ErrorSeeLog"), splash.DisplayStatusText);
        Assert.True(splash.RetryMigration.CanExecute(null));
    }

    /// <summary>The splash that the app start opened checks the database named in the settings again.</summary>
    private static async Task<SplashScreenViewModel> StartAgainAsync(CoreApp app, Func<SplashScreenViewModel, bool>? until = null)
    {
        var splash = await app.WaitForAsync<SplashScreenViewModel>();
        // Runs the check again through RetryMigration, then waits until migrating stops and either
        // the given condition holds or users are listed.
        splash.RetryMigration.Execute(null);
        return await app.WaitForAsync<SplashScreenViewModel>(s => !s.IsMigrating && (until?.Invoke(s) ?? s.Users?.Count > 0));
    }

    private static string Text(string type, string name, params object[] args) =>
        MvvmCross.Mvx.IoCProvider!.Resolve<IMvxTextProvider>().GetText("", type, name, args)!;

    private static void Execute(string path, string sql)
    {
        // Pooling=false closes the file on dispose, so no pooled handle stays on it for the later
        // hash or copy.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The command runs every statement in the text, so a whole schema fits in one call.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A hex SHA-256 of the whole file; two equal values mean the bytes are unchanged.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private const string OldSchema = """
        CREATE TABLE User (Id INTEGER PRIMARY KEY, Authorization TEXT, DateOfBirth TEXT, FirstName TEXT, LastName TEXT, MaxPulse INTEGER, Salt INTEGER, Sex TEXT, StartingPower INTEGER, UserID TEXT, Weight INTEGER, Remark TEXT);
        CREATE TABLE Gearshifter (Id INTEGER PRIMARY KEY, Name TEXT);
        CREATE TABLE Gear (Id INTEGER PRIMARY KEY, Gearshifter_id INTEGER, Entfaltung NUMERIC);
        CREATE TABLE Preferences (Id INTEGER PRIMARY KEY, User_id INTEGER, Key TEXT, Type TEXT, Value TEXT);
        CREATE TABLE ProfileFolder (Id INTEGER PRIMARY KEY, Parent_id INTEGER, Name TEXT);
        CREATE TABLE Profile (Id INTEGER PRIMARY KEY, ProfileFolder_id INTEGER, Name TEXT, ProfileType TEXT);
        CREATE TABLE ProfilePoint (Id INTEGER PRIMARY KEY, Profile_id INTEGER, Description TEXT, Height NUMERIC, Latitude NUMERIC, Longitude NUMERIC, Position NUMERIC, ShowHeight INTEGER);
        CREATE TABLE ProfileTraining (Id INTEGER PRIMARY KEY, Profile_id INTEGER);
        CREATE TABLE Training (Id INTEGER PRIMARY KEY, ProfileTraining_id INTEGER, User_id INTEGER, AverageFrequency NUMERIC, AveragePower NUMERIC, AveragePulse NUMERIC, AverageSpeed NUMERIC, Description TEXT, DistanceFrom NUMERIC, DistanceTo NUMERIC, Duration INTEGER, EfficiencyFactor NUMERIC, End TEXT, Energy NUMERIC, ErgometerType TEXT, HeightDrivenAscending NUMERIC, HeightDrivenDescending NUMERIC, HeightDrivenTotal NUMERIC, MaxFrequency NUMERIC, MaxPower NUMERIC, MaxPulse NUMERIC, Notiz TEXT, ProfileType TEXT, StageNo INTEGER, Start TEXT);
        CREATE TABLE TrainingPoint (Id INTEGER PRIMARY KEY, Training_id INTEGER, Frequency INTEGER, Pulse INTEGER, Power INTEGER, PowerActual INTEGER, Position NUMERIC, ProfilePosition NUMERIC, ProfileHeight NUMERIC, ProfileFinished INTEGER, Time INTEGER);
        CREATE TABLE RecoveryPulse (Id INTEGER PRIMARY KEY, Training_id INTEGER, Pulse INTEGER, Time INTEGER);

        """;

    /// <summary>
    /// The version row has a NULL User_id, unlike the per-user CheckNewVersion row.
    /// </summary>
    private const string OldRows = """
        INSERT INTO User (Id, UserID, FirstName, Remark) VALUES (1, 'carla', 'Carla', 'nur 2.x');
        INSERT INTO Preferences (User_id, Key, Type, Value) VALUES (NULL, 'Database|Version', 'string', '2.2.3.53'), (1, 'CheckNewVersion', 'bool', 'False');
        INSERT INTO ProfileFolder (Id, Name) VALUES (1, 'Strecken');
        INSERT INTO Profile (Id, ProfileFolder_id, Name, ProfileType) VALUES (1, 1, 'Runde', 'ProfileType|T');
        INSERT INTO ProfilePoint (Profile_id, Height, Position, ShowHeight) VALUES (1, 10, 0, 1), (1, 15, 5000, 1);
        INSERT INTO ProfileTraining (Id, Profile_id) VALUES (1, 1);
        INSERT INTO Training (Id, ProfileTraining_id, User_id, AverageFrequency, AveragePower, AveragePulse, AverageSpeed, DistanceFrom, DistanceTo, Duration, EfficiencyFactor, Energy, MaxFrequency, MaxPower, MaxPulse, ProfileType, Start)
            VALUES (1, 1, 1, 85, 210, 140, 8, 2000, 5000, 375, 25, 1000, 90, 250, 150, 'ProfileType|T', '2024-05-01 10:00:00');
        INSERT INTO TrainingPoint (Training_id, Frequency, Pulse, Power, PowerActual, Position, ProfilePosition, ProfileHeight, ProfileFinished, Time) VALUES (1, 85, 140, 200, 210, 2000, 0, 12.5, 0, 1);
        INSERT INTO RecoveryPulse (Training_id, Pulse, Time) VALUES (1, 120, 60);
        """;
}
