/*
 * Tests the rules the publisher jobs depend on: option parsing and server choice, user-facing
 * error text, filtering snapshots for publication and per session, link checking, connect and
 * publish against a running results service, the tolerant JSON reader, and the ProScore reader and
 * live board. NewFolder, Fixture and StartResults come in through the static import of Hosts, and
 * each test that saves local state gets its own folder. Two tests change process-wide or shared
 * state: an environment variable and rows in the ProScore database reached through hosts.Sql. Both
 * are undone in finally blocks so later tests in the "Publisher" collection see the original
 * values.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using static PelneNo.Publisher.Tests.Hosts;

namespace PelneNo.Publisher.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
[Collection("Publisher")]
public sealed class RuleTests(Hosts hosts)
{
    [Fact]
    public void OptionsChooseTheServerInOrderAndRefuseWhatTheyCannotUse()
    {
        // A fresh state folder makes sure no saved server is picked up, so the defaults show
        // through first.
        var state = NewFolder();
        // Expected order from lowest to highest: the command's default, then a saved connection,
        // then PELNENO_PUBLISHER_SERVER, then --server. "ui" defaults to the public https address,
        // but the local address once --input names a fixture; "publish" defaults to the local
        // address.
        Assert.Equal("https://pelneno.com/results/", PublisherOptions.ParseForCommand(["--state-dir", state], "ui").Server.AbsoluteUri);
        Assert.Equal("http://127.0.0.1:43861/", PublisherOptions.ParseForCommand(["--state-dir", state, "--input", Fixture], "ui").Server.AbsoluteUri);
        Assert.Equal("http://127.0.0.1:43861/", PublisherOptions.ParseForCommand(["--state-dir", state], "publish").Server.AbsoluteUri);
        ConnectionService.Save(PublisherOptions.ParseForCommand(["--state-dir", state, "--server", "https://saved.example/results"], "connect"));
        Assert.Equal("https://saved.example/results/", PublisherOptions.ParseForCommand(["--state-dir", state], "publish").Server.AbsoluteUri);
        Environment.SetEnvironmentVariable("PELNENO_PUBLISHER_SERVER", "https://environment.example/");
        try
        {
            Assert.Equal("https://environment.example/", PublisherOptions.ParseForCommand(["--state-dir", state], "publish").Server.AbsoluteUri);
            Assert.Equal("http://localhost:9000/", PublisherOptions.ParseForCommand(["--state-dir", state, "--server", "http://localhost:9000"], "publish").Server.AbsoluteUri);
        }
        finally
        {
            // The variable is process-wide, so clearing it here keeps it from changing server
            // choice in other tests.
            Environment.SetEnvironmentVariable("PELNENO_PUBLISHER_SERVER", null);
        }
        // Refused inputs: --server with no value, --meet, a repeated or zero --meet-id, --meet-id
        // combined with --input, this --source-id, plain http to a non-local host, user info in
        // the URL, and an escaped space in the path.
        string[][] refused =
        [
            ["--server"], ["--meet", "1"], ["--meet-id", "1", "--meet-id", "2"], ["--meet-id", "0"],
            ["--meet-id", "1", "--input", Fixture], ["--source-id", "rehearsal/x"], ["--server", "http://results.example/"],
            ["--server", "https://user@results.example/"], ["--server", "https://results.example/a%20b/"],
        ];
        foreach (var args in refused)
            Assert.Throws<ArgumentException>(() => PublisherOptions.ParseForCommand(args, "publish"));
        // For "enroll", a local http server that "publish" accepts is refused, and so is
        // --meet-id.
        Assert.Throws<ArgumentException>(() => PublisherOptions.ParseForCommand(["--server", "http://127.0.0.1:43861"], "enroll"));
        Assert.Throws<ArgumentException>(() => PublisherOptions.ParseForCommand(["--server", "https://results.example/", "--meet-id", "1"], "enroll"));
    }

    [Fact]
    public void SafeMessageShowsOnlyTextsMeantForTheUser()
    {
        // HttpRequestException and TaskCanceledException both map to this one retry hint, so text
        // like "Connection refused" never reaches the user.
        const string unconfirmed = "The service did not confirm the request. Check the Publisher service and retry.";
        Assert.Equal(unconfirmed, Program.SafeMessage(new HttpRequestException("Connection refused")));
        Assert.Equal(unconfirmed, Program.SafeMessage(new TaskCanceledException()));
        // HttpStatusRequestException and InvalidDataException messages pass through unchanged.
        // Cryptographic and JSON errors get fixed texts that hide details such as "key" or "at
        // $.x", and any other exception gets the generic text that hides "secret detail".
        Assert.Equal("Rejected.", Program.SafeMessage(new HttpStatusRequestException("Rejected.", null, HttpStatusCode.Forbidden)));
        Assert.Equal("Windows could not unlock or protect the local meet access for this account.", Program.SafeMessage(new CryptographicException("key")));
        Assert.Equal("The fixture or service response could not be read. Check the data and retry.", Program.SafeMessage(new JsonException("at $.x")));
        Assert.Equal("Missing meet.", Program.SafeMessage(new InvalidDataException("Missing meet.")));
        Assert.Equal("The action could not be completed. Check the Publisher service and Windows permissions, then retry.",
            Program.SafeMessage(new NullReferenceException("secret detail")));
    }

    /// <summary>
    /// The text before the pipe becomes the sessions array and the text after it becomes the
    /// gymnasts array. For example, """[{"id":"1"}]|[]""" gives one session and no gymnasts; a pipe
    /// inside the JSON would break the split.
    /// </summary>
    private static MeetSnapshot Snapshot(string json) =>
        new("rehearsal/rules", new JsonObject { ["title"] = "Rules" }, JsonNode.Parse(json.Split('|')[0])!.AsArray(), JsonNode.Parse(json.Split('|')[1])!.AsArray());

    /// <summary>
    /// Vault, bars and all-around are filled while beam and floor are null, so the tests can tell
    /// which values were withheld.
    /// </summary>
    private static JsonObject Row(string id, string session, bool scratched = false) => new()
    {
        ["id"] = id, ["sessionId"] = session, ["scratched"] = scratched,
        ["scores"] = new JsonObject { ["vault"] = 9.5m, ["bars"] = 9m, ["beam"] = null, ["floor"] = null, ["aa"] = 18.5m },
        ["places"] = new JsonObject { ["vault"] = 1, ["bars"] = 2, ["beam"] = null, ["floor"] = null, ["aa"] = 1 },
    };

    [Fact]
    public void ForPublicationStripsSessionXAndScratches()
    {
        var clean = Snapshot("""[{"id":"1"},{"id":"2"}]|[]""");
        // With no Session X and nothing scratched, the same instance comes back rather than a
        // copy.
        Assert.Same(clean, clean.ForPublication());
        // The session " x " (padded, lower case) and the one labelled "Session X" both count as
        // Session X. They are dropped along with their gymnasts c and d, the scratched b is
        // dropped too, and only a remains.
        var snapshot = Snapshot("""[{"id":"1"},{"id":" x "},{"id":"3","label":"Session X"}]|[]""") with
        {
            Gymnasts = [Row("a", "1"), Row("b", "1", scratched: true), Row("c", "X"), Row("d", "3")],
        };
        var published = snapshot.ForPublication();
        Assert.Equal(["1"], published.Sessions.Select(s => (string?)s!["id"]));
        Assert.Equal(["a"], published.Gymnasts.Select(g => (string?)g!["id"]));
        // The source snapshot still has all four gymnasts, so ForPublication builds a new snapshot
        // instead of editing this one.
        Assert.Equal(4, snapshot.Gymnasts.Count);
    }

    [Fact]
    public void ForScoreSessionWithholdsOtherSessionsScores()
    {
        var snapshot = Snapshot("""[{"id":"1"},{"id":"2"}]|[]""") with { Gymnasts = [Row("a", "1"), Row("b", "2")] };
        // A null session returns the same instance; filtering by "1" keeps gymnast a's scores and
        // nulls gymnast b's scores and places.
        Assert.Same(snapshot, snapshot.ForScoreSession(null));
        var session = snapshot.ForScoreSession("1");
        Assert.Equal(9.5m, (decimal)session.Gymnasts[0]!["scores"]!["vault"]!);
        Assert.Null(session.Gymnasts[1]!["scores"]!["vault"]);
        Assert.Null(session.Gymnasts[1]!["places"]!["aa"]);
        // The original gymnast b still has 9.5, so the withheld values are cleared on a copy; an
        // unknown session id throws.
        Assert.Equal(9.5m, (decimal)snapshot.Gymnasts[1]!["scores"]!["vault"]!);
        Assert.Throws<InvalidDataException>(() => snapshot.ForScoreSession("3"));
    }

    [Fact]
    public void CheckedLinkAcceptsOnlyLinksUnderTheService()
    {
        // The server has the path /results, so every accepted link must sit under it.
        var options = PublisherOptions.ParseForCommand(["--server", "http://127.0.0.1:43861/results", "--state-dir", NewFolder(), "--input", Fixture], "publish");
        using var client = new PublisherClient(options, MeetSnapshot.Read(options));
        // A public link needs the same scheme, host and port, no query and no fragment. An editor
        // link needs a non-empty #token= fragment.
        Assert.Equal("/results/2026/spring-open", client.CheckedLink("http://127.0.0.1:43861/results/2026/spring-open", false).AbsolutePath);
        Assert.Equal("#token=abc", client.CheckedLink("http://127.0.0.1:43861/results/edit#token=abc", true).Fragment);
        // Rejected: another port, https instead of http, a path outside /results, a query,
        // different letter case in the path, a fragment on a public link, an editor link with an
        // empty token or none, and null.
        foreach (var (link, editor) in new[]
        {
            ("http://127.0.0.1:43862/results/2026/spring-open", false), ("https://127.0.0.1:43861/results/2026/spring-open", false),
            ("http://127.0.0.1:43861/other/2026/spring-open", false), ("http://127.0.0.1:43861/results/2026/spring-open?x=1", false),
            ("http://127.0.0.1:43861/results/2026/Spring-Open", false), ("http://127.0.0.1:43861/results/2026/spring-open#top", false),
            ("http://127.0.0.1:43861/results/edit#token=", true), ("http://127.0.0.1:43861/results/edit", true), (null, false),
        })
            Assert.Throws<InvalidDataException>(() => client.CheckedLink(link, editor));
    }

    [Fact]
    public async Task ConnectChecksItsInputAndProvesAnOlderMeetByItsRoster()
    {
        using var service = StartResults();
        var options = PublisherOptions.ParseForCommand(["--input", Fixture, "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder()], "connect");
        var fixture = MeetSnapshot.Read(options);
        using var client = new PublisherClient(options, fixture);
        // The meet id must be a GUID other than the empty one, and the password may not contain a
        // colon.
        await Assert.ThrowsAsync<ArgumentException>(() => client.ConnectAsync("not-a-meet-id", "password"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ConnectAsync(Guid.Empty.ToString("D"), "password"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.ConnectAsync(Guid.NewGuid().ToString("D"), "pass:word"));

        // Meets registered before fingerprints: one with this fixture's roster, one with another.
        var older = await RegisterOlderMeetAsync(service.Server, fixture.Gymnasts);
        // This roster's only id is a string of zeros, which the fixture's roster does not match,
        // so the credentials are treated as belonging to another meet.
        var stranger = await RegisterOlderMeetAsync(service.Server, [new JsonObject { ["id"] = new string('0', 24) }]);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => client.ConnectAsync(stranger.MeetId, stranger.PublishingPassword));
        Assert.StartsWith("These credentials belong to a different ProScore meet", error.Message);
        // The last delegate yields no strings, so there is nothing to match against the older meet
        // and connect fails with the matching-gymnast message.
        using var empty = new PublisherClient(options, fixture.SourceId, () => Task.FromResult(fixture), _ => Task.FromResult(Array.Empty<string>()));
        error = await Assert.ThrowsAsync<InvalidDataException>(() => empty.ConnectAsync(older.MeetId, older.PublishingPassword));
        Assert.StartsWith("This older published meet needs a matching gymnast", error.Message);
        // The padded, upper-cased id is still accepted and the receipt carries the lower-case
        // form. Connecting also saves the receipt locally and the server as the saved connection.
        var receipt = await client.ConnectAsync(" " + older.MeetId.ToUpperInvariant() + " ", older.PublishingPassword);
        Assert.Equal(older.MeetId, receipt.MeetId);
        Assert.Equal(older.PublicUrl, client.ReadLocal()!.Receipt!.PublicUrl);
        Assert.Equal(service.Server.AbsoluteUri, ConnectionService.Load(options.StateDirectory));
    }

    private static async Task<MeetReceipt> RegisterOlderMeetAsync(Uri server, JsonArray gymnasts)
    {
        using var http = new HttpClient { BaseAddress = server };
        // A new random requestId with a fixed retrySecret registers a separate meet on each call;
        // the answer is read with RegistrationStore.Json settings.
        using var response = await http.PostAsJsonAsync("api/v1/meets", new
        {
            requestId = Guid.NewGuid(), retrySecret = "older", meet = new { title = "Older meet", slug = "older-meet", year = 2025 },
            sessions = new JsonArray(), gymnasts,
        });
        // A failed registration stops here instead of trying to parse an error body as a receipt.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<MeetReceipt>(RegistrationStore.Json))!;
    }

    [Fact]
    public async Task PublishRetriedAfterALostAnswerGetsTheSameMeet()
    {
        using var service = StartResults();
        // An explicit source id lets the test open the same RegistrationStore that the client
        // writes.
        var options = PublisherOptions.ParseForCommand(["--input", Fixture, "--source-id", "rehearsal/retry", "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder()], "publish");
        using var client = new PublisherClient(options, MeetSnapshot.Read(options));
        var receipt = await client.PublishAsync(enableTeamAwards: true);
        var store = new RegistrationStore(options, "rehearsal/retry");
        var registration = store.Load()!;
        // Publishing with team awards records the top-three rule in the saved registration.
        Assert.Equal(PublisherClient.TopThreeTeamRule, registration.TeamRule);
        // The answer was lost: only the saved request remains, and it is sent again.
        store.Save(registration with { Receipt = null });
        Assert.Equal(receipt, await client.PublishAsync(enableTeamAwards: false));
        // The public page still shows the top-three rule even though this call passed false, so
        // the retry does not rebuild the request from its arguments.
        Assert.Equal(PublisherClient.TopThreeTeamRule, (string?)(await PageAsync(receipt.PublicUrl))["meet"]!["teamRule"]);
        // Sending the same request with a new retry secret gets 409 Conflict, and no receipt is
        // stored locally.
        store.Save(registration with { Receipt = null, RetrySecret = LocalRegistration.Create().RetrySecret });
        var error = await Assert.ThrowsAsync<HttpStatusRequestException>(() => client.PublishAsync());
        Assert.Equal(HttpStatusCode.Conflict, ((HttpRequestException)error).StatusCode);
        Assert.Null(client.ReadLocal()!.Receipt);
    }

    [Fact]
    public void JsonReaderKeepsTheKeysThatClosedBeforeACut()
    {
        const string whole = """{"meet":[{"Name":"A \"B\" \u00e9"}],"sessions":[{"Session":"1"},{"Session":"2"}]}""";
        var read = JsonReader.Parse(whole);
        Assert.Equal("A \"B\" é", read["meet"][0]["Name"]);
        Assert.Equal(2, read["sessions"].Count);
        // Each cut leaves the sessions array unclosed: 40 falls inside the "sessions" key, the
        // second cut stops after the first session's "},", and the last drops the closing "]}". In
        // tolerant mode only "meet" survives.
        foreach (var cut in new[] { 40, whole.IndexOf("},{", StringComparison.Ordinal) + 2, whole.Length - 2 })
            Assert.Equal(["meet"], JsonReader.Parse(whole[..cut], true).Keys);
        Assert.Empty(JsonReader.Parse("", true));
        // The strict reader rejects a cut document, a number value, meet as an object, a top-level
        // array and trailing content.
        foreach (var bad in new[] { whole[..40], """{"meet":[{"MeetID":1}]}""", """{"meet":{}}""", """[]""", whole + "{}" })
            Assert.ThrowsAny<JsonException>(() => JsonReader.Parse(bad));
    }

    [Fact]
    public async Task ProScoreReaderRoundsScoresAndNamesUnsupportedMeets()
    {
        // Gymnast 104, read back as Harper Lee, gets a vault final of 9.4505 that is expected to
        // read as 9.451, a bars final stored as the text '9,45' that reads as 9.45, and a beam of
        // 0 that stays 0. The SQL also adds Ivy Ross in session 1 at level 4, plus meet 3 with an
        // empty GUID and meet 4 with no dates.
        hosts.Sql("UPDATE Gymnasts SET E1Final = 9.4505, E1S1 = 9.45, E2Final = '9,45', E2S1 = 9.45, E3Final = 0, E3S1 = 0 WHERE MeetID = 1 AND Num = '104'; " +
            "INSERT INTO Gymnasts (MeetID, Num, Events, Session, Level, First_Name, Last_Name, Birthday, Scratched, Gym) VALUES (1, '107', 1, '1', '4', 'Ivy', 'Ross', '2012-01-01', 0, 1); " +
            "INSERT INTO Meets (MeetID, Name, Start_Date, End_Date, Def_EventID, \"GUID\", Facility, City, State) VALUES " +
            "(3, 'No Guid', '2026-01-01', '2026-01-01', 1, '', '', '', ''), (4, 'No Dates', NULL, NULL, 1, '6c1f0e2d-3b4a-4d5e-8f90-a1b2c3d4e5f6', '', '', '');");
        try
        {
            var reader = new ProScoreReader();
            var meets = await reader.ListMeetsAsync();
            // Meets that cannot be published stay in the list and carry a reason instead of being
            // left out.
            Assert.Equal("ProScore has no permanent identifier for this meet.", meets.Single(m => m.Id == 3).UnsupportedReason);
            Assert.Equal("Set the meet dates in ProScore.", meets.Single(m => m.Id == 4).UnsupportedReason);
            var snapshot = await reader.ReadMeetAsync(1);
            // Single throws if the name is missing or appears twice, which catches a roster that
            // was read wrongly.
            JsonObject Named(string name) => snapshot.Gymnasts.OfType<JsonObject>().Single(g => (string?)g["name"] == name);
            var harper = Named("Harper Lee")["scores"]!;
            Assert.Equal(9.451m, (decimal)harper["vault"]!);
            Assert.Equal(9.45m, (decimal)harper["bars"]!);
            Assert.Equal(0m, (decimal)harper["beam"]!);
            Assert.Null(harper["aa"]);
            Assert.Null(Named("Chloe Davis")["scores"]!["vault"]);
            // Session 1's level 4 groups decide even when none fits: the meet's group is not used.
            Assert.Equal("Unassigned", (string?)Named("Ivy Ross")["division"]);
        }
        finally
        {
            // The database is shared by the collection, so the changed scores, added gymnast and
            // added meets are removed even if an assertion fails.
            hosts.Sql("UPDATE Gymnasts SET E1Final = NULL, E1S1 = NULL, E2Final = NULL, E2S1 = NULL, E3Final = NULL, E3S1 = NULL WHERE MeetID = 1 AND Num = '104'; " +
                "DELETE FROM Gymnasts WHERE Num = '107'; DELETE FROM Meets WHERE MeetID > 2;");
        }
    }

    [Fact]
    public async Task LiveBoardSearchesOlderRowsUntilAnUploadedScoreMatches()
    {
        var meet = (await new ProScoreReader().ListMeetsAsync()).Single(m => m.Id == 1);
        using var queue = new ProScoreReader.LiveQueue(meet);
        var roster = await queue.RosterAsync(CancellationToken.None);
        string Id(string number) => ProScoreReader.PublicId(meet.SourceId, number);
        // Keys are public ids built from the meet's source id and the gymnast number; each value
        // holds the scores last uploaded for that gymnast.
        var uploaded = new Dictionary<string, JsonObject>
        {
            [Id("101")] = new() { ["vault"] = 9.1m, ["bars"] = null },
            // The newest vault row, Emma's, no longer matches what was uploaded for her.
            [Id("202")] = new() { ["vault"] = 9.0m, ["bars"] = null },
        };
        var board = await queue.LatestBoardAsync([1, 2], 8, null, uploaded, roster.Details, CancellationToken.None);
        // Vault points to 101 because the search passes over Emma's newer row, which no longer
        // matches, and reaches an older row matching 101's 9.1. Bars is present but null, and beam
        // is absent altogether.
        Assert.Equal(Id("101"), (string?)board["vault"]);
        Assert.True(board.ContainsKey("bars"));
        Assert.Null(board["bars"]);
        Assert.False(board.ContainsKey("beam"));
        // Once 202's uploaded vault matches her newest row, that row wins.
        uploaded[Id("202")]["vault"] = 8.95m;
        Assert.Equal(Id("202"), (string?)(await queue.LatestBoardAsync([1], 8, null, uploaded, roster.Details, CancellationToken.None))["vault"]);
        // Passing "1" with only 202 uploaded leaves vault null, and so does passing 0 instead of
        // 8.
        Assert.Null((await queue.LatestBoardAsync([1], 8, "1", new() { [Id("202")] = uploaded[Id("202")] }, roster.Details, CancellationToken.None))["vault"]);
        Assert.Null((await queue.LatestBoardAsync([1], 0, null, uploaded, roster.Details, CancellationToken.None))["vault"]);
    }
}
