/*
 * Tests the Strava connection, uploads and token handling end to end against a server built
 * in-process by StandInStrava. Each test starts the server with StartServerAsync, logs a new user
 * into a CoreApp and points the app's Prefs at the server's first URL. It then drives either the
 * view models or the StravaClient directly. Every request path the server sees goes into a
 * ConcurrentBag, so a test can check that a token exchange or an activity page was actually
 * requested. ConnectedAsync stores client settings with Configure and then completes the
 * connection, using a plain HttpClient as the browser.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using BrinoLin.Core.Services.Strava;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Localization;
using StravaServer;

namespace BrinoLin.Core.Tests;

/// <summary>
/// Strava's jobs against the stand-in server (stubs/StravaServer), started in-process on a free
/// loopback port; the browser is the server's xdg-open stand-in, found on PATH.
/// </summary>
public class StravaTests
{
    /// <summary>
    /// Prepends the test output folder to PATH so the connect flow finds the browser executable
    /// placed beside the test assembly. The colon separator follows the Unix-style PATH format.
    /// </summary>
    static StravaTests() =>
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));

    [Fact]
    public async Task Connect_cancel_and_disconnect_from_the_preferences()
    {
        var (server, requests) = await StartServerAsync();
        // The discard keeps the server in scope, so it is disposed and stopped only when the test
        // ends.
        await using var _ = server;
        using var app = new CoreApp();
        // Port 0 in StartServerAsync lets the server pick a free port, so the address must be read
        // back from Urls after start.
        var shell = await LoginAsync(app, server.Urls.First());
        shell.PreferencesCommand.Execute(null);
        var prefs = await Until(() => shell.CurrentPageViewModel as PreferencesViewModel);
        // Strava must be enabled and have a client id and secret before ConnectStravaCommand can
        // proceed.
        prefs.IsStravaEnabled = true;
        prefs.StravaClientId = "12345";
        prefs.StravaClientSecret = "geheim";

        prefs.ConnectStravaCommand.Execute(null);
        // Connecting runs asynchronously; polling ends only once the view model is connected and
        // no longer in the connecting state.
        await Until(() => prefs.IsStravaConnected && !prefs.IsStravaConnecting);
        // The expected status is built from the same localized resource, formatted with the
        // athlete name the server returns.
        Assert.Equal(Text("PreferencesViewModel", "StravaStatusConnected", "Erika Muster"), prefs.StravaStatus);
        Assert.Equal(Text("PreferencesViewModel", "StravaConnected"), app.Dialogs.Shown.Last());
        // Proves the authorization step reached the server's token exchange.
        Assert.Contains("/oauth/token", requests);

        prefs.DisconnectStravaCommand.Execute(null);
        // Disconnecting takes effect at once: the flag and the stored tokens are checked with no
        // wait.
        Assert.False(prefs.IsStravaConnected);
        Assert.Null(app.Ioc.Resolve<IStravaSettings>().StravaTokens);

        // Where nothing answers the browser, the wait goes on until it is cancelled.
        SetBaseUrl(app, "http://127.0.0.1:9");
        prefs.ConnectStravaCommand.Execute(null);
        await Until(() => prefs.IsStravaConnecting);
        prefs.CancelConnectStravaCommand.Execute(null);
        await Until(() => !prefs.IsStravaConnecting);
        Assert.False(prefs.IsStravaConnected);
        // Only the dialog from the first successful connection is there; cancelling adds none.
        Assert.Single(app.Dialogs.Shown);
    }

    [Fact]
    public async Task Upload_from_the_list_and_open_the_activity()
    {
        var (server, requests) = await StartServerAsync();
        await using var _ = server;
        using var app = new CoreApp();
        var shell = await ConnectedAsync(app, server.Urls.First());
        AddTraining(app, 1);
        AddTraining(app, 2);
        shell.ShowTrainingSessionsCommand.Execute(null);
        var list = await Until(() => shell.CurrentPageViewModel as TrainingSessionsViewModel);
        // Selecting every listed training makes the upload cover both of them.
        list.UpdateSelection(list.Trainings);

        list.UploadToStravaCommand.Execute(null);
        await Until(() => app.Dialogs.Shown.Count > 0);
        // Two successes out of two give the multiple-upload message with counts 2 and 2.
        Assert.Equal(Text("TrainingSessionsViewModel", "StravaUploadMultipleSuccessful", 2, 2), app.Dialogs.Shown.Single());
        // A fresh context reads what the upload wrote to the login database, not the view model's
        // in-memory copies.
        using var context = new EcContext(app.Settings.LoginDatabase!);
        var saved = context.Training.OrderBy(t => t.Start).ToList();
        Assert.All(saved, t => Assert.NotNull(t.StravaUploadedAt));
        // Each training got its own activity id.
        Assert.Equal(2, saved.Select(t => t.StravaActivityId).Distinct().Count());

        list.OpenStravaActivityCommand.Execute(list.Trainings[0]);
        // Opening an activity is proven by the browser fetching that activity's path from the
        // server.
        await Until(() => requests.Contains($"/activities/{list.Trainings[0].StravaActivityId}"));
    }

    [Fact]
    public async Task Upload_from_the_detail_and_open_the_activity()
    {
        var (server, requests) = await StartServerAsync();
        await using var _ = server;
        using var app = new CoreApp();
        var shell = await ConnectedAsync(app, server.Urls.First());
        // AddTraining returns the stored id, which ShowTrainingDetailAsync opens.
        await shell.ShowTrainingDetailAsync(AddTraining(app, 1));
        var detail = await Until(() => shell.CurrentPageViewModel as TrainingDetailViewModel);

        detail.UploadToStravaCommand.Execute(null);
        await Until(() => app.Dialogs.Shown.Count > 0);
        Assert.NotNull(detail.StravaStatusText);
        // After a successful upload the detail offers the view-on-Strava action.
        Assert.True(detail.CanViewOnStrava);
        Assert.Equal(Text("TrainingSessionsViewModel", "StravaUploadSuccessful"), app.Dialogs.Shown.Single());

        detail.OpenStravaActivityCommand.Execute(null);
        await Until(() => requests.Contains($"/activities/{detail.Training.StravaActivityId}"));
    }

    [Fact]
    public async Task Auto_upload_after_a_saved_training()
    {
        var (server, _) = await StartServerAsync();
        await using var __ = server;
        using var app = new CoreApp();
        var shell = await ConnectedAsync(app, server.Urls.First());
        // Auto-upload is switched on directly in the settings, after connecting.
        app.Ioc.Resolve<IStravaSettings>().StravaAutoUpload = true;
        shell.NewFreePracticeCommand.Execute(null);
        (await app.WaitForAsync<ConnectToErgometerViewModel>()).ContinueWithSimulatorCommand.Execute(null);
        var ride = await app.WaitForAsync<FreiesTrainingWindowViewModel>(r => r.ShowSimulator);
        // Gives the simulator a few seconds to record points, so closing has a ride to save.
        await Task.Delay(3500);

        // Closing the window saves the ride, which goes up on its own.
        await app.Navigation.Close(ride);

        using var context = new EcContext(app.Settings.LoginDatabase!);
        // AsNoTracking makes every poll query the database again rather than reuse a tracked
        // entity, so the activity id written later becomes visible.
        await Until(() => context.Training.AsNoTracking().SingleOrDefault()?.StravaActivityId != null);
        // Automatic uploads show no dialog.
        Assert.Empty(app.Dialogs.Shown);
    }

    [Fact]
    public async Task Not_configured_then_not_connected()
    {
        using var app = new CoreApp();
        // No server runs here, because both errors are expected before any connection is made.
        await LoginAsync(app, "http://127.0.0.1:9");
        var strava = app.Ioc.Resolve<StravaClient>();
        var training = new Training();

        var error = await Assert.ThrowsAsync<StravaException>(() => strava.UploadTrainingAsync(training, default));
        Assert.Equal(StravaErrorKind.NotConfigured, error.Kind);
        // ConnectAsync is refused as well while Strava is unconfigured; its browser callback does
        // nothing.
        error = await Assert.ThrowsAsync<StravaException>(() => strava.ConnectAsync(_ => { }, "", TimeSpan.FromSeconds(1), default));
        Assert.Equal(StravaErrorKind.NotConfigured, error.Kind);

        Configure(app);
        // With client settings but no stored tokens, the error kind changes to NotConnected.
        error = await Assert.ThrowsAsync<StravaException>(() => strava.UploadTrainingAsync(training, default));
        Assert.Equal(StravaErrorKind.NotConnected, error.Kind);
    }

    [Fact]
    public async Task Expired_token_is_refreshed_before_the_upload()
    {
        var (server, requests) = await StartServerAsync();
        await using var _ = server;
        using var app = new CoreApp();
        await ConnectedAsync(app, server.Urls.First());
        var settings = app.Ioc.Resolve<IStravaSettings>();
        var tokens = JsonNode.Parse(settings.StravaTokens!)!;
        // Rewriting ExpiresAt in the stored token JSON to ten seconds ago makes the token look
        // expired without waiting.
        tokens["ExpiresAt"] = DateTimeOffset.UtcNow.AddSeconds(-10).ToUnixTimeSeconds();
        settings.StravaTokens = tokens.ToJsonString();
        // The training is loaded through its own context, not the one that added it.
        var training = Load(app, AddTraining(app, 1));

        await app.Ioc.Resolve<StravaClient>().UploadTrainingAsync(training, default);

        Assert.NotNull(training.StravaActivityId);
        var refreshed = JsonNode.Parse(settings.StravaTokens!)!;
        Assert.NotEqual(tokens["AccessToken"]!.ToString(), refreshed["AccessToken"]!.ToString());
        // The refreshed expiry lies in the future, and the access token differs from the expired
        // one.
        Assert.True(refreshed["ExpiresAt"]!.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // The athlete name is still known after the refresh.
        Assert.Equal("Erika Muster", app.Ioc.Resolve<StravaClient>().AthleteName);
    }

    [Fact]
    public async Task Rejected_upload_is_reported_with_its_kind()
    {
        var (server, _) = await StartServerAsync();
        await using var __ = server;
        using var app = new CoreApp();
        await ConnectedAsync(app, server.Urls.First());
        var strava = app.Ioc.Resolve<StravaClient>();
        var training = Load(app, AddTraining(app, 1));
        await strava.UploadTrainingAsync(training, default);
        var first = training.StravaActivityId;

        // The same ride again is a duplicate, which Strava refuses.
        var error = await Assert.ThrowsAsync<StravaException>(() => strava.UploadTrainingAsync(training, default));

        Assert.Equal(StravaErrorKind.Rejected, error.Kind);
        // The server's refusal text, with the first activity id, is carried into the exception
        // message.
        Assert.Contains($"duplicate of activity {first}", error.Message);
        // The failed second upload leaves the first activity id on the training.
        Assert.Equal(first, training.StravaActivityId);
    }

    private static async Task<(WebApplication Server, ConcurrentBag<string> Requests)> StartServerAsync()
    {
        // Binding to loopback port 0 makes the operating system choose a free port, so tests can
        // run side by side.
        var server = StandInStrava.Build(["--urls", "http://127.0.0.1:0"]);
        var requests = new ConcurrentBag<string>();
        // This middleware records each request path before passing it on. The bag is concurrent
        // because requests may be handled on different threads.
        server.Use((context, next) => { requests.Add(context.Request.Path); return next(context); });
        await server.StartAsync();
        return (server, requests);
    }

    /// <summary>A new user on a new database, with Strava's address at baseUrl.</summary>
    private static async Task<ShellViewModel> LoginAsync(CoreApp app, string baseUrl)
    {
        // Each test uses a new database file with a single user, which AddTraining and
        // AddTrainingAsync rely on through User.Single().
        var shell = await app.LoginAsync("strava.db", "erik");
        // The base URL is written after login, into the Prefs this session resolves.
        SetBaseUrl(app, baseUrl);
        return shell;
    }

    private static async Task<ShellViewModel> ConnectedAsync(CoreApp app, string baseUrl)
    {
        var shell = await LoginAsync(app, baseUrl);
        Configure(app);
        using var browser = new HttpClient();
        // The HttpClient acts as the browser by fetching the URL the client hands over. The
        // 20-second limit bounds the wait for the connection to complete.
        await app.Ioc.Resolve<StravaClient>().ConnectAsync(url => browser.GetAsync(url), "", TimeSpan.FromSeconds(20), default);
        return shell;
    }

    private static void Configure(CoreApp app)
    {
        var settings = app.Ioc.Resolve<IStravaSettings>();
        // These three settings are what the NotConfigured check looks at in
        // Not_configured_then_not_connected: before they are set the kind is NotConfigured, and
        // after it is NotConnected.
        settings.StravaEnabled = true;
        settings.StravaClientId = "12345";
        settings.StravaClientSecret = "geheim";
    }

    private static void SetBaseUrl(CoreApp app, string baseUrl)
    {
        var prefs = app.Ioc.Resolve<Prefs>();
        prefs.StravaBaseUrl = baseUrl;
        // Without SaveChanges the new base URL is not persisted.
        prefs.SaveChanges();
    }

    /// <summary>A one-minute ride of two points, started at 10:minute on 1 May 2026.</summary>
    private static int AddTraining(CoreApp app, int minute)
    {
        // The minute argument gives each training a distinct start, so ordering by Start is
        // stable.
        using var context = new EcContext(app.Settings.LoginDatabase!);
        var training = new Training
        {
            User_id = context.User.Single().Id, Start = new DateTime(2026, 5, 1, 10, minute, 0), Duration = 60, DistanceDriven = 500,
            TrainingPoints = [new() { Time = 0, Cadence = 80, ActualPower = 150, ActualPulse = 120, Speed = 8, Distance = 0 },
                new() { Time = 60, Cadence = 85, ActualPower = 160, ActualPulse = 130, Speed = 9, Distance = 500 }],
        };
        context.Training.Add(training);
        context.SaveChanges();
        // The id is filled in by SaveChanges.
        return training.Id;
    }

    private static Training Load(CoreApp app, int id) =>
        new EcContext(app.Settings.LoginDatabase!).Training.Single(t => t.Id == id);

    /// <summary>
    /// Builds the expected text the way the view models do, through MvxLanguageBinder with the view
    /// model's type name as the text source.
    /// </summary>
    private static string Text(string type, string key, params object[] args) =>
        new MvxLanguageBinder("", type).GetText(key, args);

    private static async Task<T> Until<T>(Func<T?> value)
    {
        for (var waited = 0; waited < 300; waited++)
        {
            // Any non-null value counts as found except a boxed false. This lets one loop serve
            // view-model lookups and the bool overload, polling 300 times at 50 ms, about 15
            // seconds.
            if (value() is { } found && !Equals(found, false)) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Maps true to a non-null value and false to null, which keeps Until waiting.
    /// </summary>
    private static Task Until(Func<bool> condition) => Until<object>(() => condition() ? true : null);
}
