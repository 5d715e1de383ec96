/*
 * Loads a meet fixture and shapes it for publishing. Read parses a JSON file into the meet object,
 * the session array and the gymnast array, and takes the source id from the options before the
 * file. It then passes the result through ForPublication, so every snapshot it returns has Session
 * X removed. ForScoreSession works on such a snapshot. It clones the gymnast rows and blanks the
 * scores and places of rows outside one chosen session, and the original rows stay unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelneNo.Publisher;

// Session X sessions, their rows and scratched gymnasts are stripped before publication.
internal sealed record MeetSnapshot(string SourceId, JsonObject Meet, JsonArray Sessions, JsonArray Gymnasts)
{
    public string Title => Meet["title"]?.GetValue<string>() ?? throw new InvalidDataException("The meet title is missing.");

    /// <summary>
    /// Trims and compares without regard to case, so " x " matches and a null code never does.
    /// </summary>
    internal static bool IsSessionX(string? code) => string.Equals(code?.Trim(), "X",
        StringComparison.OrdinalIgnoreCase);

    internal MeetSnapshot ForPublication()
    {
        // Collects the ids of excluded sessions without regard to case, so gymnast rows whose
        // sessionId is "x" still match a session whose id is "X".
        var excludedSessions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var session in Sessions)
        {
            var code = session?["id"]?.GetValue<string>()?.Trim();
            var label = session?["label"]?.GetValue<string>()?.Trim();
            // A session is excluded if its id is X or its label reads "Session X". A session with
            // no id is never added here.
            if (code is not null && (IsSessionX(code)
                    || string.Equals(label, "Session X", StringComparison.OrdinalIgnoreCase)))
                excludedSessions.Add(code);
        }
        // Scratched gymnasts are stripped even when no session is excluded.
        if (excludedSessions.Count == 0 && !Gymnasts.Any(gymnast =>
                gymnast?["scratched"]?.GetValue<bool>() == true
                || IsSessionX(gymnast?["sessionId"]?.GetValue<string>()?.Trim())
                || gymnast?["sessionId"]?.GetValue<string>()?.Trim() is { } sessionId
                    && excludedSessions.Contains(sessionId)))
            return this;

        // Builds a new record that keeps SourceId and Meet. Kept nodes are deep-cloned because a
        // JsonNode can belong to only one parent, and adding an attached node to a new array
        // throws.
        return this with
        {
            Sessions = new JsonArray(Sessions.Where(session => !excludedSessions.Contains(
                    session?["id"]?.GetValue<string>()?.Trim() ?? "")).Select(session => session?.DeepClone()).ToArray()),
            Gymnasts = new JsonArray(Gymnasts.Where(gymnast =>
                !(gymnast?["scratched"]?.GetValue<bool>() == true
                    || IsSessionX(gymnast?["sessionId"]?.GetValue<string>()?.Trim())
                    || gymnast?["sessionId"]?.GetValue<string>()?.Trim() is { } sessionId
                        && excludedSessions.Contains(sessionId)))
                .Select(gymnast => gymnast?.DeepClone()).ToArray())
        };
    }

    internal MeetSnapshot ForScoreSession(string? sessionId)
    {
        // No selected session keeps every score.
        if (sessionId is null) return this;
        // Session ids are compared exactly here, not case-insensitively as in ForPublication.
        if (!Sessions.Any(session => (string?)session?["id"] == sessionId))
            throw new InvalidDataException("The selected session is no longer in this meet. Select the meet again.");

        // Cloning keeps the scores in this snapshot intact while the copy is edited.
        var gymnasts = Gymnasts.DeepClone().AsArray();
        // Null entries and entries that are not objects are skipped.
        foreach (var gymnast in gymnasts.OfType<JsonObject>())
            WithholdOtherSessionScores(gymnast, sessionId);
        return this with { Gymnasts = gymnasts };
    }

    /// <summary>
    /// A row in the selected session keeps its results. In any other row each event cell (vault,
    /// bars, beam, floor, aa) under both scores and places is set to null. For example, a row in
    /// session "B" with "A" selected loses all ten cells.
    /// </summary>
    internal static void WithholdOtherSessionScores(JsonObject row, string sessionId)
    {
        if (sessionId is null || (string?)row["sessionId"] == sessionId)
            return;
        foreach (var container in new[] { "scores", "places" })
            foreach (var cell in new[] { "vault", "bars", "beam", "floor", "aa" })
                row[container][cell] = null;
    }

    public static MeetSnapshot Read(PublisherOptions options)
    {
        var root = JsonNode.Parse(File.ReadAllText(options.InputPath
            ?? throw new ArgumentException("Specify --input for a fixture.")))?.AsObject()
            ?? throw new JsonException("Invalid fixture.");
        // An explicit --source-id wins over the fixture's own sourceId.
        var source = options.SourceId ?? root["sourceId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(source)) throw new InvalidDataException("A stable sourceId is required for this local meet.");
        var meet = root["meet"]?.AsObject() ?? throw new InvalidDataException("Missing meet.");
        var sessions = root["sessions"]?.AsArray() ?? throw new InvalidDataException("Missing sessions.");
        var gymnasts = root["gymnasts"]?.AsArray() ?? throw new InvalidDataException("Missing gymnasts.");
        return new MeetSnapshot(source, meet, sessions, gymnasts).ForPublication();
    }
}
