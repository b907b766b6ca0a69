// Stand-in for Strava's web API (Strava can't be reached here): a loopback server with the calls that
// StravaClient makes. It knows one registered application (ClientId, ClientSecret) and one athlete
// (AthleteFirstName, AthleteLastName), all set as --Name value on the command line. The authorize
// page approves at once and sends the browser back with a code; the token endpoint exchanges codes
// and refresh tokens for access tokens that expire after TokenLifetimeSeconds; uploads take a FIT,
// TCX or GPX file, check its format, reject a file already uploaded, and give it an activity id.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace StravaServer;

public static class StandInStrava
{
    public static void Main(string[] args) => Build(args).Run();

    private sealed record Upload(long Id, string? Error, long? ActivityId);

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var config = app.Configuration;
        var clientId = config["ClientId"] ?? "12345";
        var clientSecret = config["ClientSecret"] ?? "geheim";
        var lifetime = TimeSpan.FromSeconds(config.GetValue("TokenLifetimeSeconds", 21600));
        var athlete = new { id = 1, firstname = config["AthleteFirstName"] ?? "Erika", lastname = config["AthleteLastName"] ?? "Muster" };
        var codes = new ConcurrentDictionary<string, bool>();
        var accessTokens = new ConcurrentDictionary<string, DateTimeOffset>();
        var refreshTokens = new ConcurrentDictionary<string, bool>();
        var uploads = new ConcurrentDictionary<long, Upload>();
        var activities = new ConcurrentDictionary<string, long>(); // file hash -> activity id
        var files = new ConcurrentDictionary<long, string>(); // activity id -> description
        long lastId = 1000;

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        static IResult Error(int status, string message, string resource, string field) =>
            Results.Json(new { message, errors = new[] { new { resource, field, code = "invalid" } } }, statusCode: status);
        bool Authorized(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
            && accessTokens.TryGetValue(header["Bearer ".Length..], out var expires) && expires > DateTimeOffset.UtcNow;
        object Status(Upload upload) => new
        {
            id = upload.Id, id_str = upload.Id.ToString(), error = upload.Error, activity_id = upload.ActivityId,
            status = upload.Error != null ? "There was an error processing your activity." : "Your activity is ready.",
        };

        // The athlete approves every request of the registered application.
        app.MapGet("/oauth/authorize", (string client_id, string redirect_uri, string? scope, string? state) =>
        {
            var code = NewToken();
            if (client_id == clientId) codes[code] = true;
            var answer = client_id == clientId ? $"code={code}&scope={Uri.EscapeDataString(scope ?? "read")}" : "error=access_denied";
            return Results.Redirect($"{redirect_uri}?state={Uri.EscapeDataString(state ?? "")}&{answer}");
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return Error(401, "Authorization Error", "Application", "client_id");
            var exchange = form["grant_type"] == "authorization_code";
            var valid = exchange ? codes.TryRemove(form["code"].ToString(), out _)
                : form["grant_type"] == "refresh_token" && refreshTokens.TryRemove(form["refresh_token"].ToString(), out _);
            if (!valid)
                return Error(400, "Bad Request", exchange ? "AuthorizationCode" : "RefreshToken", exchange ? "code" : "refresh_token");
            var (access, refresh, expires) = (NewToken(), NewToken(), DateTimeOffset.UtcNow + lifetime);
            accessTokens[access] = expires;
            refreshTokens[refresh] = true;
            return Results.Json(new
            {
                token_type = "Bearer", access_token = access, refresh_token = refresh,
                expires_at = expires.ToUnixTimeSeconds(), expires_in = (long)lifetime.TotalSeconds,
                athlete = exchange ? athlete : null,
            });
        });

        app.MapGet("/api/v3/athlete", (HttpRequest request) =>
            Authorized(request) ? Results.Json(athlete) : Error(401, "Authorization Error", "Athlete", "access_token"));

        app.MapPost("/api/v3/uploads", async (HttpRequest request) =>
        {
            if (!Authorized(request))
                return Error(401, "Authorization Error", "Athlete", "access_token");
            var form = await request.ReadFormAsync();
            var dataType = form["data_type"].ToString();
            if (form.Files["file"] is not { } file)
                return Error(400, "Bad Request", "Upload", "file");
            if (dataType is not ("fit" or "tcx" or "gpx"))
                return Error(400, "Bad Request", "Upload", "data_type");
            using var buffer = new MemoryStream();
            await file.OpenReadStream().CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var id = Interlocked.Increment(ref lastId);
            string? error = null;
            long? activityId = null;
            if (!WellFormed(dataType, bytes))
                error = "Improperly formatted data.";
            else if (activities.TryGetValue(Convert.ToHexString(SHA256.HashData(bytes)), out var existing))
                error = $"{file.FileName} duplicate of activity {existing}";
            else
            {
                activityId = Interlocked.Increment(ref lastId);
                activities[Convert.ToHexString(SHA256.HashData(bytes))] = activityId.Value;
                files[activityId.Value] = $"{dataType} file {file.FileName}, {bytes.Length} bytes, uploaded {DateTime.UtcNow:u}";
            }
            uploads[id] = new Upload(id, error, activityId);
            // Like Strava, the first answer only says that the file is being processed.
            return Results.Json(new { id, id_str = id.ToString(), error = (string?)null, status = "Your activity is still being processed.", activity_id = (long?)null },
                statusCode: 201);
        });

        app.MapGet("/api/v3/uploads/{id:long}", (long id, HttpRequest request) =>
            !Authorized(request) ? Error(401, "Authorization Error", "Athlete", "access_token")
            : uploads.TryGetValue(id, out var upload) ? Results.Json(Status(upload)) : Error(404, "Record Not Found", "Upload", "id"));

        // The activity's page, as the browser opens it.
        app.MapGet("/activities/{id:long}", (long id) =>
            files.TryGetValue(id, out var text) ? Results.Text($"Activity {id}: {text}\n") : Results.NotFound());

        return app;
    }

    /// <summary>A FIT file carries ".FIT" in its header; TCX and GPX are XML with their root element.</summary>
    private static bool WellFormed(string dataType, byte[] bytes)
    {
        if (dataType == "fit")
            return bytes.Length >= 14 && bytes[0] is 12 or 14 && System.Text.Encoding.ASCII.GetString(bytes, 8, 4) == ".FIT";
        try
        {
            var root = XDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes)).Root!.Name.LocalName;
            return root == (dataType == "tcx" ? "TrainingCenterDatabase" : "gpx");
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }
}
