/*
 * xUnit tests with one test per Publisher job. Some run the real executable through `Hosts.Run`
 * and check its exit code, its JSON on standard output and its message on standard error. Others
 * build `PublisherOptions`, `PublisherClient` or `PublisherForm` in process. Each test that
 * publishes starts its own results service in a `using`, so meets never carry over between tests.
 * The ProScore stub and its database, however, are shared, and the score edits made with
 * `hosts.Sql` stay for later tests. Where a test publishes, it reads back the stub's public meet
 * page to check what arrived.
 */
using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.Reflection;
using QRCoder;
using static PelneNo.Publisher.Tests.Hosts;

namespace PelneNo.Publisher.Tests;

/// <summary>One test for each job, through Program.Main or the classes as the program joins them.</summary>
[Collection("Publisher")]
public sealed class JobTests(Hosts hosts)
{
    /// <summary>
    /// Parsed as the "publish" command would parse it. Each caller passes its own source id, and
    /// the connect test uses the same id from two state folders.
    /// </summary>
    private static PublisherOptions FixtureOptions(Uri server, string state, string sourceId) =>
        PublisherOptions.ParseForCommand(["--input", Fixture, "--source-id", sourceId, "--server", server.AbsoluteUri, "--state-dir", state], "publish");

    [Fact]
    public void UiOpensTheWindowOnTheRehearsalFixture()
    {
        // The form is built but never shown. The tests find its controls through `Descendants`, a
        // recursive walk of the control tree, and pick them out by `AccessibleName`.
        var options = PublisherOptions.ParseForCommand(["--input", Fixture, "--state-dir", NewFolder()], "ui");
        var fixture = MeetSnapshot.Read(options);
        using var form = new PublisherForm(new PublisherClient(options, fixture), fixture, options);
        var controls = Descendants(form).ToList();
        var meet = controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Local meet");
        var sessions = controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Score publishing session");
        Assert.Equal("Spring Invitational 2026", meet.Text);
        Assert.Equal(["Choose a session...", "Session 1", "Session 2", "All sessions"], sessions.Items.Cast<object>().Select(i => i.ToString()));
        Assert.Contains(controls, c => c is Label && c.Text == "Ready for first publish");

        static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }

    [Fact]
    public void EnrollSavesOneTokenForTheHttpsService()
    {
        var state = NewFolder();
        // A 43-character token, given to `enroll` as one line on standard input.
        var token = new string('a', 43);
        var (code, output, _) = Run(token + "\n", "enroll", "--server", "https://results.example/results", "--state-dir", state);
        Assert.Equal(0, code);
        // The output echoes the server address with a trailing slash added after its path.
        Assert.Equal("https://results.example/results/", (string?)Json(output)["server"]);
        Assert.Equal(token, EnrollmentStore.Load(state)!.Token);
        // Only the exit code of this second run, with another server address and an extra empty
        // input line, is checked.
        Assert.Equal(1, Run(token + "\n\n", "enroll", "--server", "https://results.example/", "--state-dir", NewFolder()).Code);
    }

    [Fact]
    public void MeetsListsTheCatalogueWithUnsupportedReasons()
    {
        // With no options, `meets` reads the shared ProScore stub and prints a JSON array,
        // expected here in the order 2 then 1.
        var (code, output, _) = Run(null, "meets");
        Assert.Equal(0, code);
        var meets = JsonNode.Parse(output)!.AsArray().OfType<JsonObject>().ToList();
        Assert.Equal([2, 1], meets.Select(m => (int)m["id"]!));
        Assert.Equal("This Publisher build supports women's four-event meets.", (string?)meets[0]["unsupportedReason"]);
        Assert.Null(meets[1]["unsupportedReason"]);
    }

    [Fact]
    public void InspectCountsWhatIsLeftAfterSessionXAndScratches()
    {
        var (code, output, _) = Run(null, "inspect", "--meet-id", "1", "--state-dir", NewFolder());
        Assert.Equal(0, code);
        Assert.Equal(2, (int)Json(output)["sessions"]!);
        Assert.Equal(8, (int)Json(output)["gymnasts"]!);
        // A refused meet gives the tuple exit code 1, an empty standard output and the reason on
        // standard error.
        Assert.Equal((1, "", "This Publisher build supports women's four-event meets."), Run(null, "inspect", "--meet-id", "2", "--state-dir", NewFolder()));
    }

    [Fact]
    public async Task PublishSendsTheProScoreRosterWithDivisions()
    {
        using var service = StartResults();
        var (code, output, _) = Run(null, "publish", "--meet-id", "1", "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder());
        Assert.Equal(0, code);
        // The stub builds this address from the address the request came to, so it matches
        // `Server` plus year and slug.
        Assert.Equal(service.Server + "2026/winter-classic", (string?)Json(output)["publicUrl"]);
        var page = await PageAsync((string)Json(output)["publicUrl"]!);
        // The page echoes the meet object exactly as the Publisher sent it, so these checks test
        // what the Publisher derived from ProScore.
        Assert.Equal("no-skip", (string?)page["meet"]!["tieDisplay"]);
        Assert.Equal(["1", "2"], page["sessions"]!.AsArray().Select(s => (string?)s!["id"]));
        Assert.Equal(8, page["gymnasts"]!.AsArray().Count);
        Assert.Equal("Junior", (string?)Gymnast(page, "Ava Martin")["division"]);
        Assert.Equal("Summit Gym", (string?)Gymnast(page, "Ava Martin")["gym"]);
        Assert.Equal("Senior", (string?)Gymnast(page, "Mia Chen")["division"]);
        Assert.Equal("Child", (string?)Gymnast(page, "Zoe Patel")["division"]);
        Assert.Equal("All Ages", (string?)Gymnast(page, "Chloe Davis")["division"]);
        Assert.Equal("Unassigned", (string?)Gymnast(page, "Grace Kim")["division"]);
    }

    [Fact]
    public async Task PublishSendsTheFixture()
    {
        using var service = StartResults();
        var (code, output, _) = Run(null, "publish", "--input", Fixture, "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder());
        Assert.Equal(0, code);
        var page = await PageAsync((string)Json(output)["publicUrl"]!);
        Assert.Equal("Spring Invitational 2026", (string?)page["meet"]!["title"]);
        Assert.Equal(4, page["gymnasts"]!.AsArray().Count);
    }

    [Fact]
    public void ConnectGivesASecondPcAccessToThePublishedMeet()
    {
        using var service = StartResults();
        var first = FixtureOptions(service.Server, NewFolder(), "rehearsal/connect");
        // The first PC publishes in process, and this synchronous test waits on the call with
        // `GetAwaiter().GetResult()`.
        using var original = new PublisherClient(first, MeetSnapshot.Read(first));
        var receipt = original.PublishAsync().GetAwaiter().GetResult();
        var second = NewFolder();
        string[] args = ["connect", "--input", Fixture, "--source-id", "rehearsal/connect", "--server", service.Server.AbsoluteUri, "--state-dir", second];
        // `connect` reads the meet id and then the password as two lines of standard input. A
        // wrong password makes it exit with 1 and print this message.
        Assert.Equal((1, "", "The service rejected this meet's credentials."), Run($"{receipt.MeetId}\nwrong-password\n", args));
        var (code, output, _) = Run($"{receipt.MeetId}\n{receipt.PublishingPassword}\n", args);
        Assert.Equal(0, code);
        Assert.Equal(receipt.PublicUrl, (string?)Json(output)["publicUrl"]);
        // `status` here gets no `--server`; it answers from the second state folder, which
        // `connect` has filled.
        Assert.Equal("published", (string?)Json(Run(null, "status", "--input", Fixture, "--source-id", "rehearsal/connect", "--state-dir", second).Output)["state"]);
    }

    [Fact]
    public async Task ResubmitSendsAChangedProScoreScore()
    {
        using var service = StartResults();
        string[] meet = ["--meet-id", "1", "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder()];
        var publicUrl = (string)Json(Run(null, ["publish", .. meet]).Output)["publicUrl"]!;
        // Changes the shared ProScore database after the publish. The new score stays for the rest
        // of the test run.
        hosts.Sql("UPDATE Gymnasts SET E3Final = 9.375, E3S1 = 9.4, E3S2 = 9.35, AA = 27.725 WHERE MeetID = 1 AND Num = '102'");
        var (code, output, _) = Run(null, ["resubmit", "--session-id", "1", .. meet]);
        Assert.Equal(0, code);
        Assert.Equal(4, (int)Json(output)["matchedGymnasts"]!);
        // The new E3Final value, 9.375, shows up as Mia Chen's beam score on the page.
        Assert.Equal(9.375m, (decimal)Gymnast(await PageAsync(publicUrl), "Mia Chen")["scores"]!["beam"]!);
    }

    [Fact]
    public async Task ResubmitSendsTheEditedFixture()
    {
        using var service = StartResults();
        var input = Path.Combine(NewFolder(), "meet.json");
        // Works on a copy, so the edit below leaves the shared fixture file unchanged for other
        // tests.
        File.Copy(Fixture, input);
        string[] meet = ["--input", input, "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder()];
        var publicUrl = (string)Json(Run(null, ["publish", .. meet]).Output)["publicUrl"]!;
        // A plain text replacement. It only takes effect if the fixture contains exactly this
        // spacing; otherwise the page keeps 9.2 and the assertion fails.
        File.WriteAllText(input, File.ReadAllText(input).Replace("\"floor\": 9.2", "\"floor\": 9.45"));
        var (code, output, _) = Run(null, ["resubmit", "--all-sessions", .. meet]);
        Assert.Equal(0, code);
        Assert.Equal(4, (int)Json(output)["matchedGymnasts"]!);
        Assert.Equal(9.45m, (decimal)Gymnast(await PageAsync(publicUrl), "Ava Martin")["scores"]!["floor"]!);
    }

    [Fact]
    public void StatusOfANewMeetIsNew()
    {
        var (code, output, _) = Run(null, "status", "--input", Fixture, "--state-dir", NewFolder());
        Assert.Equal(0, code);
        // An exact string comparison, so property order and the explicit nulls are part of what is
        // checked.
        Assert.Equal("{\"state\":\"new\",\"meetId\":null,\"publicUrl\":null}", output);
    }

    [Fact]
    public void EditorSignsInWithAOneTimeLink()
    {
        using var service = StartResults();
        string[] meet = ["--input", Fixture, "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder()];
        // Before any publish, the state folder holds no access, and `editor` exits with 1.
        Assert.Equal((1, "", "Publish this meet first."), Run(null, ["editor", .. meet]));
        var publicUrl = (string?)Json(Run(null, ["publish", .. meet]).Output)["publicUrl"];
        var (code, output, _) = Run(null, ["editor", .. meet]);
        Assert.Equal(0, code);
        Assert.Equal("Spring Invitational 2026", (string?)Json(output)["title"]);
        Assert.Equal(publicUrl, (string?)Json(output)["publicUrl"]);
    }

    [Fact]
    public async Task LiveSendsAQueuedScoreChangeWithTheBoard()
    {
        using var service = StartResults();
        var options = PublisherOptions.ParseForCommand(["--meet-id", "1", "--server", service.Server.AbsoluteUri, "--state-dir", NewFolder()], "live");
        var reader = new ProScoreReader();
        var meet = (await reader.ListMeetsAsync()).Single(m => m.Id == 1);
        using var client = PublisherClient.ForProScore(options, reader, meet);
        var publicUrl = (await client.PublishAsync()).PublicUrl;
        var reports = new ConcurrentQueue<string>();
        using var stop = new CancellationTokenSource();
        // The live loop runs until it is cancelled and reports progress through `Enqueue`. The
        // concurrent queue lets the test poll the reports while the loop adds to them.
        var live = client.RunLiveAsync(meet, reports.Enqueue, stop.Token);
        // Waiting for the first full send makes sure the database change below comes after it and
        // has to reach the page through the queue.
        await Until(() => Task.FromResult(reports.Any(r => r.EndsWith("current scores sent"))));
        // Changes Ella's E4 scores and queues her number. The test then expects the new score as
        // her floor score, and the board's floor entry to name her.
        hosts.Sql("UPDATE Gymnasts SET E4Final = 8.9, E4S1 = 8.9, E4S2 = 8.9, AA = 17.6 WHERE MeetID = 1 AND Num = '105'; " +
            "INSERT INTO ScoreQueue (MeetID, EventID, Event, Num) VALUES (1, 1, 4, 105);");
        await Until(async () =>
        {
            var page = await PageAsync(publicUrl);
            var ella = Gymnast(page, "Ella Scott");
            return (decimal?)ella["scores"]!["floor"] == 8.9m && (string?)page["board"]!["floor"] == (string?)ella["id"];
        });
        stop.Cancel();
        // Cancelling ends the live task with an `OperationCanceledException` or a subclass of it,
        // such as `TaskCanceledException`.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => live);
        Assert.Contains("1 score sent", reports);
    }

    [Fact]
    public void SaveScoreboardQrWritesTheCodeOfThePublicUrl()
    {
        var url = new Uri("http://127.0.0.1:43861/2026/winter-classic");
        var path = Path.Combine(NewFolder(), "winter-classic-results-qr.png");
        ResultsFlyer.SaveQr(path, url);
        using var image = new Bitmap(path);
        // Builds the matrix again at error-correction level Q, so the saved image is compared with
        // what the URL itself encodes.
        using var code = QRCodeGenerator.GenerateQrCode(url.AbsoluteUri, QRCodeGenerator.ECCLevel.Q);
        var modules = code.ModuleMatrix;
        // Each module is 24 pixels; the quiet zone is part of the matrix.
        Assert.Equal(modules.Count * 24, image.Width);
        for (var y = 0; y < modules.Count; y++)
            for (var x = 0; x < modules.Count; x++)
                Assert.Equal(modules[y][x], image.GetPixel(x * 24 + 12, y * 24 + 12).GetBrightness() < 0.5f);
    }

    [Fact]
    public void ResultsFlyerRendersAndPrintsOnePage()
    {
        using var page = ResultsFlyer.Render("2026 Winter Classic", "February 20–22, 2026", new Uri("http://127.0.0.1:43861/2026/winter-classic"));
        Assert.Equal((1500, 1920), (page.Width, page.Height));
        Assert.Equal(Color.Black.ToArgb(), page.GetPixel(700, 100).ToArgb());
        Assert.Equal(Color.White.ToArgb(), page.GetPixel(10, 600).ToArgb());
        using var document = ResultsFlyer.CreatePrintDocument("2026 Winter Classic", page);
        // The preview controller draws pages into images instead of sending them to a printer, so
        // the test can look at the result.
        var preview = new PreviewPrintController();
        document.PrintController = preview;
        // Mono never fills PageSettings.PrintableArea from the printer as Windows does: give it the
        // whole sheet.
        document.QueryPageSettings += (_, e) => typeof(PageSettings).GetField("printableArea", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(e.PageSettings, new RectangleF(0, 0, e.PageSettings.Bounds.Width, e.PageSettings.Bounds.Height));
        document.Print();
        // `Assert.Single` also proves that exactly one page was printed.
        var printed = (Bitmap)Assert.Single(preview.GetPreviewPageInfo()).Image;
        Assert.Equal(Color.Black.ToArgb(), printed.GetPixel(printed.Width / 2, printed.Height / 10).ToArgb());
    }

    [Fact]
    public void ArchiveSavedMeetAccessMovesTheReceiptAside()
    {
        using var service = StartResults();
        var options = FixtureOptions(service.Server, NewFolder(), "rehearsal/archive");
        using var client = new PublisherClient(options, MeetSnapshot.Read(options));
        var receipt = client.PublishAsync().GetAwaiter().GetResult();
        // Any meet id other than the one in the saved receipt is refused with
        // `InvalidOperationException`.
        Assert.Throws<InvalidOperationException>(() => client.ArchiveAccess(Guid.NewGuid().ToString("D")));
        var archive = client.ArchiveAccess(receipt.MeetId);
        Assert.True(File.Exists(archive));
        // After the archive, no saved access is left to read.
        Assert.Null(client.ReadLocal());
    }

    [Fact]
    public async Task CheckForUpdatesComparesVersionsAndReportsNoConnection()
    {
        Assert.Equal(new Version(1, 0, 0), PublisherUpdates.Installed);
        Assert.True(PublisherUpdates.ParseVersion("1.0.1") > PublisherUpdates.Installed);
        // Each of these is refused: two parts, four parts, a leading zero, a part of 256, and
        // null.
        foreach (var bad in new[] { "1.2", "1.2.3.4", "01.2.3", "256.0.0", null })
            Assert.Throws<InvalidDataException>(() => PublisherUpdates.ParseVersion(bad));
        // The test passes only where the release check cannot complete, and it then expects an
        // `IOException` whose message starts this way.
        var error = await Assert.ThrowsAsync<IOException>(PublisherUpdates.LatestAsync);
        Assert.StartsWith("Could not check the Publisher release", error.Message);
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        // Polls up to 150 times 200 ms apart, about 30 seconds. The final `Assert.True` makes a
        // timeout fail the test.
        for (var attempt = 0; attempt < 150 && !await done(); attempt++) await Task.Delay(200);
        Assert.True(await done());
    }
}
