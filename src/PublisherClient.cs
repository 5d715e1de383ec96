/*
 * Registers a local meet with a results service over HTTP, keeps the registration and its receipt
 * in a locked local store, and then uses that receipt to mint editor links, claim a score writer
 * and push scores. A first publish or a connect to an existing published meet must save a receipt
 * before the editor-link, resubmit and live methods can run; each of those reads the receipt back
 * and sends the meet ID and publishing password as Basic credentials. Score writes then switch to
 * the writer's Bearer token and carry a revision, which each write takes from the previous
 * acknowledgement. All requests share one HttpClient whose base address is the configured server,
 * and every link the service returns is checked against that server before it is used or saved.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelneNo.Publisher;

/// <summary>
/// Owns one HttpClient per instance, so callers must dispose it; the snapshot reader and the
/// connection verifier are supplied by whoever constructs it.
/// </summary>
internal sealed class PublisherClient : IDisposable
{
    internal const string TopThreeTeamRule = "session-level-top3";
    private readonly PublisherOptions options;
    private readonly Uri server;
    private readonly HttpClient http;
    private readonly string sourceId;
    /// <summary>
    /// Called on each publish to get the meet as it is now, so a changed local meet is caught by
    /// comparing its SourceId.
    /// </summary>
    private readonly Func<Task<MeetSnapshot>> readSnapshot;
    /// <summary>
    /// Takes whether to include the roster and returns gymnast IDs; with false it is called only
    /// for the checks it performs, and its result is ignored.
    /// </summary>
    private readonly Func<bool, Task<string[]>> verifyConnectionSource;
    /// <summary>
    /// Set only through ForProScore's initializer; when it is null, ResubmitAsync reads scores from
    /// the fixture instead.
    /// </summary>
    private Func<string, Task<Dictionary<string, JsonObject>>> ReadRegisteredScores { get; init; }
    /// <summary>
    /// Every load and save of the registration happens while a lease from Acquire is held.
    /// </summary>
    private readonly RegistrationStore store;

    /// <summary>
    /// The reader always returns the same snapshot, so the source checks against it can only fail
    /// if the snapshot's SourceId changes.
    /// </summary>
    public PublisherClient(PublisherOptions options, MeetSnapshot snapshot)
        : this(options, snapshot.SourceId, () => Task.FromResult(snapshot))
    {
    }

    public PublisherClient(
        PublisherOptions options,
        string sourceId,
        Func<Task<MeetSnapshot>> readSnapshot,
        Func<bool, Task<string[]>>? verifyConnectionSource = null)
    {
        this.options = options;
        this.sourceId = sourceId;
        this.readSnapshot = readSnapshot;
        // The default verifier rereads the snapshot and throws if its source changed; with the
        // roster it keeps only distinct IDs of exactly 24 lowercase hex characters, so "ABC…" or a
        // 23-character ID is dropped.
        this.verifyConnectionSource = verifyConnectionSource ?? (async (includeRoster) =>
        {
            var current = await readSnapshot();
            if (current.SourceId != sourceId)
                throw new InvalidDataException("The selected local meet changed. Select the meet again.");
            return includeRoster
                ? current.ForPublication().Gymnasts.OfType<JsonObject>().Select(row => (string?)row["id"])
                    .Where(id => id is not null && id.Length == 24 && id.All(char.IsAsciiHexDigitLower)).Cast<string>().Distinct().ToArray()
                : Array.Empty<string>();
        });
        server = options.Server;
        store = new RegistrationStore(options, sourceId);
        // Redirects are not followed, so any 3xx reply is not a success status and ends in
        // RequireSuccess's generic error; requests give up after 15 seconds.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });
        http.BaseAddress = server;
        http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Reads the meet, its connection IDs and its registered scores from ProScore instead of a
    /// fixed snapshot.
    /// </summary>
    public static PublisherClient ForProScore(PublisherOptions options, ProScoreReader reader, ProScoreMeet entry)
        => new(
            options,
            entry.SourceId,
            () => reader.ReadMeetAsync(entry.Id),
            includeRoster => reader.ReadConnectionIdsAsync(entry, includeRoster))
        { ReadRegisteredScores = session => reader.ReadRegisteredScoresAsync(entry, session) };

    internal string ArchiveAccess(string expectedMeetId) => store.Archive(expectedMeetId);

    /// <summary>
    /// The lease covers only the load, so the returned registration may be replaced by a later
    /// save.
    /// </summary>
    public LocalRegistration? ReadLocal()
    {
        using (store.Acquire()) return store.Load();
    }

    public async Task<MeetReceipt> PublishAsync(bool? enableTeamAwards = null, string? sessionId = null)
    {
        using var lease = store.Acquire();
        var registration = store.Load();
        // Once a receipt is saved, later calls return it without contacting the service.
        if (registration?.Receipt is not null) return registration.Receipt;
        // The enrollment token is fetched and sent only when the server uses HTTPS.
        var enrollmentToken = server.Scheme == Uri.UriSchemeHttps
            ? EnrollmentStore.TokenFor(options) : null;
        var selected = (await readSnapshot()).ForPublication().ForScoreSession(sessionId);
        if (selected.SourceId != sourceId)
            throw new InvalidDataException("The selected meet has changed. Select the meet again.");
        // The registration is created and saved before the request is sent, so a retry after a
        // failed request reuses the same RequestId and RetrySecret and the team rule chosen the
        // first time.
        if (registration is null)
        {
            // A null argument keeps the meet's own teamRule, true selects TopThreeTeamRule, and
            // false removes the rule.
            var teamRule = enableTeamAwards is null
                ? selected.Meet["teamRule"]?.GetValue<string>()
                : enableTeamAwards.Value ? TopThreeTeamRule : null;
            registration = LocalRegistration.Create(teamRule);
            store.Save(registration);
        }
        // The meet is cloned so that setting or removing teamRule does not change the snapshot's
        // own object.
        var meet = selected.Meet.DeepClone().AsObject();
        if (registration.TeamRule is null) meet.Remove("teamRule");
        else meet["teamRule"] = registration.TeamRule;
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/meets");
        if (enrollmentToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", enrollmentToken);
        request.Content = JsonContent.Create(new
        {
            registration.RequestId,
            registration.RetrySecret,
            sourceFingerprint = SourceFingerprint(),
            meet,
            sessions = selected.Sessions,
            gymnasts = selected.Gymnasts
        });
        using var response = await http.SendAsync(request);
        RequireSuccess(response);
        var receipt = await response.Content.ReadFromJsonAsync<MeetReceipt>(RegistrationStore.Json)
            ?? throw new InvalidDataException("Empty service receipt. Retry first publish.");
        // If any check here or in CheckedLink throws, no receipt is saved and the next call sends
        // the same registration again.
        if (string.IsNullOrWhiteSpace(receipt.MeetId) ||
            string.IsNullOrWhiteSpace(receipt.PublishingPassword))
            throw new InvalidDataException("Incomplete service receipt. Retry first publish.");
        CheckedLink(receipt.PublicUrl, editor: false);
        // The with copy keeps RequestId, RetrySecret and TeamRule and only adds the receipt.
        store.Save(registration with { Receipt = receipt });
        return receipt;
    }

    public async Task<Uri> NewEditorLinkAsync()
    {
        var receipt = ReadLocal()?.Receipt
            ?? throw new InvalidOperationException("Publish this meet first.");
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"api/v1/meets/{Uri.EscapeDataString(receipt.MeetId)}/editor-link");
        // The credential is the Base64 of the UTF-8 text "meetId:password".
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{receipt.MeetId}:{receipt.PublishingPassword}")));
        request.Content = JsonContent.Create(new { });
        using var response = await http.SendAsync(request);
        RequireSuccess(response);
        var link = await response.Content.ReadFromJsonAsync<JsonObject>();
        return CheckedLink((string?)link?["editorUrl"], editor: true);
    }

    public async Task<JsonObject> VerifyEditorAccessAsync()
    {
        // CheckedLink has already required the fragment to start with "#token=", so [7..] drops
        // exactly that prefix; "#token=a%2Fb" yields "a/b".
        var link = (await NewEditorLinkAsync()).Fragment;
        var token = Uri.UnescapeDataString(link[7..]);
        using var first = await http.PostAsJsonAsync(
            "api/v1/editor/session", new { token });
        RequireSuccess(first);
        // This GET carries no Authorization header, so it relies on what the handler keeps from
        // the POST reply, such as cookies, which HttpClientHandler stores by default.
        using var confirmed = await http.GetAsync("api/v1/editor/session");
        RequireSuccess(confirmed);
        var state = await confirmed.Content.ReadFromJsonAsync<JsonObject>();
        // Only the meet title and a public URL that passes CheckedLink are returned; a missing
        // title throws.
        return new JsonObject
        {
            ["title"] = (string?)state?["meet"]?["title"] ??
                throw new InvalidDataException("Missing editor meet."),
            ["publicUrl"] = CheckedLink(
                (string?)state?["publicUrl"], editor: false).AbsoluteUri
        };
    }

    public Uri CheckedLink(string? value, bool editor)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != server.Scheme || uri.IdnHost != server.IdnHost ||
            uri.Port != server.Port || uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 || !uri.AbsolutePath.StartsWith(server.AbsolutePath,
                StringComparison.Ordinal))
            throw new InvalidDataException("The service returned an unexpected link.");
        // The remainder after the server's path is what the editor and public rules below test.
        var path = uri.AbsolutePath[server.AbsolutePath.Length..];
        bool valid = editor
            ? path == "edit" && uri.Fragment.StartsWith("#token=", StringComparison.Ordinal)
                && uri.Fragment.Length > "#token=".Length
            : uri.Fragment.Length == 0 && Regex.IsMatch(path,
                @"\A[0-9]{4}/[a-z0-9]+(?:-[a-z0-9]+)*\z");
        if (!valid)
            throw new InvalidDataException("The service returned an unexpected link.");
        return uri;
    }

    private static void RequireSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // 422 is matched by number; any other failure, including a redirect, gets the generic
        // retry message.
        var action = response.StatusCode switch
        {
            HttpStatusCode.Conflict => "The meet or address conflicts with an existing registration. Check the meet and retry with the original saved access.",
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "The service rejected this meet's credentials.",
            HttpStatusCode.BadRequest or (HttpStatusCode)422 => "The service rejected the submitted meet details.",
            _ => "The service could not finish this operation. Try again."
        };
        // The status code travels with the exception, so callers can tell the failures apart
        // without parsing the message.
        throw new HttpStatusRequestException(action, null, response.StatusCode);
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// The hash depends only on the fixed prefix and sourceId, so the same local source gives the
    /// same 64-character lowercase hex value on any PC.
    /// </summary>
    private string SourceFingerprint()
    {
        var text = "pelneno-publisher/meet/v1\n" + sourceId;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    internal async Task<MeetReceipt> ConnectAsync(string meetId, string publishingPassword)
    {
        // The ID must be a non-empty GUID in hyphenated "D" form after trimming; the password must
        // be 1 to 128 ASCII letters, digits, hyphens or underscores.
        if (!Guid.TryParseExact(meetId.Trim(), "D", out var remoteId) || remoteId == Guid.Empty)
            throw new ArgumentException("Enter the published meet ID shown under Meet Access & Recovery on the original PC.");
        if (string.IsNullOrEmpty(publishingPassword) || publishingPassword.Length > 128 ||
            publishingPassword.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new ArgumentException("Enter the publishing password exactly as it appears on the original PC.");
        // "D" formatting lowercases the GUID, so an ID typed in capitals is sent and compared in
        // lowercase.
        var remoteIdText = remoteId.ToString("D");
        using var lease = store.Acquire();
        var local = store.Load();
        var currentReceipt = local?.Receipt;
        // The saved receipt is compared case-insensitively, but the service's echo below must
        // match the lowercase text exactly.
        if (currentReceipt is not null &&
            !string.Equals(currentReceipt.MeetId, remoteIdText, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "This local meet already has saved access to a different published meet. Select the matching local meet.");
        var fingerprint = SourceFingerprint();
        // Each attempt builds a new request, because an HttpRequestMessage cannot be sent twice.
        async Task<HttpResponseMessage> submit(string[] ids)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"api/v1/meets/{remoteIdText}/connect");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{remoteIdText}:{publishingPassword}")));
            request.Content = JsonContent.Create(new { sourceFingerprint = fingerprint, gymnastIds = ids });
            return await http.SendAsync(request);
        }
        // Run first without the roster so that a changed local meet fails before any credentials
        // are sent.
        await verifyConnectionSource(false);
        using var first = await submit([]);
        HttpResponseMessage? legacy = null;
        try
        {
            var confirmed = first;
            // Only a 409 whose error code is "source_unverified" gets a second attempt with the
            // roster IDs; any other 409 ends in the mismatch message below.
            if (first.StatusCode == HttpStatusCode.Conflict && await ErrorCodeAsync(first) == "source_unverified")
            {
                var rosterIds = await verifyConnectionSource(true);
                // An empty roster fails here instead of sending a request that cannot match.
                if (rosterIds.Length == 0)
                    throw new InvalidDataException(
                        "This older published meet needs a matching gymnast from the original ProScore roster. Restore that meet backup and try again.");
                legacy = await submit(rosterIds);
                confirmed = legacy;
            }
            if (confirmed.StatusCode == HttpStatusCode.Conflict)
                throw new InvalidDataException(
                    "These credentials belong to a different ProScore meet, or its roster could not be matched. Select the original local meet or restore its backup.");
            RequireSuccess(confirmed);
            var confirmation = await confirmed.Content.ReadFromJsonAsync<JsonObject>();
            // The service must echo exactly the lowercase ID that was requested, or nothing is
            // saved.
            if ((string?)confirmation?["meetId"] != remoteIdText)
                throw new InvalidDataException("The results service did not confirm the requested meet ID.");
            var publicUrl = CheckedLink((string?)confirmation?["publicUrl"], editor: false);
            var teamRule = (string?)confirmation?["teamRule"];
            var receipt = new MeetReceipt(remoteIdText, publishingPassword, publicUrl.AbsoluteUri);
            // Without a local registration a new one is made, and the service's team rule replaces
            // whatever rule was stored locally.
            var current = local ?? LocalRegistration.Create(null);
            store.Save(current with { Receipt = receipt, TeamRule = teamRule });
            ConnectionService.Save(options);
            return receipt;
        }
        finally
        {
            // The first response is disposed by its using; the second exists only after a retry
            // and is disposed here.
            legacy?.Dispose();
        }
    }

    /// <summary>
    /// Reads the code from a body shaped like {"error":{"code":…}}; a body that is not valid JSON
    /// or has no such object gives null.
    /// </summary>
    private static async Task<string?> ErrorCodeAsync(HttpResponseMessage response)
    {
        try
        {
            var root = await response.Content.ReadFromJsonAsync<JsonObject>();
            return root?["error"] is JsonObject error ? (string?)error["code"] : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<Dictionary<string, JsonObject>> ReadFixtureScoresAsync(string? sessionId)
    {
        // With an input path the scores come from that file; otherwise from the same reader the
        // publish used.
        MeetSnapshot fixture = options.InputPath is null
            ? await readSnapshot()
            : MeetSnapshot.Read(options);
        var publishedFixture = fixture.ForPublication();
        if (publishedFixture.SourceId != sourceId)
            throw new InvalidDataException(
                "The selected meet changed. Select it again.");
        // A session that is no longer in the meet is refused instead of sending an empty set.
        if (sessionId is not null && !publishedFixture.Sessions.Any(
            session => (string?)session?["id"] == sessionId))
            throw new InvalidDataException(
                "The selected session is no longer in the local meet.");
        // Keys are compared ordinally, and two gymnasts with the same ID make ToDictionary throw.
        return publishedFixture.Gymnasts.OfType<JsonObject>()
            .Where(gymnast => sessionId is null ||
                (string?)gymnast["sessionId"] == sessionId)
            .ToDictionary(
                gymnast => gymnast["id"]!.GetValue<string>(),
                gymnast => gymnast["scores"]!.AsObject(),
                StringComparer.Ordinal);
    }

    public async Task<int> ResubmitAsync(string? sessionId)
    {
        // The lease is held through the claim and the write, so no other locked store operation
        // can run in between.
        using var lease = store.Acquire();
        var receipt = store.Load()?.Receipt
            ?? throw new InvalidOperationException("Publish this meet first.");
        var writer = await ClaimWriterAsync(receipt, sessionId, CancellationToken.None);
        // A ProScore meet reads its saved scores from ProScore, a fixture from its --input file.
        var saved = ReadRegisteredScores is null
            ? await ReadFixtureScoresAsync(sessionId)
            : await ReadRegisteredScores(sessionId!);
        // Only gymnasts that the service published can take a score; the rest are not sent.
        var published = RosterIds(writer);
        // All saved scores on the writer's roster are sent in one write at the writer's starting
        // revision, and the count sent is returned.
        var changes = saved.Where(pair => published.Contains(pair.Key))
            .Select(pair => new ScoreChange(pair.Key, pair.Value)).ToArray();
        await WriteScoresAsync(receipt, writer, writer.Revision, sessionId, changes, null, null, null, CancellationToken.None);
        return changes.Length;
    }

    /// <summary>
    /// Runs until the token is cancelled or a read or write throws; it holds no store lease while
    /// it runs.
    /// </summary>
    public async Task RunLiveAsync(ProScoreMeet meet, Action<string> report, CancellationToken token, string? sessionId = null)
    {
        var receipt = ReadLocal()?.Receipt
            ?? throw new InvalidOperationException("Publish this meet first.");
        if (meet.SourceId != sourceId)
            throw new InvalidDataException("The selected meet changed. Select it again.");
        // Each later write passes the revision returned by the write before it.
        var writer = await ClaimWriterAsync(receipt, sessionId, token);
        var revision = writer.Revision;
        var published = RosterIds(writer);
        using var queue = new ProScoreReader.LiveQueue(meet);
        var cursor = await queue.WatermarkAsync(token);
        var roster = await queue.RosterAsync(token);
        // Holds the last scores sent for each gymnast, so unchanged scores are not sent again.
        var uploaded = new Dictionary<string, JsonObject>(StringComparer.Ordinal);

        // Eligible athletes of the chosen session that the service has not published yet are
        // late entries; they are read and sent in batches of at most 100 numbers.
        async Task AddLateEntriesAsync()
        {
            var late = roster.Eligible.Where(pair => !published.Contains(pair.Key) &&
                    (sessionId is null || roster.Details[pair.Key].SessionId == sessionId))
                .Select(pair => pair.Value).ToArray();
            // For example, 250 late entries are read as 100, 100 and 50.
            for (var start = 0; start < late.Length; start += 100)
            {
                var additions = await queue.ReadAdditionsAsync(late.Skip(start).Take(100).ToArray(), token);
                // A batch that yields no gymnasts is skipped without a write.
                if (additions.Gymnasts.Length == 0) continue;
                revision = await WriteScoresAsync(receipt, writer, revision, sessionId, [], additions.Gymnasts,
                    additions.Sessions, null, token);
                foreach (var gymnast in additions.Gymnasts)
                {
                    // IDs are added to the published set only after the write succeeds, so later
                    // score changes for them are sent.
                    published.Add(gymnast["id"]!.GetValue<string>());
                    uploaded[gymnast["id"]!.GetValue<string>()] = gymnast["scores"]!.AsObject();
                }
                report($"{additions.Gymnasts.Length} late {(additions.Gymnasts.Length == 1 ? "entry" : "entries")} added");
            }
        }

        await AddLateEntriesAsync();
        // The scores as they are now go first, with the board through the starting cursor.
        foreach (var pair in await queue.ScoresAsync(null, token, sessionId))
            if (published.Contains(pair.Key)) uploaded[pair.Key] = pair.Value;
        var board = await queue.LatestBoardAsync([1, 2, 3, 4], cursor, sessionId, uploaded, roster.Details, token);
        revision = await WriteScoresAsync(receipt, writer, revision, sessionId,
            uploaded.Select(pair => new ScoreChange(pair.Key, pair.Value)).ToArray(), null, null, board, token);
        report($"{uploaded.Count} current {(uploaded.Count == 1 ? "score" : "scores")} sent");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // The cursor moves to the page's last ID only when the page has rows; an empty page
            // waits three seconds and polls again.
            var page = await queue.PollAsync(cursor, token);
            if (page.Count == 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), token);
                continue;
            }
            cursor = page.LastId;
            // A number that is neither eligible nor excluded is new to the roster: read it again.
            if (page.Numbers.Any(number => !roster.Eligible.ContainsValue(number) && !roster.Excluded.Contains(
                    ProScoreReader.PublicId(meet.SourceId, number.ToString(CultureInfo.InvariantCulture)))))
            {
                roster = await queue.RosterAsync(token);
                await AddLateEntriesAsync();
            }
            // Only roster numbers that appear on this page and belong to published gymnasts are
            // reread.
            var numbers = roster.Eligible.Where(pair => published.Contains(pair.Key) &&
                page.Numbers.Contains(pair.Value)).Select(pair => pair.Value).ToArray();
            // A score counts as changed only if it differs from the last one sent; if nothing
            // changed, no write is made, but the cursor has already moved on.
            var changes = (await queue.ScoresAsync(numbers, token, sessionId))
                .Where(pair => published.Contains(pair.Key) &&
                    !(uploaded.TryGetValue(pair.Key, out var sent) && JsonNode.DeepEquals(sent, pair.Value)))
                .Select(pair => new ScoreChange(pair.Key, pair.Value)).ToArray();
            if (changes.Length == 0) continue;
            foreach (var change in changes) uploaded[change.GymnastId] = change.Scores;
            // The board is built from the page's events up to the page's last ID, using the scores
            // sent so far.
            board = await queue.LatestBoardAsync(page.Events, page.LastId, sessionId, uploaded, roster.Details, token);
            revision = await WriteScoresAsync(receipt, writer, revision, sessionId, changes, null, null, board, token);
            report($"{changes.Length} {(changes.Length == 1 ? "score" : "scores")} sent");
        }
    }

    /// <summary>
    /// A missing roster gives an empty set, and rows without a string id are skipped.
    /// </summary>
    private static HashSet<string> RosterIds(LiveWriter writer) =>
        (writer.WriterRoster ?? []).OfType<JsonObject>().Select(row => (string?)row["id"])
            .OfType<string>().ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The request body carries the session ID, or null when no session was chosen.
    /// </summary>
    private async Task<LiveWriter> ClaimWriterAsync(MeetReceipt receipt, string? sessionId, CancellationToken token)
    {
        // A new writer ends the meet's earlier one, on this PC or another.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"api/v1/meets/{Uri.EscapeDataString(receipt.MeetId)}/writer");
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{receipt.MeetId}:{receipt.PublishingPassword}")));
        request.Content = JsonContent.Create(new { sessionId });
        using var response = await http.SendAsync(request, token);
        // Both writer claims and score writes go through the same status check.
        CheckResubmitStatus(response);
        return await response.Content.ReadFromJsonAsync<LiveWriter>(RegistrationStore.Json)
            ?? throw new InvalidDataException("The service did not grant score updates for this meet.");
    }

    /// <summary>
    /// The writer's Bearer token replaces the meet password here, and the acknowledged revision is
    /// returned for the caller's next write.
    /// </summary>
    private async Task<int> WriteScoresAsync(MeetReceipt receipt, LiveWriter writer, int revision,
        string? sessionId, ScoreChange[] changes, JsonObject[]? gymnasts, JsonObject[]? sessions,
        JsonObject? board, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"api/v1/meets/{Uri.EscapeDataString(receipt.MeetId)}/scores");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", writer.WriterToken);
        request.Content = JsonContent.Create(new { revision, sessionId, changes, gymnasts, sessions, board });
        using var response = await http.SendAsync(request, token);
        CheckResubmitStatus(response);
        var ack = await response.Content.ReadFromJsonAsync<WriteAck>(RegistrationStore.Json)
            ?? throw new InvalidDataException("The service did not confirm the scores.");
        return ack.Revision;
    }

    /// <summary>
    /// A 409 means the revision no longer matches; 401, 403 and 410 mean the registration or its
    /// access is no longer accepted; other failures fall through to RequireSuccess.
    /// </summary>
    private static void CheckResubmitStatus(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException(
                "The published meet changed while its scores were being read. Check the results, then choose Update Meet Info again.");
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or
            HttpStatusCode.Gone)
            throw new InvalidOperationException(
                "The service could not verify this registered meet or its update access. Check the meet ID and password with the director. If the director confirms deletion, use File > Archive Saved Meet Access on this PC before registering or connecting to a replacement.");
        RequireSuccess(response);
    }

    /// <summary>
    /// WriterRoster lists the gymnasts the service has published; it may be absent.
    /// </summary>
    private sealed record LiveWriter(
        string WriterToken,
        int Revision,
        JsonArray? WriterRoster = null);

    private sealed record WriteAck(int Revision);

    private sealed record ScoreChange(
        string GymnastId,
        JsonObject Scores);
}
