/*
 * These tests cover the preferences page (validation, saving, reset and cancel) and the home page
 * (statistics, the update banner and its links). VersionServer serves a version document on
 * loopback so the update check can be counted. Opener stands in for xdg-open and records each
 * folder or address the app opens. The preferences test changes static state (log level, serial
 * logging, units) and puts it back in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using BrinoLin.Core.Services;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;

namespace BrinoLin.Core.Tests;

/// <summary>The preferences and home pages, the update check against a loopback server.</summary>
public class PreferencesHomeTests
{
    [Fact]
    public async Task Preferences_save_cancel_reset_units_log_level_and_ant_settings()
    {
        using var app = new CoreApp();
        var shell = await app.LoginAsync("daten.db", "anna", "Anna");
        var page = await Shell.ShowAsync<PreferencesViewModel>(shell, shell.PreferencesCommand);
        // From here on, whatever the app opens lands in the Opener log.
        Opener.Install();
        // The path set here counts only without the AntInterface that the build places beside the program.
        File.Move(Prefs.BundledAntInterfacePath, Prefs.BundledAntInterfacePath + ".away");
        try
        {
            page.Prefs.UnitSystem = UnitSystem.ImperialUs;
            page.Prefs.AntFecDeviceNumber = 2345;
            page.LogLevel = LogLevel.Debug;
            page.EnableSerialPortLogging = true;
            // The path points at a file that does not exist.
            page.AntInterfaceExePath = app.PathOf("fehlt");
            Assert.True(page.IsDirty);
            page.SaveCommand.Execute(null);
            // Saving with that path shows exactly one error message.
            Assert.Equal(page.TextSource.GetText("AntInterfaceExePathInvalid"), app.Dialogs.Shown.Single());
            // Nothing was applied: the log level and units still have their old values.
            Assert.Equal((LogLevel.Information, "km"), (Reg.LogLevel, UnitConverter.Current.DistanceSymbol));

            // Any existing file passes the check; settings.json exists in the test folder.
            page.AntInterfaceExePath = app.PathOf("settings.json");
            page.SaveCommand.Execute(null);
            await Shell.UntilAsync(() => !page.IsDirty);
            // The saved level reaches both the registry value and Serilog's level switch.
            Assert.Equal((LogLevel.Debug, Serilog.Events.LogEventLevel.Debug, true), (Reg.LogLevel, LoggingConfig.LevelSwitch.MinimumLevel, Reg.EnableSerialPortLogging));
            Assert.Equal("mi", UnitConverter.Current.DistanceSymbol);
            var stored = app.Ioc.Resolve<Prefs>();
            Assert.Equal((2345, app.PathOf("settings.json")), (stored.AntFecDeviceNumber, stored.AntInterfaceExePath));

            page.Prefs.Cr = 0.01;
            page.SaveCommand.Execute(null);
            // Cr is saved as 0.01 first. Reset then sets the default 0.006 without saving, so the
            // page is dirty again.
            page.ResetValuesCommand.Execute(null);
            Assert.Equal((0.006, true), (page.Prefs.Cr, page.IsDirty));
            page.LogLevel = LogLevel.Error;
            page.CancelCommand.Execute(null);
            // Cancel goes back to the saved state: Cr 0.01, log level Debug and not dirty.
            Assert.Equal((0.01, LogLevel.Debug, false), (page.Prefs.Cr, page.LogLevel, page.IsDirty));

            page.OpenLogDirectoryCommand.Execute(null);
            // The log folder sits under the local application data folder, in BrinoLin3/logs.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoLin3", "logs"), await Opener.NextAsync());
        }
        finally
        {
            File.Move(Prefs.BundledAntInterfacePath + ".away", Prefs.BundledAntInterfacePath);
            // These statics outlive the app, so they are reset here to keep other tests
            // unaffected.
            LoggingConfig.ApplyLogLevel(LogLevel.Information);
            Reg.EnableSerialPortLogging = false;
            page.Prefs.UnitSystem = UnitSystem.Metric;
            UnitConverter.Update(page.Prefs);
        }
    }

    [Fact]
    public async Task Home_statistics_welcome_update_banner_and_links()
    {
        // The server offers version 99.1, newer than any real version.
        using var server = new VersionServer("""{"version":"99.1"}""");
        using var app = new CoreApp(settings => settings.UpdateCheckUrl = server.Url);
        var shell = await app.LoginAsync("daten.db", "anna", "Anna");
        var home = (HomeViewModel)shell.CurrentPageViewModel;
        Opener.Install();
        await Shell.UntilAsync(() => home.IsNewVersionAvailable);
        // The banner shows the version with three parts, so 99.1 appears as 99.1.0.
        Assert.Equal(home.TextSource.GetText("NewVersionAvailable", "99.1.0"), home.NewVersionText);
        Assert.Equal(home.TextSource.GetText("NoTrainingYet"), home.LastTraining);
        // 07:00 today always falls in the current week. The second training, 30 days back, never
        // does, so the totals are 2 overall and 1 this week.
        var today = DateTime.Today.AddHours(7);
        await using (var context = new EcContext(app.Settings.LoginDatabase!))
        {
            var anna = context.User.Single();
            context.Training.AddRange(new Training { User = anna, Start = today, ProfileType = "", Description = "", Notiz = "" },
                new Training { User = anna, Start = today.AddDays(-30), ProfileType = "", Description = "", Notiz = "" });
            await context.SaveChangesAsync();
        }

        // The home page is shown again so it reads the new trainings.
        home = await Shell.ShowAsync<HomeViewModel>(shell, shell.ShowHomeCommand);

        Assert.Contains("Anna", home.WelcomeText);
        Assert.Equal((2, 1), (home.TotalTrainings, home.TrainingsThisWeek));
        // The last training is formatted with the "g" pattern in the text provider's current
        // culture.
        Assert.Equal(today.ToString("g", ((ResxTextProvider)app.Ioc.Resolve<IMvxTextProvider>()).CurrentLanguage), home.LastTraining);
        // Showing home again did not repeat the update check: the server still counts one request.
        Assert.Equal(1, server.Requests);
        home.DownloadNewVersionCommand.Execute(null);
        Assert.Equal("https://product-site.example/download.html", await Opener.NextAsync());
        home.ForumCommand.Execute(null);
        Assert.StartsWith("https://forum.", await Opener.NextAsync());
        home.FeedbackMailCommand.Execute(null);
        Assert.StartsWith("mailto:", await Opener.NextAsync());
        home.AboutCommand.Execute(null);
        Assert.Equal("About", app.Dialogs.Shown.Single());
    }

    /// <summary>
    /// The first three documents are older, not a string, or not JSON, and each has the check
    /// switched on. The last is newer but has the check switched off.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"0.1.0"}""", true)]
    [InlineData("""{"version":3}""", true)]
    [InlineData("<html>kaputt</html>", true)]
    [InlineData("""{"version":"99.0"}""", false)]
    public async Task No_banner_when_not_newer_broken_or_switched_off(string document, bool check)
    {
        using var server = new VersionServer(document);
        using var app = new CoreApp(settings => settings.UpdateCheckUrl = server.Url);
        var splash = await app.WaitForAsync<SplashScreenViewModel>();
        // LoginDatabase is set only while the migration service creates the file, then cleared
        // again.
        app.Settings.LoginDatabase = app.PathOf("daten.db");
        await app.Ioc.Resolve<IMigrationService>().CreateNewDatabaseAsync(app.PathOf("daten.db"));
        app.Settings.LoginDatabase = null;
        await using (var context = new EcContext(app.PathOf("daten.db")))
        {
            var anna = context.User.Add(new User { UserID = "anna" }).Entity;
            await context.SaveChangesAsync();
            // The CheckNewVersion preference is written straight into the database for anna, as
            // "Y" or "N".
            context.Preferences.Add(new Preferences { Key = "CheckNewVersion", User_id = anna.Id, Type = "bool", Value = check ? "Y" : "N" });
            await context.SaveChangesAsync();
        }
        // The selection dialog answers from the queue with the file just created.
        app.Dialogs.Files.Enqueue(app.PathOf("daten.db"));
        splash.SelectDatabase.Execute(null);
        await app.WaitForAsync<SplashScreenViewModel>(s => s.Users?.Count == 1);
        splash.CurrentUser = splash.Users[0];
        splash.ConnectUser.Execute(null);
        var shell = await app.WaitForAsync<ShellViewModel>(s => s.CurrentPageViewModel is HomeViewModel);

        // With the check on, the service itself must find nothing newer. With it off, a short wait
        // gives a check the chance to happen.
        if (check) Assert.Null(await app.Ioc.Resolve<UpdateCheckService>().GetNewerVersionAsync());
        else await Task.Delay(500);

        // One request with the check on, none with it off.
        Assert.Equal(check ? 1 : 0, server.Requests);
        Assert.False(((HomeViewModel)shell.CurrentPageViewModel).IsNewVersionAvailable);
    }
}

/// <summary>Serves one version document on a free loopback port and counts the requests.</summary>
internal sealed class VersionServer : IDisposable
{
    private readonly HttpListener listener = new();

    public VersionServer(string document)
    {
        // A listener on port 0 gets a free port from the system. It is stopped at once, and
        // HttpListener takes the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/version.json";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop answers every request with the same document and counts it. Dispose closes the
        // listener, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                Requests++;
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(document));
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    public int Requests { get; private set; }

    public void Dispose() => listener.Close();
}

/// <summary>
/// An xdg-open put first on the PATH, which notes what the app hands to the desktop (a folder, a web
/// or mail address) and passes it on to the next xdg-open on the PATH, if any (the Strava tests' browser).
/// </summary>
internal static class Opener
{
    /// <summary>
    /// The folder and log are shared by all tests; read counts the log lines already handed out.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("opener").FullName;
    private static readonly string Log = Path.Combine(Folder, "opened");
    private static int read;

    public static void Install()
    {
        var script = Path.Combine(Folder, "xdg-open");
        // The script appends its argument to the log and removes its own folder from PATH. It then
        // runs the next xdg-open, if one exists, so the address still opens.
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{Log}'\nPATH=$(echo \"$PATH\" | sed 's#{Folder}:##g')\n"
            + "command -v xdg-open > /dev/null && exec xdg-open \"$1\"\n");
        // The script needs the execute bit to be found on PATH.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Any earlier copy of the folder is removed from PATH first, so repeated installs don't
        // stack it.
        Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH")!.Replace(Folder + ":", ""));
    }

    /// <summary>The next address handed over.</summary>
    public static async Task<string> NextAsync()
    {
        string[] lines = [];
        // This waits until the log holds more lines than have been handed out.
        await Shell.UntilAsync(() => File.Exists(Log) && (lines = File.ReadAllLines(Log)).Length > read);
        // Each call returns the next address once and moves past it.
        return lines[read++];
    }
}
