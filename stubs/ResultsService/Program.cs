// A small working replacement of the PelneNo results service (shared/results-service.md), for
// trying and testing the Publisher where the hosted service can't be had. It keeps its meets in
// memory and answers only the calls the Publisher makes, plus the public meet page as JSON.
// Start: dotnet run --project stubs/ResultsService -- --urls http://127.0.0.1:43861
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var meets = new List<Meet>();
var editorTokens = new Dictionary<string, Meet>(StringComparer.Ordinal);
var editorSessions = new Dictionary<string, Meet>(StringComparer.Ordinal);
const string EditorCookie = "pelneno_editor";

// Links are built from the address the request came to.
static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/";
static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static IResult Error(int status, string code) => Results.Json(new { error = new { code } }, statusCode: status);
static string PublicUrl(HttpRequest request, Meet meet) => $"{Base(request)}{meet.Year}/{meet.Slug}";

// Basic credentials: the meet of the path, and its publishing password. Null means 401.
Meet? Authorized(HttpRequest request, Meet meet)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return null;
    string pair;
    try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
    catch (FormatException) { return null; }
    var colon = pair.IndexOf(':');
    return colon > 0 && pair[..colon] == meet.Id &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pair[(colon + 1)..]), Encoding.UTF8.GetBytes(meet.Password))
        ? meet : null;
}

Meet? Find(string meetId) => meets.FirstOrDefault(m => m.Id == meetId);

async Task<JsonObject> Body(HttpRequest request) =>
    await request.ReadFromJsonAsync<JsonObject>() ?? throw new BadHttpRequestException("A JSON object is required.");

app.MapPost("/api/v1/meets", async (HttpRequest request) =>
{
    var body = await Body(request);
    var requestId = (string?)body["requestId"];
    var retrySecret = (string?)body["retrySecret"];
    var fingerprint = (string?)body["sourceFingerprint"];
    if (body["meet"] is not JsonObject meetInfo || string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(retrySecret))
        return Error(422, "invalid_meet");
    lock (meets)
    {
        // The same request again gives the same receipt; the same request with another secret,
        // or another request for an already registered source, is a conflict.
        var earlier = meets.FirstOrDefault(m => m.RequestId == requestId);
        if (earlier is not null)
            return earlier.RetrySecret == retrySecret
                ? Results.Json(new { meetId = earlier.Id, publishingPassword = earlier.Password, publicUrl = PublicUrl(request, earlier) })
                : Error(409, "request_conflict");
        if (fingerprint is not null && meets.Any(m => m.Fingerprint == fingerprint))
            return Error(409, "source_registered");
        var title = (string?)meetInfo["title"];
        var slug = (string?)meetInfo["slug"];
        int? year = meetInfo["year"] is JsonValue y && y.TryGetValue<int>(out var value) ? value : null;
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(slug) || year is null)
            return Error(422, "invalid_meet");
        var unique = slug;
        for (var n = 2; meets.Any(m => m.Year == year && m.Slug == unique); n++) unique = $"{slug}-{n}";
        var meet = new Meet(Guid.NewGuid().ToString("D"), NewToken(), requestId, retrySecret, year.Value, unique)
        {
            Fingerprint = fingerprint,
            Info = meetInfo.DeepClone().AsObject(),
            Sessions = (body["sessions"] as JsonArray ?? []).OfType<JsonObject>().Select(s => s.DeepClone().AsObject()).ToList(),
            Gymnasts = (body["gymnasts"] as JsonArray ?? []).OfType<JsonObject>().Select(g => g.DeepClone().AsObject()).ToList(),
        };
        meets.Add(meet);
        return Results.Json(new { meetId = meet.Id, publishingPassword = meet.Password, publicUrl = PublicUrl(request, meet) });
    }
});

app.MapPost("/api/v1/meets/{meetId}/editor-link", (HttpRequest request, string meetId) =>
{
    lock (meets)
    {
        var meet = Find(meetId);
        if (meet is null) return Results.NotFound();
        if (Authorized(request, meet) is null) return Results.Unauthorized();
        var token = NewToken();
        editorTokens[token] = meet;
        return Results.Json(new { editorUrl = $"{Base(request)}edit#token={token}" });
    }
});

app.MapPost("/api/v1/editor/session", async (HttpContext context) =>
{
    var token = (string?)(await Body(context.Request))["token"];
    lock (meets)
    {
        // The link's token is spent on first use.
        if (token is null || !editorTokens.Remove(token, out var meet)) return Results.Unauthorized();
        var session = NewToken();
        editorSessions[session] = meet;
        context.Response.Cookies.Append(EditorCookie, session, new CookieOptions { HttpOnly = true, Path = "/" });
        return Results.Ok();
    }
});

app.MapGet("/api/v1/editor/session", (HttpRequest request) =>
{
    lock (meets)
    {
        if (request.Cookies[EditorCookie] is not { } session || !editorSessions.TryGetValue(session, out var meet))
            return Results.Unauthorized();
        return Results.Json(new { meet = meet.Info, publicUrl = PublicUrl(request, meet) });
    }
});

app.MapPost("/api/v1/meets/{meetId}/connect", async (HttpRequest request, string meetId) =>
{
    var body = await Body(request);
    var fingerprint = (string?)body["sourceFingerprint"];
    var ids = (body["gymnastIds"] as JsonArray ?? []).Select(id => (string?)id).ToArray();
    lock (meets)
    {
        var meet = Find(meetId);
        if (meet is null) return Results.NotFound();
        if (Authorized(request, meet) is null) return Results.Unauthorized();
        if (meet.Fingerprint is null)
        {
            // An older meet has no fingerprint: one gymnast of its roster proves the source, and
            // the fingerprint is kept from then on.
            if (ids.Length == 0) return Error(409, "source_unverified");
            if (fingerprint is null || !meet.Gymnasts.Any(g => ids.Contains((string?)g["id"])))
                return Error(409, "source_mismatch");
            meet.Fingerprint = fingerprint;
        }
        else if (meet.Fingerprint != fingerprint) return Error(409, "source_mismatch");
        return Results.Json(new { meetId = meet.Id, publicUrl = PublicUrl(request, meet), teamRule = (string?)meet.Info["teamRule"] });
    }
});

app.MapPost("/api/v1/meets/{meetId}/writer", async (HttpRequest request, string meetId) =>
{
    var sessionId = (string?)(await Body(request))["sessionId"];
    lock (meets)
    {
        var meet = Find(meetId);
        if (meet is null) return Results.NotFound();
        if (Authorized(request, meet) is null) return Results.Unauthorized();
        // A new writer ends the earlier one.
        meet.WriterToken = NewToken();
        var roster = meet.Gymnasts.Where(g => sessionId is null || (string?)g["sessionId"] == sessionId)
            .Select(g => new JsonObject
            {
                ["id"] = g["id"]?.DeepClone(), ["name"] = g["name"]?.DeepClone(), ["gym"] = g["gym"]?.DeepClone(),
                ["sessionId"] = g["sessionId"]?.DeepClone(), ["level"] = g["level"]?.DeepClone(), ["division"] = g["division"]?.DeepClone(),
            });
        return Results.Json(new { writerToken = meet.WriterToken, revision = meet.Revision, writerRoster = new JsonArray([.. roster]) });
    }
});

app.MapPost("/api/v1/meets/{meetId}/scores", async (HttpRequest request, string meetId) =>
{
    var body = await Body(request);
    var header = request.Headers.Authorization.ToString();
    lock (meets)
    {
        var meet = Find(meetId);
        if (meet is null) return Results.NotFound();
        if (meet.WriterToken is null || header != "Bearer " + meet.WriterToken) return Results.StatusCode(403);
        if (body["revision"] is not JsonValue revision || !revision.TryGetValue<int>(out var number) || number != meet.Revision)
            return Error(409, "revision_changed");
        var added = (body["gymnasts"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var changes = (body["changes"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var known = meet.Gymnasts.Concat(added).Select(g => (string?)g["id"]).ToHashSet();
        // Everything is checked before anything is kept, so a refused write changes nothing.
        if (changes.Any(c => !known.Contains((string?)c["gymnastId"]) || c["scores"] is not JsonObject))
            return Error(422, "unknown_gymnast");
        foreach (var session in (body["sessions"] as JsonArray ?? []).OfType<JsonObject>())
            if (!meet.Sessions.Any(s => (string?)s["id"] == (string?)session["id"]))
                meet.Sessions.Add(session.DeepClone().AsObject());
        foreach (var gymnast in added)
            if (!meet.Gymnasts.Any(g => (string?)g["id"] == (string?)gymnast["id"]))
                meet.Gymnasts.Add(gymnast.DeepClone().AsObject());
        foreach (var change in changes)
            meet.Gymnasts.First(g => (string?)g["id"] == (string?)change["gymnastId"])["scores"] = change["scores"]!.DeepClone();
        // Only the apparatus that the write names change on the board.
        if (body["board"] is JsonObject board)
            foreach (var (apparatus, gymnastId) in board)
                meet.Board[apparatus] = gymnastId?.DeepClone();
        meet.Revision++;
        return Results.Json(new { revision = meet.Revision });
    }
});

app.MapGet("/{year:int}/{slug}", (int year, string slug) =>
{
    lock (meets)
    {
        var meet = meets.FirstOrDefault(m => m.Year == year && m.Slug == slug);
        if (meet is null) return Results.NotFound();
        return Results.Json(new
        {
            meet = meet.Info,
            sessions = new JsonArray([.. meet.Sessions.Select(s => s.DeepClone())]),
            gymnasts = new JsonArray([.. meet.Gymnasts.Select(g => g.DeepClone())]),
            board = meet.Board.DeepClone(),
            revision = meet.Revision,
        });
    }
});

app.Run();

sealed class Meet(string id, string password, string requestId, string retrySecret, int year, string slug)
{
    public string Id { get; } = id;
    public string Password { get; } = password;
    public string RequestId { get; } = requestId;
    public string RetrySecret { get; } = retrySecret;
    public int Year { get; } = year;
    public string Slug { get; } = slug;
    public string? Fingerprint { get; set; }
    public JsonObject Info { get; init; } = [];
    public List<JsonObject> Sessions { get; init; } = [];
    public List<JsonObject> Gymnasts { get; init; } = [];
    public JsonObject Board { get; } = new() { ["vault"] = null, ["bars"] = null, ["beam"] = null, ["floor"] = null };
    public string? WriterToken { get; set; }
    public int Revision { get; set; }
}
