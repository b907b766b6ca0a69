using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using BrinoLin.Model;

namespace BrinoLin.Core.Services.Strava;

/// <summary>
/// Die Verbindung zu Strava: Einstellungen, Konto (OAuth) und Upload von Trainings.
/// </summary>
public class StravaClient
{
    /// <summary>
    /// One HttpClient is shared by all instances. Its 30-second limit applies to every request,
    /// including the file upload, and SendAsync reports running past it as Timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public StravaClient(IStravaSettings settings)
    {
        Settings = settings;
    }

    private IStravaSettings Settings { get; }

    public string BaseUrl => Settings.StravaBaseUrl.TrimEnd('/');

    public bool IsEnabled => Settings.StravaEnabled;

    public bool IsAutoUploadEnabled => Settings.StravaAutoUpload;

    /// <summary>Client-Id und Secret sind eingetragen.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Settings.StravaClientId)
                                && !string.IsNullOrWhiteSpace(Settings.StravaClientSecret);

    /// <summary>Ein Konto ist verbunden, d. h. es liegen Tokens vor.</summary>
    public bool IsConnected => !string.IsNullOrEmpty(Settings.StravaTokens);

    public string? AthleteName => Tokens?.Athlete;

    /// <summary>Die gespeicherten Tokens (JSON in <see cref="IStravaSettings.StravaTokens"/>).</summary>
    private StoredTokens? Tokens => IsConnected ? JsonSerializer.Deserialize<StoredTokens>(Settings.StravaTokens!) : null;

    /// <summary>
    /// ExpiresAt is in Unix seconds, as returned in "expires_at". Athlete is null in the token
    /// answer and is filled in only by ConnectAsync.
    /// </summary>
    private sealed record StoredTokens(string AccessToken, string RefreshToken, long ExpiresAt, string? Athlete);

    /// <summary>
    /// Verbindet ein Konto: öffnet die Anmeldeseite über openBrowser und wartet höchstens timeout
    /// auf die Antwort.
    /// </summary>
    public async Task ConnectAsync(Action<string> openBrowser, string connectPageText, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        EnsureConfigured();
        // Strava sends the browser back to this loopback address with the code.
        var port = FreePort();
        var redirect = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();
        // The answer is accepted only if it carries this random value back, so a redirect that
        // this call did not start ends as Denied.
        var state = Guid.NewGuid().ToString("N");
        openBrowser($"{BaseUrl}/oauth/authorize?client_id={Uri.EscapeDataString(Settings.StravaClientId)}"
                    + $"&redirect_uri={Uri.EscapeDataString(redirect)}&response_type=code&approval_prompt=auto"
                    + $"&scope=read,activity:write&state={state}");
        // The caller's token and the timeout both end the wait. The catch below turns only the
        // timeout into a StravaException, and a cancellation by the caller passes through
        // unchanged.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(timeout);
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync().WaitAsync(wait.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new StravaException(StravaErrorKind.Timeout, "Keine Antwort von der Strava-Anmeldung.");
        }
        var query = context.Request.QueryString;
        // The caller's text is HTML-encoded so that markup in it is shown literally.
        var page = System.Text.Encoding.UTF8.GetBytes($"<html><body><p>{WebUtility.HtmlEncode(connectPageText)}</p></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        // The page is sent before the query is checked, so the browser gets an answer even when
        // the sign-in was refused.
        await context.Response.OutputStream.WriteAsync(page, cancellationToken);
        context.Response.Close();
        // A wrong state and a missing or empty code both count as Denied. Strava's "error"
        // parameter becomes the message when present.
        if (query["state"] != state || query["code"] is not { Length: > 0 } code)
            throw new StravaException(StravaErrorKind.Denied, query["error"] ?? "Die Anmeldung wurde verweigert.");

        var tokens = await RequestTokensAsync("authorization_code", "code", code, null, cancellationToken);
        using var athlete = await SendAsync(Request(HttpMethod.Get, "/api/v3/athlete", tokens.AccessToken), cancellationToken);
        // A null first or last name gives an empty part, and Trim removes the leftover space.
        var name = $"{athlete.RootElement.GetProperty("firstname").GetString()} {athlete.RootElement.GetProperty("lastname").GetString()}".Trim();
        // Tokens are stored only after the athlete request succeeds, so a failure here leaves the
        // account unconnected.
        Settings.StravaTokens = JsonSerializer.Serialize(tokens with { Athlete = name });
    }

    /// <summary>Trennt das Konto, indem die Tokens gelöscht werden.</summary>
    public void Disconnect() => Settings.StravaTokens = null;

    /// <summary>
    /// Lädt das Training hoch und setzt <see cref="Training.StravaActivityId"/> und
    /// <see cref="Training.StravaUploadedAt"/>.
    /// </summary>
    public async Task UploadTrainingAsync(Training training, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        if (!IsConnected)
            throw new StravaException(StravaErrorKind.NotConnected, "Kein Strava-Konto verbunden.");
        // This may refresh the tokens and rewrite StravaTokens before anything is exported.
        var accessToken = await AccessTokenAsync(cancellationToken);

        // The ride goes up as the FIT file that the export writes.
        var file = Path.Combine(Path.GetTempPath(), $"brinolin-{Guid.NewGuid():N}.fit");
        byte[] bytes;
        try
        {
            // The temp file exists only between export and read. The finally deletes it even when
            // either step throws.
            TrainingExportService.ExportFit(file, training);
            bytes = await File.ReadAllBytesAsync(file, cancellationToken);
        }
        finally
        {
            File.Delete(file);
        }
        // "trainer" = 1 marks the activity as done on a trainer.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(bytes), "file", Path.GetFileName(file) },
            { new StringContent("fit"), "data_type" },
            { new StringContent("1"), "trainer" },
        };
        using var created = await SendAsync(Request(HttpMethod.Post, "/api/v3/uploads", accessToken, form), cancellationToken);
        // Clone keeps the element usable after its JsonDocument is disposed. The same applies to
        // each status document in the loop.
        var upload = created.RootElement.Clone();
        // Strava processes the file after accepting it; its status is asked for once a second.
        for (var attempt = 0; ; attempt++)
        {
            // A null "error" means processing has not failed yet.
            if (upload.GetProperty("error").GetString() is { } error)
                throw new StravaException(StravaErrorKind.Rejected, error);
            if (upload.GetProperty("activity_id").ValueKind == JsonValueKind.Number)
                break;
            // The first answer plus 60 status requests, one second apart, make roughly a minute
            // before giving up with the last status text.
            if (attempt == 60)
                throw new StravaException(StravaErrorKind.Timeout, upload.GetProperty("status").GetString() ?? "");
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            using var status = await SendAsync(Request(HttpMethod.Get, $"/api/v3/uploads/{upload.GetProperty("id").GetInt64()}", accessToken), cancellationToken);
            upload = status.RootElement.Clone();
        }
        // The training is changed only once an activity id exists, so every failure above leaves
        // it untouched.
        training.StravaActivityId = upload.GetProperty("activity_id").GetInt64();
        training.StravaUploadedAt = DateTime.UtcNow;
    }

    private void EnsureConfigured()
    {
        if (!IsConfigured)
            throw new StravaException(StravaErrorKind.NotConfigured, "Strava-Zugangsdaten fehlen.");
    }

    /// <summary>The access token, refreshed first when it expires within the next minute.</summary>
    private async Task<string> AccessTokenAsync(CancellationToken cancellationToken)
    {
        var tokens = Tokens!;
        // The token is refreshed when less than a minute remains. With ExpiresAt 1000, it is
        // reused at now 900 (960 < 1000) and refreshed at now 950 (1010 > 1000).
        if (tokens.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds())
            return tokens.AccessToken;
        // The stored athlete name is carried over, because the token answer has none.
        tokens = await RequestTokensAsync("refresh_token", "refresh_token", tokens.RefreshToken, tokens.Athlete, cancellationToken);
        Settings.StravaTokens = JsonSerializer.Serialize(tokens);
        return tokens.AccessToken;
    }

    private async Task<StoredTokens> RequestTokensAsync(string grantType, string field, string value, string? athlete,
        CancellationToken cancellationToken)
    {
        // field is "code" for the first grant and "refresh_token" for a refresh. The token
        // endpoint gets the client secret in the form instead of a bearer header.
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = Settings.StravaClientId,
            ["client_secret"] = Settings.StravaClientSecret,
            ["grant_type"] = grantType,
            [field] = value,
        });
        using var answer = await SendAsync(new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/oauth/token") { Content = form }, cancellationToken);
        var root = answer.RootElement;
        return new StoredTokens(root.GetProperty("access_token").GetString()!, root.GetProperty("refresh_token").GetString()!,
            root.GetProperty("expires_at").GetInt64(), athlete);
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string accessToken, HttpContent? content = null)
        => new(method, BaseUrl + path) { Content = content, Headers = { Authorization = new AuthenticationHeaderValue("Bearer", accessToken) } };

    /// <summary>Sends the request and reads its JSON answer; failures become a typed StravaException.</summary>
    private static async Task<JsonDocument> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // This disposes the request and its content, including the upload form, on every path out.
        using var _ = request;
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken);
            // The body is read before the status is checked so that error messages include it.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
                return JsonDocument.Parse(body);
            var kind = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => StravaErrorKind.Unauthorized,
                HttpStatusCode.TooManyRequests => StravaErrorKind.RateLimited,
                _ => StravaErrorKind.Rejected,
            };
            throw new StravaException(kind, $"{(int)response.StatusCode} {body}");
        }
        catch (HttpRequestException ex)
        {
            throw new StravaException(StravaErrorKind.Network, ex.Message, ex);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new StravaException(StravaErrorKind.Timeout, ex.Message, ex);
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port. The probe is stopped so HttpListener can
        // bind that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
