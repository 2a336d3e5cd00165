// Stand-in for the backend web API that the app calls at WebServiceConstants.URL (shared/GAPS.md §5),
// and for the job that puts the PO snapshot on the FTP server (the FTP server itself is pyftpdlib,
// started by stubs/start). It answers exactly what RalsaVel/src/Service/*Service.cs and
// 002's UploadNewAssetService send and parse, working on the in-memory Store seeded from seed.json.
//
// Settings (command line --Name=value, environment Name / Ftp__User, or appsettings):
//   urls          where to listen (also --urls / ASPNETCORE_URLS); default http://127.0.0.1:5080
//   Seed          the seed file; default seed.json beside the program
//   Ftp:Url       what GetLastPOSnapshot sends as json_data_path; default ftp://127.0.0.1:2121
//   Ftp:Folder    the folder the FTP server serves, where the snapshot is written; default $TMPDIR/ralsavel-ftp
//   Ftp:User, Ftp:Password   what GetFTPCredentials sends; default ralsavel / ftp-secret
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using HttpJsonOptions = Microsoft.AspNetCore.Http.Json.JsonOptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RalsaVel.Server;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 512L * 1024 * 1024); // visit zips carry photos
builder.Logging.SetMinimumLevel(LogLevel.Warning);

// The app reads and writes JSON with Newtonsoft under the C# member names, so send those names as
// they are (snake_case, and PascalCase where the app's class has it) and read them case-insensitively
// (the web defaults do). The store reads and writes its JSON with the same options.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

var config = builder.Configuration;
var seedPath = config["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var ftpUrl = (config["Ftp:Url"] ?? "ftp://127.0.0.1:2121").TrimEnd('/');
var ftpFolder = config["Ftp:Folder"] ?? Path.Combine(Path.GetTempPath(), "ralsavel-ftp");
var ftpUser = config["Ftp:User"] ?? "ralsavel";
var ftpPassword = config["Ftp:Password"] ?? "ftp-secret";
Directory.CreateDirectory(ftpFolder);

var app = builder.Build();
var store = new Store(seedPath, app.Services.GetRequiredService<IOptions<HttpJsonOptions>>().Value.SerializerOptions);

// One line per call, so a test or the start script's log shows what the app asked.
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"[server] {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

// Calls without a token, and calls that need a Bearer token issued by PostAuthenticate (401 otherwise).
var open = app.MapGroup("api");
var api = app.MapGroup("api").AddEndpointFilter(async (ctx, next) =>
{
    var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
    var email = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? store.EmailForToken(header.Substring(7).Trim()) : null;
    if (email == null)
    {
        return Results.Unauthorized();
    }
    ctx.HttpContext.Items["email"] = email;
    return await next(ctx);
});
string Email(HttpContext ctx) => (string)ctx.Items["email"];

async Task<IResult> ReadZip(HttpRequest request, Func<ZipArchive, string> read)
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    body.Position = 0;
    try
    {
        using var zip = new ZipArchive(body, ZipArchiveMode.Read);
        var problem = read(zip);
        return problem == null ? Results.Ok() : Results.BadRequest(problem);
    }
    catch (Exception ex) when (ex is InvalidDataException || ex is JsonException || ex is FormatException)
    {
        return Results.BadRequest(ex.Message);
    }
}

// ---- accounts (AuthService) ----
// A1: a refused login is still 200, with success false and the message the login page shows.
open.MapPost("accounts/PostAuthenticate", ([FromBody] LoginBody body) =>
{
    var (success, token, message) = store.Login(body?.email, body?.password);
    return new { success, access_token = token, message };
});
// A2
api.MapGet("accounts/user/{email}/name", (string email) =>
{
    var u = store.FindUser(email);
    return u == null ? Results.NotFound() : Results.Ok(new { firstName = u.first_name, lastName = u.last_name });
});
// A3: 200 when the email is known (the mail is "sent" to the log), 401 when not.
open.MapGet("accounts/RequestPassword", (string email = null) =>
{
    var u = store.FindUser(email);
    if (u == null)
    {
        return Results.Unauthorized();
    }
    Console.WriteLine($"[server] password reminder mailed to {u.email}");
    return Results.Ok();
});

// ---- surveys (DownloadService.GetAllSurveysAsync) ----
api.MapGet("surveys/GetAllSurveyIds", () => store.SurveyIds());                                          // S1
api.MapGet("surveys", (long serverLastSyncTS = 0) => store.SurveysSince(serverLastSyncTS));               // S2
api.MapGet("surveys/GetByIds", (string comDelSurveyIds = null) => store.SurveysByIds(comDelSurveyIds));   // S3

// ---- sites (DownloadService.GetAllPOsAsync, PreloadData) ----
api.MapGet("pos/GetAllPOSForTimestamp", (long last_mod_on_ms = 0) => store.POsSince(last_mod_on_ms));    // P1
api.MapGet("pos/GetAllSurveyPOIds", () => store.OpenPOIds());                                             // P2
api.MapGet("pos/GetMultipleSurveyPOs", (string comma_delimited_survey_po_ids = null) => store.POsByIds(comma_delimited_survey_po_ids)); // P3

// ---- assets ----
api.MapGet("pos/GetSurveyAssetRelationshipsForTimestamp", (long last_mod_on_ms = 0) => store.AssetRelationships(last_mod_on_ms, true));               // R1
api.MapGet("pos/GetSurveyAssetRelationshipsWithoutAssetsForTimestamp", (long last_mod_on_ms = 0) => store.AssetRelationships(last_mod_on_ms, false)); // R2
api.MapGet("surveys/GetLastAssetSurveyTimesForLocationId", (int location_id) => store.AssetSurveyTimes(location_id));  // L1
api.MapGet("pos/GetAllAssetPropertiesForLocation", (int location_id) => store.AssetPropertiesForLocation(location_id)); // L2

// ---- first load over FTP (IAppSingleton.PreloadData) ----
api.MapGet("pos/GetFTPCredentials", () => new { username = ftpUser, password = ftpPassword });          // F1
// F2: the app fetches json_data_path + "/" + filename (002 AppSingleton.DownloadFileFromFTP).
api.MapGet("pos/GetLastPOSnapshot", () => store.Snapshot(ftpFolder, ftpUrl));

// ---- past visits (PastSurveysPage, MiniSurveyPage, ChangeAnswerPage, CorrectMapPointsPage) ----
api.MapGet("surveys/GetPastSurveys", (HttpContext ctx) => store.PastSurveys(Email(ctx)));               // H1
api.MapGet("surveys/DownloadMiniSurvey", (string surveyUuid = null) =>                                    // H2
{
    var mini = store.MiniSurvey(surveyUuid);
    return mini == null ? Results.NotFound() : Results.Ok(mini);
});
open.MapGet("surveys/GetRalsaVelAnswerPhoto", (string uuid = null) =>                                      // H3
{
    var photo = store.Photo(uuid);
    return photo == null ? Results.NotFound() : Results.File(photo, "image/jpeg");
});
api.MapPost("visits/AdjustVisitSurveyAnswer", ([FromBody] AdjustParams p) => store.Adjust(p, true, false));                    // H4
api.MapPost("visits/AdjustVisitSurveyAnswerCoordinates", ([FromBody] AdjustParams p) => store.Adjust(p, false, true));
api.MapPost("visits/AdjustVisitSurveyAnswerAndCoordinates", ([FromBody] AdjustParams p) => store.Adjust(p, true, true));
api.MapGet("surveys/GetSurveyQuestion", (long id) =>                                                      // H5
{
    var q = store.Question(id);
    return q == null ? Results.NotFound() : Results.Ok(q);
});
// M1: every filter is optional; the dates come as the phone's invariant-culture DateTime.ToString.
open.MapGet("surveys/GetAllMapPoints", (HttpRequest req) =>
{
    string Q(string name) => string.IsNullOrEmpty(req.Query[name]) ? null : req.Query[name].ToString();
    int? Int(string name) => int.TryParse(Q(name), out var v) ? v : null;
    DateTime? Date(string name) =>
        DateTime.TryParse(Q(name), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d
        : DateTime.TryParse(Q(name), out d) ? d : null;
    var photoUrl = $"{req.Scheme}://{req.Host}{req.PathBase}/api/surveys/GetRalsaVelAnswerPhoto?uuid=";
    return store.MapPoints(Int("project_id"), Int("order_number"), Int("customer_group_id"),
        long.TryParse(Q("location_no"), out var loc) ? loc : null, Q("technician"), Date("range_start"), Date("range_end"), photoUrl);
});

// ---- uploads: a raw zip body holding <uuid>/<uuid>.json and its photos ----
api.MapPost("visits/UploadNewAssetZip", (HttpRequest req, string new_asset_uuid) =>                       // U1
    ReadZip(req, zip => store.AddNewAsset(new_asset_uuid, zip)));
api.MapPost("visits/UploadVisitSurveyZip", (HttpRequest req, HttpContext ctx, string ralsavel_visit_survey_uuid) =>
    ReadZip(req, zip => store.AddVisit(ralsavel_visit_survey_uuid, Email(ctx), zip)));
api.MapPost("visits/UploadSupportEmailZip", (HttpRequest req, string support_email_uuid) =>
    ReadZip(req, zip => store.AddSupportEmail(support_email_uuid, zip)));

app.Lifetime.ApplicationStarted.Register(() =>
{
    Console.WriteLine($"[server] backend stand-in on {string.Join(", ", app.Urls)}; seed {seedPath}");
    Console.WriteLine($"[server] FTP snapshot folder {ftpFolder}, served as {ftpUrl} to {ftpUser}");
});
app.Run();

record LoginBody(string email, string password);
