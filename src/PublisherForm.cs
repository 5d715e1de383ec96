/*
 * Runs the desktop window through which an administrator picks a local meet, registers or updates
 * it with the publish service, runs a cancellable live publishing loop and reads back the meet's
 * access details. The constructor builds every control, wires the handlers, and then picks one of
 * two sources: a prepared snapshot with its client, or a reader whose meet catalogue loads once
 * the window is shown. Choosing a meet runs ClearSelection, SelectMeet and BindMeet, which replace
 * the bound client and read its local registration into receipt, while the session list loads in
 * the background. The fields client, receipt, busy, liveRun and loadingCatalogue are the shared
 * state, and RefreshControls recomputes every enabled flag, caption and hint from them after each
 * change. Button actions go through RunAsync, which allows one at a time. The close button hides
 * the window to the tray, and File > Exit waits for any running action or live loop before
 * closing.
 */
using System.Diagnostics;

namespace PelneNo.Publisher;

/// <summary>
/// Every handler runs on the UI thread, so the state fields change only between awaits, and
/// RefreshControls must be called after any change for the controls to match.
/// </summary>
internal sealed class PublisherForm : Form
{
    static readonly Color Navy = Color.FromArgb(10, 33, 62);
    static readonly Color Blue = Color.FromArgb(0, 80, 190);
    static readonly Color Inactive = Color.FromArgb(223, 230, 239);
    /// <summary>
    /// Client for the meet now selected, or null when no meet is bound. ClearSelection disposes it
    /// before a new one is assigned.
    /// </summary>
    PublisherClient? client;
    /// <summary>
    /// The fixture constructor passes null here. Only the catalogue and session-loading paths read
    /// it, and that constructor never wires them.
    /// </summary>
    readonly ProScoreReader reader;
    readonly ComboBox meet;
    readonly Label detail;
    readonly LinkLabel reload;
    /// <summary>
    /// True while LoadCatalogueAsync fills the meet list. It keeps SelectedIndexChanged from
    /// running SelectMeet for each added item and stops a second load from starting.
    /// </summary>
    bool loadingCatalogue;
    readonly PublisherOptions options;
    readonly ToolTip tips;
    readonly Panel viewport;
    readonly TableLayoutPanel body;
    readonly TableLayoutPanel cards;
    readonly TableLayoutPanel left;
    readonly TableLayoutPanel right;
    readonly CheckBox teamAwards;
    readonly ComboBox sessions;
    /// <summary>
    /// Set when a local registration exists, so the team awards box stays on the rule saved with
    /// that registration.
    /// </summary>
    bool teamRuleLocked;
    readonly Button startLive;
    readonly Label liveStatus;
    /// <summary>
    /// Non-null only while ToggleLiveAsync's loop runs. It serves both as the running flag and as
    /// the handle a stop request cancels.
    /// </summary>
    CancellationTokenSource? liveRun;
    /// <summary>
    /// Set only by the Exit menu items. It separates a real exit from the title-bar close, which
    /// hides the window to the tray.
    /// </summary>
    bool exitRequested;
    readonly NotifyIcon trayIcon;
    readonly ContextMenuStrip trayMenu;
    readonly ToolStripMenuItem archiveAccess;
    readonly Button connectMeet;
    readonly Button saveQr, printFlyer;
    readonly Button publish;
    readonly Button edit, reveal, copy, copyId;
    readonly LinkLabel publicPage;
    readonly Label status;
    readonly TextBox meetId, password;
    readonly StatusStrip footer;
    readonly ToolStripStatusLabel footnote;
    /// <summary>
    /// Maps each button passed through Host to its wrapping panel. RefreshControls indexes it for
    /// connectMeet, startLive, publish, saveQr and printFlyer, so each of these must go through
    /// Host first, or the indexer throws KeyNotFoundException.
    /// </summary>
    readonly Dictionary<Button, Panel> buttonHosts;
    /// <summary>
    /// Registration result for the bound meet. Null means this PC holds no access to it yet, and
    /// most access, flyer and live controls stay disabled.
    /// </summary>
    MeetReceipt? receipt;
    /// <summary>
    /// Set by RunAsync for the length of one action, so clicks that arrive meanwhile are dropped
    /// rather than queued.
    /// </summary>
    bool busy;
    /// <summary>
    /// Layout last applied by ArrangeBody, so the card grid is moved only when the width crosses
    /// the threshold.
    /// </summary>
    bool stacked;
    /// <summary>
    /// A null Id stands for all sessions. The placeholder item is a plain string, so the test "is
    /// SessionChoice" tells a real choice from the prompt. ToString gives the combo box its display
    /// text.
    /// </summary>
    sealed record SessionChoice(string? Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Fixture entry point: runs against a prepared snapshot and client, with no catalogue reader.
    /// </summary>
    public PublisherForm(PublisherClient client, MeetSnapshot snapshot, PublisherOptions options)
        : this(options, null, client, snapshot)
    {
    }

    /// <summary>
    /// Normal entry point: no meet is bound until the catalogue loads after Shown and the user
    /// picks one.
    /// </summary>
    public PublisherForm(PublisherOptions options, ProScoreReader reader)
        : this(options, reader, null, null)
    {
    }

    /// <summary>
    /// Controls are created first because Host, which ConfigureMeetInfo, ConfigureAccess and
    /// MakeFlyerActions call, writes to tips and buttonHosts. Window setup, menus, tray, layout and
    /// handlers follow, then the fixture or catalogue branch, and finally a refresh and a first
    /// layout pass.
    /// </summary>
    PublisherForm(PublisherOptions options, ProScoreReader? reader, PublisherClient? fixtureClient, MeetSnapshot? fixture)
    {
        meet = new() { DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new(10, 0, 15, 0), AccessibleName = "Local meet" };
        detail = Caption("", 11.5F);
        // Hidden until ShowReload, which places it over the detail label in the same cell.
        reload = new() { Text = "Retry loading ProScore meets", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new(10, 0, 0, 0), Visible = false };
        tips = new() { ShowAlways = true, AutoPopDelay = 11_000 };
        viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        body = new() { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 3 };
        // A 2×2 grid whose second row starts at zero height. ArrangeBody moves the right card into
        // that row when the window is narrow.
        cards = new() { ColumnCount = 2, RowCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty }; left = Card(); right = Card();
        teamAwards = new() { Text = "Team awards by session and level (top 3 per event)", Dock = DockStyle.Fill, Margin = new(2, 0, 0, 0), AutoEllipsis = true };
        sessions = new() { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Right, AccessibleName = "Score publishing session" };
        startLive = Action("▶  Start Publishing"); liveStatus = new() { AutoSize = true, Text = "Stopped", Margin = new(0, 4, 0, 0) };
        trayIcon = new(); trayMenu = new();
        archiveAccess = new("Archive Saved Meet Access…");
        connectMeet = Action("Connect to Existing Meet…", "\uE770");
        saveQr = Action("Save Scoreboard QR", "\uED14"); printFlyer = Action("Print Results Flyer", "\uE749");
        publish = Action("Publish Meet Info"); edit = Action("Edit Meet Info on pelneNo.com ↗");
        reveal = Action("Show password", "\uE890"); copy = Action("Copy password", "\uE8C8"); copyId = Action("Copy", "\uE8C8");
        publicPage = new()
        {
            TextAlign = ContentAlignment.MiddleLeft,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            LinkColor = Color.FromArgb(0, 70, 178),
            VisitedLinkColor = Color.FromArgb(0, 70, 178)
        };
        status = Caption("", 14F, FontStyle.Bold);
        meetId = Field("Meet ID"); password = Field("Publishing password");
        footer = new() { SizingGrip = true }; footnote = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        buttonHosts = [];

        this.reader = reader!;
        this.options = options;
        Text = "pelneNo Publisher — Roster Sync"; AutoScaleDimensions = new(96F, 96F); AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 11.5F);
        // Uses the icon of the executable in the application folder when that file exists.
        // Otherwise the form keeps its default icon, and the tray falls back to
        // SystemIcons.Application.
        var icon = Path.Combine(AppContext.BaseDirectory, "PelneNo.Publisher.exe");
        if (File.Exists(icon)) Icon = Icon.ExtractAssociatedIcon(icon);
        BackColor = Color.White; StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new(640, 500); ClientSize = new(1_160, 678);
        // Docked controls added later claim their edges first. Adding the Fill viewport before the
        // masthead, footer and menu leaves it only the area they do not take, and the menu, added
        // last, sits above the masthead.
        Controls.Add(viewport); Controls.Add(MakeMasthead());
        footer.Items.Add(footnote); footer.BackColor = Color.FromArgb(237, 240, 245);
        // With a fixture of one session and 24 roster entries, this reads "Fixture · 1 session ·
        // 24 roster entries · " followed by the server address. Two sessions switch the word to
        // "sessions".
        footnote.Text = fixture is null ? $"ProScore  ·  Publish service {options.Server.AbsoluteUri}" : $"Fixture  ·  {fixture.Sessions.Count} {(fixture.Sessions.Count == 1 ? "session" : "sessions")}  ·  {fixture.Gymnasts.Count} roster entries  ·  {options.Server.AbsoluteUri}";
        Controls.Add(footer);
        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("&File");
        // Wrapped in RunAsync, so an update check shares the busy guard and its errors appear in
        // the status line.
        file.DropDownItems.Add("Check for &Updates…", null, async delegate { await RunAsync(CheckForUpdatesAsync); });
        file.DropDownItems.Add(archiveAccess);
        // Runs outside RunAsync, so it never sets busy. It returns early unless a receipt and a
        // client exist and no live run is active, the same conditions RefreshControls uses to
        // enable this item.
        archiveAccess.Click += async delegate
        {
            if (receipt is null || client is null || liveRun is not null) return;
            var choice = MessageBox.Show(this,
                $"Archive this PC's saved access for meet {receipt.MeetId}?\n\n{receipt.PublicUrl}\n\n" +
                "The encrypted credentials will be kept in a local archive. This PC will need to connect again to use the existing meet. The online meet and access on other PCs are unaffected.",
                "Archive Saved Meet Access", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (choice != DialogResult.OK) return;
            // The value returned is shown later as the status tooltip so the administrator can
            // find the archive.
            var archive = client.ArchiveAccess(receipt.MeetId);
            // Drops the receipt and unlocks the team rule, which returns the form to its
            // first-publish state for this meet.
            receipt = null!; teamRuleLocked = false; teamAwards.Checked = false;
            password.UseSystemPasswordChar = true; reveal.Text = "Show password";
            SetStatus("Meet access archived on this PC. Connect to the existing meet or publish a new one.", Navy);
            tips.SetToolTip(status, $"Encrypted archive: {archive}");
        };
        file.DropDownItems.Add(new ToolStripSeparator()); file.DropDownItems.Add("E&xit", null, RequestExit);
        menu.Items.Add(file); MainMenuStrip = menu; Controls.Add(menu);
        trayMenu.Items.Add("Open Publisher", null, delegate { RestoreFromTray(); });
        trayMenu.Items.Add("Exit", null, RequestExit);
        trayIcon.Icon = Icon ?? SystemIcons.Application; trayIcon.Text = "pelneNo Publisher";
        trayIcon.ContextMenuStrip = trayMenu; trayIcon.DoubleClick += delegate { RestoreFromTray(); };
        // Three body rows: a fixed 90 px selector, the cards taking the remaining height, and a
        // fixed 74 px flyer tile.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 90)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        // The selector and both cards are filled here, before the cards grid is placed into the
        // body below.
        viewport.Controls.Add(body); body.Controls.Add(MakeSelector(), 0, 0); ConfigureMeetInfo(); ConfigureAccess();
        cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47)); cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53));
        // The second row stays at 0% until ArrangeBody stacks the cards.
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); cards.RowStyles.Add(new RowStyle(SizeType.Percent, 0));
        cards.Controls.Add(left, 0, 0); cards.Controls.Add(right, 1, 0);
        body.Controls.Add(cards, 0, 1); body.Controls.Add(MakeFlyerActions(), 0, 2);
        // Passes the chosen meet's name, or the fixture title string when the item is not a
        // catalogue meet. On OK the receipt comes from the dialog, and the team rule is reloaded
        // from the registration it saved.
        connectMeet.Click += async delegate { await RunAsync(async delegate
        {
            var selected = meet.SelectedItem as ProScoreMeet;
            using var dialog = new ConnectMeetDialog(selected?.Name ?? meet.SelectedItem?.ToString() ?? "", options.Server, client!) { Icon = Icon };
            if (dialog.ShowDialog(this) == DialogResult.OK) { receipt = dialog.Connected!; RestoreTeamRule(client!.ReadLocal()!); SetStatus("✓  Connected to existing meet", Color.DarkGreen); }
        }); };
        // Takes one of two paths. With a receipt, it confirms and then resubmits saved scores for
        // the chosen session. Without one, it performs the first publish using the team awards
        // setting and the session id.
        publish.Click += async delegate { await RunAsync(async delegate
        {
            if (sessions.SelectedItem is not SessionChoice session) return;
            if (receipt is not null)
            {
                // Resubmitting is refused while the live loop runs. RefreshControls also disables
                // the button in that case.
                if (liveRun is not null) return;
                var selection = session.Id is null ? "all sessions" : session.Label;
                if (MessageBox.Show(this,
                    $"Send the current ProScore scores for {selection} to this registered meet?\n\nThis replaces published scores for matching gymnasts and ends any active live writer for this meet.",
                    "Update Meet Info", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                SetStatus("Reading and sending saved scores…", Navy);
                var matches = await client!.ResubmitAsync(session.Id!);
                // The count picks the noun: 1 gives "1 matching gymnast", 3 gives "3 matching
                // gymnasts".
                SetStatus($"✓  {selection} · Scores resubmitted for {matches} matching {(matches == 1 ? "gymnast" : "gymnasts")}", Color.DarkGreen);
                return;
            }
            SetStatus("Publishing meet information…", Navy);
            try
            {
                // receipt changes only if PublishAsync completes. A thrown error leaves it null
                // and passes to RunAsync after the finally block.
                receipt = await client!.PublishAsync(teamAwards.Checked, session.Id);
            }
            finally
            {
                // Restore the registration file's rule so the administrator enters the correct selections on retry.
                RestoreTeamRule(client!.ReadLocal()!);
            }
            SetStatus("✓  Meet information published", Color.DarkGreen);
        }); };
        // Asks the client for a new editor link on every click, then opens it with the shell.
        edit.Click += async delegate { await RunAsync(async delegate { Open((await client!.NewEditorLinkAsync()).AbsoluteUri); }); };
        // CheckedLink runs before Open, so a failure is reported in the status line rather than
        // opening anything.
        publicPage.LinkClicked += async delegate { await RunAsync(delegate { Open(client!.CheckedLink(receipt?.PublicUrl, false).AbsoluteUri); return Task.CompletedTask; }); };
        // Only toggles masking and touches no service, so it runs without RunAsync.
        reveal.Click += delegate { password.UseSystemPasswordChar = !password.UseSystemPasswordChar; reveal.Text = password.UseSystemPasswordChar ? "Show password" : "Hide password"; };
        copy.Click += async delegate { await RunAsync(() => CopyValue(receipt!.PublishingPassword)); };
        copyId.Click += async delegate { await RunAsync(() => CopyValue(receipt!.MeetId)); };
        saveQr.Click += async delegate { await RunAsync(() => {
            var publicUrl = client!.CheckedLink(receipt!.PublicUrl, false);
            // The suggested name comes from the last path segment of the public URL: a segment of
            // spring-open gives spring-open-results-qr.png.
            using var save = new SaveFileDialog { Title = "Save Scoreboard QR", Filter = "PNG image (*.png)|*.png", AddExtension = true, DefaultExt = "png", FileName = publicUrl.Segments[^1] + "-results-qr.png", OverwritePrompt = true };
            if (save.ShowDialog(this) == DialogResult.OK) ResultsFlyer.SaveQr(save.FileName, publicUrl);
            return Task.CompletedTask;
        }); };
        printFlyer.Click += async delegate { await RunAsync(() => {
            var publicUrl = client!.CheckedLink(receipt!.PublicUrl, false);
            // Catalogue meets supply their name. In fixture mode the item is the title string
            // itself.
            var title = meet.SelectedItem is ProScoreMeet selected ? selected.Name : meet.SelectedItem?.ToString() ?? "";
            // The rendered flyer is disposed when this delegate ends, so Preview has to finish
            // with it before it returns.
            using var flyer = ResultsFlyer.Render(title, detail.Text, publicUrl);
            ResultsFlyer.Preview(this, title, flyer);
            return Task.CompletedTask;
        }); };
        // Publish and live enablement depend on whether a real session is chosen.
        sessions.SelectedIndexChanged += delegate { RefreshControls(); };
        startLive.Click += async delegate { await ToggleLiveAsync(); };
        FormClosing += OnPublisherClosing;
        // Fixture mode fills the meet list with the snapshot title and binds the given client
        // directly. The reader-based handlers in the other branch are never attached.
        if (fixture is not null && fixtureClient is not null)
        {
            meet.Items.Add(fixture.Title); meet.SelectedIndex = 0; SetDetails(MeetDetails(fixture));
            // Taken from the snapshot's meet data. BindMeet below overrides it when a local
            // registration exists.
            teamAwards.Checked = (fixture.Meet["teamRule"]?.GetValue<string>()) == "session-level-top3";
            BindMeet(fixtureClient); SetSessionChoices(fixture.Sessions.Select(s => s["id"]!.GetValue<string>()));
        }
        else
        {
            SetStatus("Loading ProScore meets…", Navy);
            // Shows each catalogue meet as name, start date and id. Plain string items such as the
            // placeholder are left as they are.
            meet.Format += (_, e) => { if (e.ListItem is ProScoreMeet m) e.Value = $"{m.Name}  ·  {m.StartDate}  (#{m.Id})"; };
            meet.SelectedIndexChanged += delegate { if (!loadingCatalogue) SelectMeet(); };
            // Loading waits until the window is shown, so the progress text and any error appear
            // in a visible status line.
            Shown += async delegate { await LoadCatalogueAsync(); };
            reload.LinkClicked += async (_, _) => await LoadCatalogueAsync();
        }
        RefreshControls();
        // Layout is recomputed on every viewport resize, once after the window is shown, and once
        // now.
        viewport.ClientSizeChanged += delegate { ArrangeBody(); };
        Shown += delegate { ArrangeBody(); };
        ArrangeBody();
    }

    /// <summary>
    /// Reverses the hide done when closing to the tray. The tray icon is shown only while the
    /// window is hidden.
    /// </summary>
    void RestoreFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        trayIcon.Visible = false;
    }

    /// <summary>
    /// Sets the flag before Close, so OnPublisherClosing lets this close through instead of hiding
    /// to the tray.
    /// </summary>
    void RequestExit(object? sender, EventArgs e)
    {
        exitRequested = true;
        Close();
    }

    void OnPublisherClosing(object? sender, FormClosingEventArgs e)
    {
        // The standard window close button returns Publisher to the system tray. File > Exit remains
        // the deliberate way to close the application.
        if (e.CloseReason == CloseReason.UserClosing && !exitRequested)
        {
            e.Cancel = true;
            MessageBox.Show(this,
                "Publisher will keep running in the Windows system tray.\n\nDouble-click the Publisher icon near the clock to reopen it. To quit, choose File > Exit.",
                "Move Publisher to the system tray", MessageBoxButtons.OK, MessageBoxIcon.Information);
            trayIcon.Visible = true;
            Hide();
            return;
        }

        // Closes that Windows starts, rather than the user, always go through, and so does a user
        // close with nothing running. Otherwise the close is cancelled, the window is disabled and
        // only the live loop is cancelled. ExitWhenReady closes again once RunAsync and
        // ToggleLiveAsync clear busy and liveRun in their finally blocks.
        if (e.CloseReason != CloseReason.UserClosing || (liveRun is null && !busy)) return;
        e.Cancel = true;
        Enabled = false;
        SetStatus("Finishing the current request before exit...", Navy);
        // The action RunAsync is running gets no token, so the exit waits for it to end on its
        // own.
        liveRun?.Cancel();
    }

    /// <summary>
    /// Called from the finally blocks of RunAsync and ToggleLiveAsync. The second Close finds
    /// nothing running and passes the check in OnPublisherClosing.
    /// </summary>
    void ExitWhenReady()
    {
        if (exitRequested && liveRun is null && !busy) Close();
    }

    /// <summary>
    /// Compares the installed and latest versions with the &gt; operator of the type
    /// PublisherUpdates returns. It offers the downloads page only when the latest is newer, and
    /// otherwise reports both versions.
    /// </summary>
    async Task CheckForUpdatesAsync()
    {
        var installed = PublisherUpdates.Installed;
        var latest = await PublisherUpdates.LatestAsync();
        if (latest > installed)
        {
            if (MessageBox.Show(this, $"Publisher {latest} is available. This PC has {installed}.\n\nOpen PelneNo Downloads?", "Check for Updates", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Open("https://pelneno.com/downloads/#publisher");
        }
        else
        {
            MessageBox.Show(this, $"Installed version: {installed}\nLatest published version: {latest}\n\nNo newer release is available.", "Check for Updates", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    async Task ToggleLiveAsync()
    {
        // A second click while running only requests cancellation. The button stays disabled until
        // the finally block below clears liveRun and refreshes the controls; Cancel comes last
        // because that finally block may run inside it.
        if (liveRun is not null) { startLive.Enabled = false; liveStatus.Text = "Stopping…"; liveRun.Cancel(); return; }
        // The same preconditions RefreshControls needs to enable the Start button. If one fails,
        // the method returns without changing anything.
        if (client is null || meet.SelectedItem is not ProScoreMeet selected || receipt is null || sessions.SelectedItem is not SessionChoice choice) return;
        // liveRun is set before RefreshControls so the button turns into Stop and the meet,
        // session and publish controls lock. The token source is disposed only after the finally
        // block clears liveRun.
        using var stop = new CancellationTokenSource(); liveRun = stop; RefreshControls();
        try
        {
            // Each progress message gets the session label in front, such as "Session 2 · " plus
            // the message, and is repeated as a tooltip in case the label is cut off.
            await client.RunLiveAsync(selected, message => { liveStatus.Text = choice.Label + " · " + message; tips.SetToolTip(liveStatus, liveStatus.Text); }, stop.Token, choice.Id);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception error) { SetStatus(Program.SafeMessage(error), Color.Firebrick); }
        finally { liveRun = null; liveStatus.Text = "Stopped"; RefreshControls(); ExitWhenReady(); }
    }

    /// <summary>
    /// Returns when a load or an action is already running. It releases the current client and
    /// selection before the list is rebuilt.
    /// </summary>
    async Task LoadCatalogueAsync()
    {
        if (loadingCatalogue || busy) return;
        loadingCatalogue = true; ClearSelection(); meet.Items.Clear(); reload.Visible = false; detail.Visible = true;
        SetDetails(""); SetStatus("Loading ProScore meets…", Navy); RefreshControls();
        try
        {
            var meets = await reader.ListMeetsAsync();
            // The window may have closed during the await, and its controls must not be touched
            // after that.
            if (IsDisposed || Disposing) return;
            // The placeholder string sits at index 0, so index 0 means no meet is selected. A meet
            // whose Id matches options.MeetId is preselected. loadingCatalogue stays true here, so
            // these index changes do not run SelectMeet. It is called once, explicitly, below.
            meet.BeginUpdate(); try { meet.Items.Add("Select a ProScore meet…"); foreach (var item in meets) meet.Items.Add(item); var requested = meets.FirstOrDefault(x => x.Id == options.MeetId); meet.SelectedIndex = requested is null ? 0 : meet.Items.IndexOf(requested); }
            finally { meet.EndUpdate(); }
            // An empty catalogue, or a requested id that matched nothing and left the placeholder
            // selected, gets its own message and the retry link. Without a requested id, the
            // placeholder stays selected with no link.
            SelectMeet(); if (meets.Count == 0 || options.MeetId is not null && meet.SelectedIndex == 0) { SetStatus(meets.Count == 0 ? "No ProScore meets found" : "Requested meet was not found. Select a meet.", Navy); ShowReload(); }
        }
        catch (Exception error) { if (IsDisposed || Disposing) return; ClearSelection(); meet.Items.Clear(); SetStatus(Program.SafeMessage(error), Color.Firebrick); ShowReload(); }
        finally { loadingCatalogue = false; if (!IsDisposed && !Disposing) RefreshControls(); }
    }

    /// <summary>
    /// The retry link and the detail label share one cell. BringToFront keeps the link on top.
    /// </summary>
    void ShowReload()
    {
        detail.Visible = false; reload.Visible = true; reload.BringToFront();
    }

    /// <summary>
    /// Always clears the previous selection first, so its client is disposed before another is
    /// built. Selecting the placeholder, or a meet with an UnsupportedReason, leaves no client
    /// bound.
    /// </summary>
    void SelectMeet()
    {
        ClearSelection();
        var entry = meet.SelectedItem as ProScoreMeet;
        if (entry is null) { SetDetails(""); SetStatus("Select a ProScore meet", Navy); }
        else
        {
            reload.Visible = false; detail.Visible = true;
            SetDetails(MeetDetails(entry.StartDate, entry.EndDate, entry.Venue, entry.City, entry.State));
            if (!string.IsNullOrWhiteSpace(entry.UnsupportedReason)) SetStatus(entry.UnsupportedReason, Color.Firebrick);
            else try {
                var selected = PublisherClient.ForProScore(options, reader, entry);
                BindMeet(selected);
                // Sessions load without being awaited. LoadSessionChoicesAsync drops the result if
                // the user has picked another meet in the meantime.
                _ = LoadSessionChoicesAsync(entry, selected);
            } catch (Exception error) { SetStatus(Program.SafeMessage(error), Color.Firebrick); }
        }
        RefreshControls();
    }

    /// <summary>
    /// The client comparison detects a stale result. ClearSelection or a newer BindMeet replaces
    /// client, so a late answer for an earlier meet is ignored, whether it succeeded or failed.
    /// </summary>
    async Task LoadSessionChoicesAsync(ProScoreMeet entry, PublisherClient selectedClient)
    {
        try
        {
            var ids = await reader.ListSessionsAsync(entry.Id);
            if (!IsDisposed && client == selectedClient)
                SetSessionChoices(ids);
        }
        catch (Exception error)
        {
            if (IsDisposed || client != selectedClient) return;
            SetStatus("Could not load sessions. " + Program.SafeMessage(error), Color.Firebrick);
            ShowReload();
        }
    }

    /// <summary>
    /// Builds the placeholder, one item per session id that IsSessionX does not exclude, and a
    /// final All sessions item. The ids "1" and "2" give a count of 3 before All sessions, so the
    /// placeholder stays selected. The single id "1" gives 2, so Session 1 is preselected. No ids
    /// leaves All sessions as the only real choice, still unselected.
    /// </summary>
    void SetSessionChoices(IEnumerable<string> ids)
    {
        sessions.Items.Clear();
        sessions.Items.Add("Choose a session...");
        foreach (var id in ids.Where(s => !MeetSnapshot.IsSessionX(s)))
            sessions.Items.Add(new SessionChoice(id, "Session " + id));
        var single = sessions.Items.Count == 2;
        sessions.Items.Add(new SessionChoice(null, "All sessions"));
        // A session-only meet has one sensible choice. A multi-session meet always starts deliberately.
        sessions.SelectedIndex = single ? 1 : 0;
        RefreshControls();
    }

    /// <summary>
    /// Releases the client and resets everything tied to it. It does not refresh the controls, so
    /// callers must call RefreshControls.
    /// </summary>
    void ClearSelection()
    {
        client?.Dispose(); client = null; receipt = null; sessions.Items.Clear();
        teamRuleLocked = false; teamAwards.Checked = false;
        password.UseSystemPasswordChar = true; reveal.Text = "Show password";
    }

    /// <summary>
    /// ReadLocal gives null when this PC has no registration, and a registration without a Receipt
    /// when a first publish was never confirmed. client is assigned only after the read succeeds.
    /// On failure the new client is disposed and the error is rethrown to the caller.
    /// </summary>
    void BindMeet(PublisherClient selected)
    {
        try { var local = selected.ReadLocal(); RestoreTeamRule(local); receipt = local?.Receipt; client = selected; if (receipt is not null) SetStatus("✓  Meet information published", Color.DarkGreen); else SetStatus(local is null ? "Ready for first publish" : "Confirmation pending · Retry first publish", Navy); }
        catch { selected.Dispose(); throw; }
    }

    /// <summary>
    /// A registration fixes the checkbox to its saved rule and locks it. Without one, the box is
    /// unlocked and keeps its current check state.
    /// </summary>
    void RestoreTeamRule(LocalRegistration? local)
    {
        teamRuleLocked = local is not null;
        if (local is not null) teamAwards.Checked = local.TeamRule == "session-level-top3";
    }

    /// <summary>
    /// The label cuts off long text with an ellipsis, so the tooltip carries the full text.
    /// </summary>
    void SetDetails(string text) { detail.Text = text; tips.SetToolTip(detail, text); }

    /// <summary>
    /// Builds a black strip holding the logo, a thin blue divider and a title drawn from three
    /// labels.
    /// </summary>
    Control MakeMasthead()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 67,
            BackColor = Color.Black,
            WrapContents = false,
            Padding = new(18, 4, 0, 3),
            AccessibleName = "10.0 Scoring, pelneNo Publisher"
        };
        using var source = typeof(PublisherForm).Assembly.GetManifestResourceStream("PelneNo.Publisher.ScoringLogo")!;
        using var image = Image.FromStream(source);
        var logo = new PictureBox
        {
            Image = new Bitmap(image), SizeMode = PictureBoxSizeMode.Zoom,
            Size = new(190, 57), Margin = Padding.Empty,
            AccessibleName = "10.0 Scoring"
        };
        // The PictureBox does not dispose an image assigned to it, so the copy is released when
        // the logo is disposed.
        logo.Disposed += delegate { logo.Image?.Dispose(); };
        panel.Controls.Add(logo);
        panel.Controls.Add(new Panel
        {
            BackColor = Color.FromArgb(25, 116, 201),
            Width = 2, Height = 41, Margin = new(10, 7, 13, 0)
        });

        var title = new Panel { Size = new(164, 55), Margin = Padding.Empty, AccessibleName = "pelneNo Publisher" };
        var first = new Label
        {
            Text = "gym",
            Font = new("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Color.FromArgb(39, 133, 236),
            AutoSize = true, Location = new(0, 0),
            UseCompatibleTextRendering = false
        };
        title.Controls.Add(first);
        var second = new Label
        {
            Text = "Meets",
            Font = first.Font,
            ForeColor = Color.White,
            AutoSize = true, Location = new(first.PreferredWidth - 11, 0)
        };
        title.Controls.Add(second);
        title.Controls.Add(new Label
        {
            Text = "Publisher", ForeColor = Color.White, Font = new("Segoe UI", 11F),
            AutoSize = true, Location = new(Math.Max(0, second.Right - 68), 31)
        });
        panel.Controls.Add(title);
        return panel;
    }

    Control MakeSelector()
    {
        // Row 0 holds the caption, meet list and connect button. Row 1 holds the detail and retry
        // cell, which spans the last three columns.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = new(18, 7, 18, 4) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 114));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 5));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 56));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
        panel.Controls.Add(Caption("Local meet", 14, FontStyle.Bold), 0, 0);
        panel.Controls.Add(meet, 1, 0);
        // The connect host is capped at 263×40 and anchored left, so it keeps its size when the
        // column widens.
        var connectSize = new Size(263, 40);
        var connectHost = Host(connectMeet, "Connect this PC to the selected published meet using its meet ID and publishing password.", true);
        connectHost.MaximumSize = connectSize;
        connectHost.Anchor = AnchorStyles.Left;
        connectHost.Width = connectSize.Width;
        panel.Controls.Add(connectHost, 2, 0);
        var port = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        detail.Margin = Padding.Empty; detail.Padding = new(10, 0, 0, 0);
        port.Controls.Add(detail); port.Controls.Add(reload);
        panel.Controls.Add(port, 1, 1); panel.SetColumnSpan(port, 3);
        return panel;
    }

    /// <summary>
    /// Missing keys are read as empty strings, and the overload below drops empty parts.
    /// </summary>
    static string MeetDetails(MeetSnapshot snapshot)
    {
        string Read(string key) => snapshot.Meet[key]?.GetValue<string>() ?? "";
        return MeetDetails(Read("startDate"), Read("endDate"), Read("venue"), Read("city"), Read("state"));
    }

    /// <summary>
    /// Dates are formatted only when both strings parse as year-month-day. One day gives the full
    /// month name, day and year. Days in the same month give the month, the first day, an en dash,
    /// the last day and the year. Otherwise two abbreviated dates are joined by a spaced dash. If
    /// parsing fails, the raw start string is used.
    /// </summary>
    static string MeetDetails(string start, string end, string venue, string city, string state)
    {
        var dates = start;
        if (DateOnly.TryParseExact(start, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var first) &&
            DateOnly.TryParseExact(end, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var last))
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            dates = first == last ? first.ToString("MMMM d, yyyy", culture) :
                first.Year == last.Year && first.Month == last.Month
                    ? first.ToString("MMMM d", culture) + "–" + last.ToString("d, yyyy", culture)
                    : first.ToString("MMM d, yyyy", culture) + " – " + last.ToString("MMM d, yyyy", culture);
        }
        // Empty parts are left out. A city with no state gives just the city, and an empty venue
        // and place leave only the dates.
        var place = string.Join(", ", new[] { city, state }.Where(s => s.Length > 0));
        return string.Join("   ·   ", new[] { dates, venue, place }.Where(s => s.Length > 0));
    }

    void ConfigureMeetInfo()
    {
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        left.RowCount = 10;
        // Ten rows whose percentages add up to 100. The 2% row holds the one-pixel divider between
        // the publishing and live sections.
        foreach (var percent in new[] { 11, 12, 8, 10, 9, 15, 2, 11, 10, 12 })
            left.RowStyles.Add(new RowStyle(SizeType.Percent, percent));
        left.Controls.Add(Caption("Meet Information", 17.5F, FontStyle.Bold, Navy), 0, 0);
        left.Controls.Add(status, 0, 1);
        left.Controls.Add(Caption("Public meet page", 12F, FontStyle.Bold), 0, 2);
        left.Controls.Add(publicPage, 0, 3);
        tips.SetToolTip(teamAwards, "For each session and level, add each gym’s three highest scores on each event. Teams are grouped by gym without team IDs.");
        left.Controls.Add(teamAwards, 0, 4);
        StylePrimary(publish, Navy);
        left.Controls.Add(Actions(39, Host(publish, "Publish the selected meet and roster to " + options.Server.AbsoluteUri, true), Host(edit, "Open this meet’s editor using a one-time sign-in link.", true)), 0, 5);
        left.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.Gainsboro, Margin = Padding.Empty }, 0, 6);
        left.Controls.Add(Caption("Live publishing", 15F, FontStyle.Bold, Navy), 0, 7);
        var live = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        live.Controls.Add(liveStatus);
        left.Controls.Add(live, 0, 8);
        tips.SetToolTip(sessions, "Choose which session's scores to publish. Stop live publishing before switching sessions.");
        StylePrimary(startLive, Blue);
        // The live button's host starts disabled. RefreshControls enables it once a session, a
        // receipt, a catalogue meet and live support are all present.
        left.Controls.Add(Actions(45, sessions, Host(startLive, "Watch this meet’s ProScore queue and publish saved score changes.", false)), 0, 9);
    }

    void ConfigureAccess()
    {
        right.ColumnCount = 2;
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 73));
        right.RowCount = 7;
        // Seven rows adding up to 100%. The title and the closing note span both columns.
        foreach (var percent in new[] { 14, 15, 12, 12, 15, 17, 15 })
            right.RowStyles.Add(new RowStyle(SizeType.Percent, percent));
        var title = Caption("Meet Access & Recovery", 17.5F, FontStyle.Bold, Navy);
        right.Controls.Add(title, 0, 0); right.SetColumnSpan(title, 2);
        right.Controls.Add(Caption("Meet ID", 11.5F, FontStyle.Bold), 0, 1);
        right.Controls.Add(Actions(68, meetId, Host(copyId, "Copy this meet’s ID.", true)), 1, 1);
        right.Controls.Add(Caption("Publishing password", 11.5F, FontStyle.Bold), 0, 2);
        password.UseSystemPasswordChar = true; right.Controls.Add(password, 1, 2);
        right.Controls.Add(Actions(50, Host(reveal, "Show or mask this meet’s publishing password.", true), Host(copy, "Copy this meet’s publishing password to the Windows clipboard.", true)), 1, 3);
        right.Controls.Add(Caption("Recovery email", 11.5F, FontStyle.Bold), 0, 4);
        // A fixed read-only text. No recovery data is read into it.
        var recovery = Field("Recovery email"); recovery.Text = "Recovery setup unavailable"; right.Controls.Add(recovery, 1, 4);
        right.Controls.Add(Caption("Local meet folder", 11.5F, FontStyle.Bold), 0, 5);
        var local = Field("Local protected access folder"); local.Text = options.StateDirectory; tips.SetToolTip(local, local.Text);
        var open = Action("Open folder", "\uE838"); open.Click += async delegate { await RunAsync(() => { Open(options.StateDirectory); return Task.CompletedTask; }); };
        right.Controls.Add(Actions(64, local, Host(open, "Open the folder containing this Windows user’s protected registration data.", true)), 1, 5);
        var note = Caption("The password is stored securely on this PC.", 11.5F, FontStyle.Italic, Color.FromArgb(66, 78, 96));
        right.Controls.Add(note, 0, 6); right.SetColumnSpan(note, 2);
    }

    Control MakeFlyerActions()
    {
        var tile = Card();
        tile.Margin = new(5, 5, 5, 7);
        tile.Padding = new(13, 2, 13, 2);
        // Three fixed columns for the caption and the two buttons, with a last column taking the
        // leftover width.
        tile.ColumnCount = 4; tile.ColumnStyles.Add(new(SizeType.Absolute, 192));
        tile.ColumnStyles.Add(new(SizeType.Absolute, 200));
        tile.ColumnStyles.Add(new(SizeType.Absolute, 196));
        tile.ColumnStyles.Add(new(SizeType.Percent, 100));
        tile.RowStyles.Add(new(SizeType.Percent, 100));
        tile.Controls.Add(Caption("QR code & flyer", 15F, FontStyle.Bold, Navy), 0, 0);
        tile.Controls.Add(Host(saveQr, "Save a PNG that opens the selected meet’s public results when scanned.", true), 1, 0);
        tile.Controls.Add(Host(printFlyer, "Preview the results flyer, then select a printer and the number of copies.", true), 2, 0);
        return tile;
    }

    static TableLayoutPanel Card() => new() { Dock = DockStyle.Fill, Margin = new(5), Padding = new(14, 7, 14, 8), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, ColumnCount = 1 };

    /// <summary>
    /// UseMnemonic is off, so an ampersand in a caption or a meet name, as in "Meet Access &amp;
    /// Recovery", shows literally instead of marking a shortcut key.
    /// </summary>
    static Label Caption(string text, float size, FontStyle style = FontStyle.Regular, Color? color = null) =>
        new() { Text = text, UseMnemonic = false, Font = new("Segoe UI", size, style), ForeColor = color ?? Color.FromArgb(24, 31, 40), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, AutoEllipsis = true, Margin = new(1) };

    /// <summary>
    /// Read-only boxes, so values such as the meet ID can be selected and copied but not edited.
    /// </summary>
    static TextBox Field(string label) => new() { AccessibleName = label, ReadOnly = true, BackColor = Color.FromArgb(248, 250, 252), Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new(2), BorderStyle = BorderStyle.FixedSingle };
    static Button Action(string text, string? glyph = null)
    {
        var button = new Button { Text = text, AutoEllipsis = true, Dock = DockStyle.Fill, Margin = Padding.Empty, UseVisualStyleBackColor = true };
        if (glyph is null) return button;
        // Render a native Windows font glyph at the button’s exact DPI instead of letting WinForms
        // resample a small raster image.
        button.TextImageRelation = TextImageRelation.ImageBeforeText;
        void DrawIcon(object? sender, EventArgs args)
        {
            // The glyph is sized at 20 logical pixels scaled to the DPI of the button's display. At
            // 144 DPI that is 30 px, with a 24 px font.
            using var screen = button.CreateGraphics();
            var size = (int)Math.Round(20.0 * screen.DpiX / 96.0);
            var image = new Bitmap(size, size);
            using var graphics = Graphics.FromImage(image);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var font = new Font("Segoe MDL2 Assets", size * 0.8F, FontStyle.Bold, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(Color.FromArgb(32, 63, 102));
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.DrawString(glyph, font, brush, new RectangleF(0, 0, size, size), format);
            // HandleCreated can fire more than once for the same button, so each redraw disposes
            // the image it replaces.
            var previous = button.Image;
            button.Image = image;
            previous?.Dispose();
        }
        // The icon is drawn when the handle is created, at the DPI of the display it opens on.
        button.HandleCreated += DrawIcon;
        // The button does not dispose its Image, so the last drawn glyph is released here.
        button.Disposed += (_, _) => button.Image?.Dispose();
        return button;
    }
    /// <summary>
    /// Flat buttons get a coloured fill. Apply switches to the Inactive grey fill and border while
    /// disabled, and runs again on every EnabledChanged.
    /// </summary>
    static void StylePrimary(Button button, Color color)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = color;
        button.UseVisualStyleBackColor = false;
        button.Font = new("Segoe UI", 11.5F, FontStyle.Bold);
        button.ForeColor = Color.White;
        void Apply() { button.BackColor = button.Enabled ? color : Inactive; button.FlatAppearance.BorderColor = button.Enabled ? color : Color.FromArgb(175, 188, 203); }
        button.EnabledChanged += (_, _) => Apply();
        Apply();
    }
    /// <summary>
    /// Wraps the button in a 38 px panel, records the pair in buttonHosts, and puts the hint on
    /// both as a tooltip and on the button as its accessible description. The enabled argument only
    /// sets the first state. RefreshControls decides later ones.
    /// </summary>
    Control Host(Button button, string hint, bool enabled = true)
    {
        var host = new Panel { Height = 38, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new(3, 1, 3, 1), AccessibleName = button.Text, AccessibleDescription = hint };
        button.Enabled = enabled; button.AccessibleDescription = hint; host.Controls.Add(button); buttonHosts[button] = host;
        tips.SetToolTip(button, hint); tips.SetToolTip(host, hint); return host;
    }
    /// <summary>
    /// Two cells in one row. A firstPercent of 39 splits the width 39/61.
    /// </summary>
    static Control Actions(float firstPercent, Control first, Control second)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 2, RowCount = 1 };
        panel.ColumnStyles.Add(new(SizeType.Percent, firstPercent)); panel.ColumnStyles.Add(new(SizeType.Percent, 100 - firstPercent));
        panel.RowStyles.Add(new(SizeType.Percent, 100)); panel.Controls.Add(first, 0, 0); panel.Controls.Add(second, 1, 0); return panel;
    }

    void ArrangeBody()
    {
        // Turns 96-DPI logical pixels into the current scale. At 144 DPI the width is 1.5 times
        // larger, so 950 becomes 1425.
        int Px(int logical) => (int)Math.Round(logical * CurrentAutoScaleDimensions.Width / 96.0);
        // Skipped while the viewport has no area, such as when minimized or before the first
        // layout.
        if (viewport.ClientSize.Width <= 0 || viewport.ClientSize.Height <= 0) return;
        // Below the threshold, the right card moves under the left one, the columns become 100/0
        // and the rows 50/50. Crossing back restores 47/53 and 100/0.
        bool narrow = viewport.ClientSize.Width < Px(950);
        if (stacked != narrow)
        {
            stacked = narrow;
            cards.SuspendLayout();
            cards.SetCellPosition(right, narrow ? new(0, 1) : new(1, 0));
            cards.ColumnStyles[0].Width = narrow ? 100 : 47;
            cards.ColumnStyles[1].Width = narrow ? 0 : 53;
            cards.RowStyles[0].Height = narrow ? 50 : 100;
            cards.RowStyles[1].Height = narrow ? 50 : 0;
            cards.ResumeLayout();
        }
        // The body is at least the content height, 845 logical px stacked or 516 side by side, so
        // the viewport scrolls when it is shorter.
        var contentHeight = narrow ? Px(845) : Px(516);
        body.Height = Math.Max(contentHeight, viewport.ClientSize.Height);
    }

    /// <summary>
    /// The single place where enabled states, captions and hints are derived from busy,
    /// loadingCatalogue, liveRun, client, receipt and the session choice. Every state change must
    /// be followed by a call here.
    /// </summary>
    void RefreshControls()
    {
        meet.Enabled = !busy && !loadingCatalogue && liveRun is null && meet.Items.Count > 0;
        connectMeet.Enabled = client is not null && receipt is null && !busy && liveRun is null;
        // When neither a receipt nor a missing client explains the state, the host takes the
        // button's own hint.
        tips.SetToolTip(buttonHosts[connectMeet], receipt is not null
            ? "This PC already has access to the selected meet."
            : client is null ? "Select a local ProScore meet to connect." : tips.GetToolTip(connectMeet));
        bool sessionChosen = sessions.SelectedItem is SessionChoice;
        sessions.Enabled = !busy && liveRun is null && sessions.Items.Count > 0;
        startLive.Text = liveRun is null ? "▶  Start Publishing" : "■  Stop Publishing";
        // Stop stays clickable during a live run even when busy is set, so a run can always be
        // stopped.
        startLive.Enabled = liveRun is not null || (!busy && sessionChosen && receipt is not null && meet.SelectedItem is ProScoreMeet && options.SupportsLive);
        string liveHint = !sessionChosen ? "Choose a session before starting live publishing." :
            !options.SupportsLive ? "Use https://pelneno.com/results/ or a local rehearsal service for live scores." :
            liveRun is not null ? "Stop watching this ProScore meet." : "Send this meet’s saved score changes to " + options.Server.AbsoluteUri;
        tips.SetToolTip(buttonHosts[startLive], liveHint); tips.SetToolTip(startLive, liveHint);
        archiveAccess.Enabled = !busy && receipt is not null && liveRun is null;
        // Publish does not need a receipt. Its caption and hint below switch between a first
        // publish and resubmitting scores.
        publish.Enabled = !busy && sessionChosen && client is not null && liveRun is null;
        // The team rule can change only before the first publish, with a client bound and no
        // registration locking it.
        teamAwards.Enabled = !busy && client is not null && receipt is null && !teamRuleLocked;
        publish.Text = receipt is null ? "Publish Meet Info" : "Update Meet Info";
        string publishHint = liveRun is not null ? "Stop live publishing on this PC before resubmitting saved scores." :
            !sessionChosen ? "Choose a session below, or All sessions." :
            receipt is null ? "Register this meet and its roster at " + options.Server.AbsoluteUri :
            "Resubmit saved ProScore scores for matching gymnasts in the selected session. Meet artwork and editor settings are retained.";
        tips.SetToolTip(publish, publishHint);
        tips.SetToolTip(buttonHosts[publish], publishHint);
        saveQr.Enabled = printFlyer.Enabled = !busy && receipt is not null;
        tips.SetToolTip(buttonHosts[saveQr], receipt is null ? "Publish meet information first to create the results QR code." : tips.GetToolTip(saveQr));
        tips.SetToolTip(buttonHosts[printFlyer], receipt is null ? "Publish meet information first to create the results flyer." : tips.GetToolTip(printFlyer));
        meetId.Text = receipt?.MeetId ?? "Assigned on first publish";
        publicPage.Text = receipt?.PublicUrl ?? "Available after first publish";
        // The chained assignment gives the editor, reveal and both copy buttons the same state,
        // and the public page link follows them.
        var activated = edit.Enabled = reveal.Enabled = copy.Enabled = copyId.Enabled = !busy && receipt is not null; publicPage.Enabled = activated;
        password.Text = receipt?.PublishingPassword ?? ""; tips.SetToolTip(publicPage, receipt?.PublicUrl ?? "Publish to create the public meet page.");
    }

    void SetStatus(string text, Color color) { status.Text = text; status.ForeColor = color; tips.SetToolTip(status, text); }
    /// <summary>
    /// A click that arrives while busy is ignored, not queued. Errors become the red status line
    /// through Program.SafeMessage, and the finally block lets a deferred exit go ahead.
    /// </summary>
    async Task RunAsync(Func<Task> action)
    {
        if (busy) return; busy = true; RefreshControls();
        try { await action(); } catch (Exception error) { SetStatus(Program.SafeMessage(error), Color.Firebrick); }
        finally { busy = false; RefreshControls(); ExitWhenReady(); }
    }
    static Task CopyValue(string value) { Clipboard.SetText(value); return Task.CompletedTask; }
    /// <summary>
    /// With shell execute, a web address opens in the default browser and a folder path opens in
    /// the file manager.
    /// </summary>
    static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    protected override void Dispose(bool disposing)
    {
        // Hide and release the native tray icon only when Publisher is exiting. Closing to the tray
        // keeps the icon visible until the administrator explicitly chooses File > Exit.
        if (disposing) { trayIcon.Visible = false; trayIcon.Dispose(); trayMenu.Dispose(); client?.Dispose(); tips.Dispose(); }
        base.Dispose(disposing);
    }
}
