/*
 * Reads meets, sessions, rosters and saved scores from a ProScore database through ProScoreNexus
 * queries and turns them into JSON for publishing. Reads for a selected meet re-read its GUID and
 * throw InvalidDataException unless it still matches the meet's SourceId, "proscore/{guid}".
 * ReadSnapshotAsync builds a full meet snapshot from the RosterQueries batch, with RosterMapping
 * turning roster rows into GymnastMetadata and session JSON. LiveQueue keeps long-lived reports to
 * poll the ScoreQueue table by DataID cursor, reload the roster, fetch scores and find the latest
 * matching score per event. Outside ProScore, athletes are known only by PublicId, a hash of
 * source id and competitor number.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PelneNo.Publisher;

internal sealed class ProScoreReader
{
    private const string CatalogColumns =
        "MeetID, Name, Start_Date, End_Date, Def_EventID, \"GUID\" AS MeetGuid";
    private const string CatalogFields =
        "MeetID Name Start_Date:date End_Date:date Def_EventID MeetGuid";
    /// <summary>
    /// Shared by the meet-wide and per-session age rule queries; the per-session query puts Session
    /// in front and spells out its own field list.
    /// </summary>
    private const string AgeColumns = "Level, Name, Use_Dates, Low_Age, High_Age, Start_Date, End_Date";
    private const string AgeFields =
        "Level Name Use_Dates Low_Age High_Age Start_Date:date End_Date:date";
    /// <summary>
    /// Position is ProScore event number minus one: event 1 is "vault" and event 4 is "floor". The
    /// same index builds E{n}Final column names, JSON score keys and the per-event BoardQuery
    /// result names.
    /// </summary>
    private static readonly string[] Events = ["vault", "bars", "beam", "floor"];
    internal static IReadOnlyList<string> EventNames => Events;

    /// <summary>
    /// Lists meets newest first by MeetID. Every row goes through CatalogEntry, so unsupported
    /// meets still appear, carrying an UnsupportedReason.
    /// </summary>
    public async Task<IReadOnlyList<ProScoreMeet>> ListMeetsAsync()
    {
        var report = await ProScoreNexus.ReadAsync(new ProScoreNexus.Query(
            "meets",
            "SELECT MeetID, Name, Start_Date, End_Date, Def_EventID, \"GUID\" AS MeetGuid, " +
            "Facility, City, State FROM Meets ORDER BY MeetID DESC",
            "MeetID Name Start_Date:date End_Date:date Def_EventID MeetGuid Facility City State"));
        return report["meets"].Select(CatalogEntry).ToList();
    }

    /// <summary>
    /// The invariant-culture format keeps the id as plain digits inside the SQL text.
    /// </summary>
    internal async Task<string[]> ListSessionsAsync(int meetId)
    {
        var id = meetId.ToString(CultureInfo.InvariantCulture);
        var report = await ProScoreNexus.ReadAsync(new ProScoreNexus.Query(
            "sessions",
            "SELECT Session FROM Sessions WHERE MeetID = " + id +
            " AND EventID = 1 ORDER BY SDate, Open_Warmup, Session",
            "Session"));
        // Session codes are trimmed. Blank codes and those for which IsSessionX holds are dropped.
        // Repeats keep only their first occurrence, so the date and warmup ordering from the query
        // is kept.
        return report["sessions"]
            .Select(r => r["Session"].Trim())
            .Where(s => s.Length > 0 && !MeetSnapshot.IsSessionX(s))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The checks run in order and the first failure wins: a missing or empty GUID, then
    /// Def_EventID other than "1", then a start or end date that is not yyyy-MM-dd. A null reason
    /// means the meet is supported. The row must also hold Facility, City and State, and both
    /// callers select them.
    /// </summary>
    private static ProScoreMeet CatalogEntry(Dictionary<string, string> row)
    {
        var hasGuid = Guid.TryParse(row["MeetGuid"], out var guid) && guid != Guid.Empty;
        var reason = !hasGuid ? "ProScore has no permanent identifier for this meet." :
            row["Def_EventID"] != "1" ? "This Publisher build supports women's four-event meets." :
            !DateOnly.TryParseExact(row["Start_Date"], "yyyy-MM-dd", out _) ||
            !DateOnly.TryParseExact(row["End_Date"], "yyyy-MM-dd", out _) ? "Set the meet dates in ProScore." : null;
        // int.Parse throws on a non-numeric MeetID. SourceId is empty when there is no GUID, so
        // such a meet can never pass the identity checks elsewhere.
        return new(int.Parse(row["MeetID"], CultureInfo.InvariantCulture), row["Name"].Trim(), row["Start_Date"],
            hasGuid ? $"proscore/{guid:D}" : "", reason)
            { EndDate = row["End_Date"], Venue = row["Facility"].Trim(),
              City = row["City"].Trim(), State = row["State"].Trim() };
    }

    /// <summary>
    /// Full read: numbers is null, so every non-scratched athlete is included and the result
    /// settings are merged in. The read cannot be cancelled.
    /// </summary>
    public Task<MeetSnapshot> ReadMeetAsync(int meetId)
        => ReadSnapshotAsync(meetId, null, CancellationToken.None);

    /// <summary>
    /// Two modes. With numbers null, it builds the full snapshot, throws when an athlete's session
    /// is unknown and reads result settings. With a batch of 1–100 competitor numbers, it skips
    /// athletes with unknown sessions or incomplete metadata and leaves the settings out.
    /// </summary>
    private static async Task<MeetSnapshot> ReadSnapshotAsync(int meetId, int[]? numbers, CancellationToken token)
    {
        // Null passes this check, while an empty array or more than 100 numbers is rejected.
        if (numbers is { Length: 0 } or { Length: > 100 })
        {
            throw new ArgumentException("Select between one and 100 competitor numbers per live roster batch.");
        }

        if (meetId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(meetId));
        }

        var id = meetId.ToString(CultureInfo.InvariantCulture);
        // includeScores is true, so the roster rows carry E{n}Final, Entered{n} and AA for
        // SavedScores.
        var report =
            new ProScoreNexus.Report(TimeSpan.FromMinutes(2), RosterQueries(id, numbers, true));
        using (report)
        {
            var data = await report.ReadAsync(token: token);
            // Exactly one meet row is required; zero rows means the meet was deleted after it was
            // listed.
            if (data["meet"].Count != 1)
                throw new InvalidDataException("The chosen meet is no longer in ProScore.");
            var row = data["meet"][0];
            var entry = CatalogEntry(row);
            // CatalogEntry runs again so that a meet that became unsupported after it was listed
            // is refused here.
            if (entry.UnsupportedReason is not null) throw new InvalidDataException(entry.UnsupportedReason);

            // IsSessionX and scratched rows are removed before the discipline check, so an
            // excluded row with another EventID or Events value does not block the read.
            var sessions = data["sessions"]
                .Where(s => !MeetSnapshot.IsSessionX(s["Session"])).ToArray();
            var roster = data["roster"]
                .Where(g => !MeetSnapshot.IsSessionX(g["Session"]) && !IsTrue(g["Scratched"])).ToArray();
            if (sessions.Any(s => s["EventID"] != "1") ||
                roster.Any(g => g["Events"] != "1"))
            {
                throw new InvalidDataException(
                    "This meet includes a discipline outside the four-event women's results format.");
            }
            // Builds the session JSON and throws on an empty or duplicate session code.
            var mapping = new RosterMapping(data, entry.SourceId);

            var gymnasts = new JsonArray();
            // Holds the PublicIds seen so far. The id is derived from the trimmed number, so a
            // repeated number, or " 7" beside "7", fails Add.
            var ids = new HashSet<string>();
            foreach (var g in roster)
            {
                // Session codes are matched trimmed, the same way RosterMapping keys them.
                if (!mapping.Sessions.ContainsKey(g["Session"].Trim()))
                {
                    if (numbers is null)
                        throw new InvalidDataException(
                            "An athlete has no matching session. Check session assignments in ProScore before publishing.");
                    continue;
                }
                var meta = mapping.Metadata(g);
                // The duplicate check runs before the incomplete-athlete skip below, so skipped
                // athletes still count toward duplicates.
                if (g["Num"].Trim().Length == 0 || !ids.Add(meta.Id))
                    throw new InvalidDataException(
                        "ProScore returned a missing or duplicate competitor number.");
                if (numbers is not null && !meta.Complete) continue;
                var scores = SavedScores(g);
                var places = new JsonObject();
                // One null place per key in scores: the four events plus "aa".
                foreach (var event_ in scores.Select(x => x.Key)) places[event_] = null;
                var publicRow = meta.ToJson();
                // Always false, because scratched rows were filtered out above.
                publicRow["scratched"] = false;
                publicRow["scores"] = scores;
                publicRow["places"] = places;
                gymnasts.Add(publicRow);
            }

            // CatalogEntry already confirmed that StartDate parses as yyyy-MM-dd, so its first
            // four characters are the year.
            var year = int.Parse(entry.StartDate[..4], CultureInfo.InvariantCulture);
            // Lowercases the title, turns each run of characters outside a-z and 0-9 into one
            // hyphen, and trims hyphens from both ends. Example: "2024 Spring Invitational!"
            // becomes "2024-spring-invitational", and the year strip below leaves
            // "spring-invitational".
            var slug = Regex.Replace(entry.Name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // Dropping five characters assumes a four-digit year plus its hyphen.
            if (slug.StartsWith(year + "-", StringComparison.Ordinal)) slug = slug[5..];
            // The slug is capped at 100 characters, and the trailing hyphen a cut can leave is
            // trimmed. An empty result falls back to "meet-{id}".
            slug = slug[..Math.Min(100, slug.Length)].TrimEnd('-');
            if (slug.Length == 0) slug = "meet-" + id;
            // A Windows zone id is converted to its IANA name when possible. Otherwise the local
            // id is used as it is.
            var zone = TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana)
                ? iana
                : TimeZoneInfo.Local.Id;
            var meet = new JsonObject
            {
                ["title"] = entry.Name,
                ["slug"] = slug,
                ["year"] = year,
                ["startDate"] = entry.StartDate,
                ["endDate"] = row["End_Date"],
                ["venue"] = row["Facility"].Trim(),
                ["city"] = row["City"].Trim(),
                ["state"] = row["State"].Trim(),
                ["timeZone"] = zone,
            };
            // Only the full snapshot makes this second database read.
            if (numbers is null)
            {
                var settings = await ReadResultSettingsAsync(entry, token);
                settings.ApplyTo(meet);
            }
            // Every mapped session is returned, including sessions with no athletes.
            // ReadAdditionsAsync narrows them to the sessions of the returned gymnasts.
            return new(entry.SourceId, meet, new JsonArray([.. mapping.Sessions.Values]), gymnasts);
        }
    }

    /// <summary>
    /// Returns six named queries: meet, sessions, sessionAges, meetAges, cutoffs and roster.
    /// RosterMapping and ReadSnapshotAsync index results by these names. The age rules and cutoffs
    /// are limited to EventID 1.
    /// </summary>
    private static ProScoreNexus.Query[] RosterQueries(
        string id,
        int[]? numbers,
        bool includeScores)
    {
        var meetScope = " WHERE MeetID = " + id;
        return
        [
            new("meet", "SELECT MeetID, Name, Start_Date, End_Date, Def_EventID, \"GUID\" AS MeetGuid, " +
                "Facility, City, State, UseAgeDiv FROM Meets" + meetScope, "MeetID Name Start_Date:date End_Date:date " +
                "Def_EventID MeetGuid Facility City State UseAgeDiv"),
            new("sessions",
                "SELECT Session, EventID, SDate, Open_Warmup FROM Sessions" +
                meetScope + " ORDER BY SDate, Open_Warmup, Session",
                "Session EventID SDate:date Open_Warmup:time"),
            new("sessionAges",
                $"SELECT Session, {AgeColumns} FROM SessAgeGrp" + meetScope + " AND EventID = 1" ,
                "Session Level Name Use_Dates Low_Age High_Age Start_Date:date End_Date:date"),
            new("meetAges", $"SELECT {AgeColumns} FROM AgeGrp" + meetScope + " AND EventID = 1", AgeFields),
            new("cutoffs", "SELECT Level, Age_Date FROM AgeDate" + meetScope + " AND EventID = 1",
                "Level Age_Date:date"),
            RosterQuery(id, numbers, includeScores),
        ];
    }

    /// <summary>
    /// The Events = 1 filter is added only for numbered batches or score-less reads. The full
    /// snapshot reads every roster row and rejects other disciplines afterwards.
    /// </summary>
    private static ProScoreNexus.Query RosterQuery(string meetId, int[]? numbers, bool includeScores)
    {
        var eventFilter = numbers is not null || !includeScores ? " AND g.Events = 1" : "";
        // Numbers are deduplicated and formatted invariantly into an IN list.
        if (numbers is not null)
            eventFilter += " AND g.Num IN (" + string.Join(",",
                numbers.Distinct().Select(n => n.ToString(CultureInfo.InvariantCulture))) + ")";
        // The LEFT JOINs keep athletes without an Attend or Gyms row. Their club columns come back
        // blank, and Metadata falls back to "Unassigned".
        var columns =
            "g.Num, g.Events, g.Session, g.Level, g.First_Name, g.Last_Name, g.Birthday, g.Scratched, " +
            "a.Short_Name AS Club, y.\"Short Name\" AS ShortClub, y.\"Official Name\" AS FullClub";
        // Field names are kept in step with the selected columns; the score fields are appended in
        // the same order below.
        var buildFields =
            "Num Events Session Level First_Name Last_Name Birthday:date Scratched Club ShortClub FullClub";
        if (includeScores)
        {
            var (rawScores, enteredFlags) = ScoreColumns();
            columns += ", g.AA, " + rawScores;
            buildFields += " AA " + enteredFlags;
        }

        // ORDER BY g.Num makes the output order, and which of two duplicate numbers comes first,
        // predictable.
        var sql = "SELECT " + columns + " FROM Gymnasts g " +
            "LEFT JOIN Attend a ON a.MeetID = g.MeetID AND a.GymID = g.Gym " +
            "LEFT JOIN Gyms y ON y.GymID = g.Gym " +
            "WHERE g.MeetID = " + meetId + eventFilter + " ORDER BY g.Num";
        return new("roster", sql, buildFields);
    }

    /// <summary>
    /// Builds a SQL test that is true when any of the judge columns E{n}S1 to E{n}S7 is non-null.
    /// Example, event 2: "g.E2S1 IS NOT NULL OR ... OR g.E2S7 IS NOT NULL".
    /// </summary>
    private static string EnteredJudges(int eventNumber) =>
        string.Join(" OR ", Enumerable.Range(1, 7)
            .Select(j => $"g.E{eventNumber}S{j} IS NOT NULL"));

    /// <summary>
    /// For each event it selects the final score and an Entered{n} flag of 1 or 0. The flag lets
    /// SavedScores tell a real 0 from a final that was never entered.
    /// </summary>
    private static (string RawScores, string EnteredFlags) ScoreColumns()
    {
        var raw = new List<string>();
        var flags = new List<string>();
        for (var eventNumber = 1; eventNumber <= 4; eventNumber++)
        {
            var entered = EnteredJudges(eventNumber);
            raw.Add($"g.E{eventNumber}Final, CASE WHEN {entered} THEN 1 ELSE 0 END AS Entered{eventNumber}");
            flags.Add($"E{eventNumber}Final Entered{eventNumber}");
        }
        return (string.Join(", ", raw), string.Join(" ", flags));
    }

    // SHA-256: never C#'s process-randomized string.GetHashCode, because these IDs are
    // persisted across separate Publisher launches.
    internal static string PublicId(string sourceId, string number) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(Encoding.UTF8.GetBytes(sourceId + "/1/" + number)))[..24].ToLowerInvariant();

    /// <summary>
    /// Example: E1Final "9.35" with the other finals "0" and their Entered flags "0" gives vault
    /// 9.35, the other events null, and aa from AA. When every event is null, aa is null whatever
    /// AA holds.
    /// </summary>
    private static JsonObject SavedScores(Dictionary<string, string> row)
    {
        var scores = new JsonObject();
        var anyRaw = false;
        for (var i = 0; i < Events.Length; i++)
        {
            var score = Score(row[$"E{i + 1}Final"]);
            // A blank final is already null. A 0 counts as a score only when some judge column was
            // filled in.
            if (score is 0m && row[$"Entered{i + 1}"] == "0") score = null;
            anyRaw |= score.HasValue;
            scores[Events[i]] = score;
        }

        scores["aa"] = anyRaw ? Score(row["AA"]) : null;
        return scores;
    }

    /// <summary>
    /// Only "True" in any case, or "1", counts as true; blank and anything else are false.
    /// </summary>
    private static bool IsTrue(string value) =>
        value.Equals("True", StringComparison.OrdinalIgnoreCase) || value == "1";

    /// <summary>
    /// Blank gives null. A comma decimal separator is accepted, and the value is rounded to three
    /// places away from zero, so "9,8755" gives 9.876. Any other non-numeric text makes
    /// decimal.Parse throw.
    /// </summary>
    private static decimal? Score(string value) => string.IsNullOrWhiteSpace(value)
        ? null
        : decimal.Round(decimal.Parse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture),
            3, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns "Unassigned" unless the birthday parses and exactly one distinct non-blank division
    /// name covers the athlete. Take(2) is enough to detect a second candidate.
    /// </summary>
    private static string Division(Dictionary<string, string> athlete,
        List<Dictionary<string, string>> sessionRules, List<Dictionary<string, string>> meetRules,
        Dictionary<string, DateOnly> cutoffs)
    {
        if (!DateOnly.TryParseExact(athlete["Birthday"], "yyyy-MM-dd", out var birth)) return "Unassigned";
        var level = athlete["Level"].Trim();
        var sessionSpecific = sessionRules.Where(r =>
            r["Session"].Trim() == athlete["Session"].Trim() && Matches(r)).ToList();
        // Meet-wide rules apply only when the session has no rule for this level. If session rules
        // exist but none covers the age, the result is "Unassigned" and the meet rules are not
        // consulted.
        var rules = sessionSpecific.Count is not 0 ? sessionSpecific : meetRules.Where(Matches);
        var names = rules.Where(AgeIncludes).Select(r => r["Name"].Trim()).Where(n => n.Length > 0)
            .Distinct().Take(2).ToList();
        if (names.Count != 1) return "Unassigned";
        return names[0];

        bool Matches(Dictionary<string, string> rule) =>
            rule["Level"].Trim().Equals(level, StringComparison.OrdinalIgnoreCase);

        bool AgeIncludes(Dictionary<string, string> rule)
        {
            // Date-range rules compare yyyy-MM-dd strings ordinally, which orders them like dates,
            // with both ends inclusive. A blank Start_Date rejects the rule, and a blank End_Date
            // sorts before every birthday, so it rejects too.
            if (IsTrue(rule["Use_Dates"]))
            {
                return string.CompareOrdinal(rule["Start_Date"], athlete["Birthday"]) <= 0 &&
                    rule["Start_Date"].Length > 0 &&
                    string.CompareOrdinal(athlete["Birthday"], rule["End_Date"]) <= 0;
            }
            // Age rules need a cutoff date for the level and numeric bounds; otherwise the rule
            // does not match.
            if (!cutoffs.TryGetValue(level, out var cutoff) ||
                !int.TryParse(rule["Low_Age"], out var low) ||
                !int.TryParse(rule["High_Age"], out var high)) return false;
            // Age is in whole years at the cutoff date. Example: born 2012-09-01 with cutoff
            // 2024-08-31 gives 12, then 11 because the birthday falls after the cutoff. Low and
            // high are inclusive.
            var age = cutoff.Year - birth.Year;
            if (birth.AddYears(age) > cutoff) age--;
            return age >= low && age <= high;
        }
    }

    /// <summary>
    /// Reads the host tie-break code and the meet score method in one report, and first confirms
    /// the meet's GUID still matches selected.SourceId.
    /// </summary>
    internal static async Task<ResultSettings> ReadResultSettingsAsync(
        ProScoreMeet selected, CancellationToken token)
    {
        if (selected.Id <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(selected));
        }

        var id = selected.Id.ToString(CultureInfo.InvariantCulture);
        // TOP 2 lets more than one Host row be detected. The code is then passed as null and maps
        // to no setting.
        var report = new ProScoreNexus.Report(TimeSpan.FromMinutes(2), new ProScoreNexus.Query(
                "host", "SELECT TOP 2 TieBreak FROM Host", "TieBreak"),
            new ProScoreNexus.Query("meet", "SELECT \"GUID\" AS MeetGuid, ScoreMethod FROM Meets " +
                "WHERE MeetID = " + id, "MeetGuid ScoreMethod"));
        using (report)
        {
            var data = await report.ReadAsync(token: token);
            var meet = data["meet"].SingleOrDefault();
            if (meet is null || !Guid.TryParse(meet["MeetGuid"], out var guid) || guid == Guid.Empty ||
                $"proscore/{guid:D}" != selected.SourceId)
            {
                throw new InvalidDataException("The selected ProScore meet changed while reading its " +
                    "results settings. Select the meet again.");
            }
            return ResultSettings.FromCodes(
                data["host"].Count is 1 ? data["host"][0]["TieBreak"] : null,
                meet["ScoreMethod"]);
        }
    }

    /// <summary>
    /// Confirms that the selected meet is still the same meet. With includeRoster, it also returns
    /// the PublicIds of the eligible roster: Events 1, not scratched, and session not X. Without
    /// it, the result is an empty array after the check.
    /// </summary>
    internal async Task<string[]> ReadConnectionIdsAsync(
        ProScoreMeet selected, bool includeRoster)
    {
        if (selected.Id <= 0 || selected.UnsupportedReason is not null)
            throw new InvalidDataException("Select a supported local ProScore meet.");
        var id = selected.Id.ToString(CultureInfo.InvariantCulture);
        var queries = new List<ProScoreNexus.Query>
        {
            new("identity", "SELECT \"GUID\" AS MeetGuid FROM Meets WHERE MeetID = " + id, "MeetGuid"),
        };
        if (includeRoster)
        {
            queries.Add(new("numbers",
                "SELECT Num FROM Gymnasts WHERE MeetID = " + id +
                " AND Events = 1 AND (Scratched IS NULL OR Scratched = FALSE) AND " +
                "(Session IS NULL OR UPPER(TRIM(Session)) <> 'X')", "Num"));
        }

        var result = await ProScoreNexus.ReadAsync(queries.ToArray());
        if (result["identity"].Count != 1 ||
            !Guid.TryParse(result["identity"][0]["MeetGuid"], out var guid) ||
            guid == Guid.Empty || selected.SourceId != $"proscore/{guid:D}")
            throw new InvalidDataException(
                "The selected ProScore database or meet changed. Select the meet again.");
        // Numbers are trimmed, blanks dropped and repeats removed before hashing, so each id
        // appears once.
        return includeRoster
            ? result["numbers"].Select(row => row["Num"].Trim()).Where(value => value.Length > 0)
                .Distinct(StringComparer.Ordinal).Select(n => PublicId(selected.SourceId, n)).ToArray()
            : [];
    }

    /// <summary>
    /// Returns saved scores keyed by PublicId for eligible athletes in known, non-X sessions,
    /// optionally limited to one session.
    /// </summary>
    internal async Task<Dictionary<string, JsonObject>> ReadRegisteredScoresAsync(
        ProScoreMeet selected,
        string? sessionId)
    {
        if (selected.Id <= 0 || selected.UnsupportedReason is not null)
            throw new InvalidDataException("Choose a supported local ProScore meet.");
        var id = selected.Id.ToString(CultureInfo.InvariantCulture);
        var (rawScores, enteredFlags) = ScoreColumns();
        // The session is put into the SQL only when it is 1–64 letters, digits, spaces, hyphens or
        // underscores. Any other value gets no SQL filter, and the checks below still apply.
        var sessionFilter = sessionId is { Length: > 0 and <= 64 } &&
            sessionId.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '_')
                ? " AND TRIM(g.Session) = '" + sessionId + "'"
                : "";
        var result = await ProScoreNexus.ReadAsync(
            new ProScoreNexus.Query("identity",
                "SELECT \"GUID\" AS MeetGuid FROM Meets WHERE MeetID = " + id, "MeetGuid"),
            new ProScoreNexus.Query("sessions",
                "SELECT Session FROM Sessions WHERE MeetID = " + id + " AND EventID = 1", "Session"),
            new ProScoreNexus.Query("scores",
                "SELECT g.Num, g.Session, g.AA, " + rawScores +
                " FROM Gymnasts g WHERE g.MeetID = " + id +
                " AND g.Events = 1 AND (g.Scratched IS NULL OR g.Scratched = FALSE)" +
                sessionFilter, "Num Session AA " + enteredFlags));
        if (result["identity"].Count != 1 ||
            !Guid.TryParse(result["identity"][0]["MeetGuid"], out var guid) ||
            guid == Guid.Empty || selected.SourceId != $"proscore/{guid:D}")
            throw new InvalidDataException("The selected ProScore meet changed. Select it again.");
        var sessions = result["sessions"].Select(r => r["Session"].Trim())
            .Where(s => s.Length > 0 && !MeetSnapshot.IsSessionX(s)).ToHashSet(StringComparer.Ordinal);
        // An empty or unknown session id throws, since blank codes are never in the set.
        if (sessionId is not null && !sessions.Contains(sessionId))
            throw new InvalidDataException("The selected session is no longer in ProScore.");
        // Rows are kept only when their session is known and, if one was asked for, matches.
        // ToDictionary throws when two rows share a trimmed number.
        return result["scores"].Where(r =>
                sessions.Contains(r["Session"].Trim()) &&
                (sessionId is null || r["Session"].Trim() == sessionId))
            .ToDictionary(r => PublicId(selected.SourceId, r["Num"].Trim()), SavedScores);
    }

    /// <summary>
    /// Owns a queue report, which has a one-day TimeSpan, and a roster report that is created
    /// lazily; Dispose releases both. Every report it runs includes the "meet" identity query, so
    /// CheckIdentity can re-verify the GUID on each read.
    /// </summary>
    internal sealed class LiveQueue : IDisposable
    {
        /// <summary>
        /// Caps the rows in one PollAsync page and is handed to the queue query.
        /// </summary>
        internal const int PageSize = 100;
        /// <summary>
        /// Refers to the g alias, so it fits only queries that alias Gymnasts as g.
        /// </summary>
        private const string Eligible = "(g.Scratched IS NULL OR g.Scratched = FALSE) AND " +
            "(g.Session IS NULL OR UPPER(TRIM(g.Session)) <> 'X')";

        private readonly ProScoreMeet meet;
        private readonly string scope;
        private readonly string athleteScope;
        private readonly ProScoreNexus.Query identity;
        private readonly ProScoreNexus.Report queue;
        private ProScoreNexus.Report? rosterReport;

        internal LiveQueue(ProScoreMeet meet)
        {
            this.meet = meet;
            if (meet.Id <= 0 || meet.UnsupportedReason is not null)
                throw new InvalidDataException("Select a supported ProScore meet.");
            var id = meet.Id.ToString(CultureInfo.InvariantCulture);
            identity = new ProScoreNexus.Query("meet",
                "SELECT \"GUID\" AS MeetGuid FROM Meets WHERE MeetID = " + id, "MeetGuid");
            athleteScope = " FROM Gymnasts g WHERE g.MeetID = " + id + " AND g.Events = 1";
            // Covers ScoreQueue entries for events 1 to 4 with non-negative competitor numbers.
            scope = " FROM ScoreQueue WHERE MeetID = " + id +
                " AND EventID = 1 AND Event BETWEEN 1 AND 4 AND Num >= 0";
            // The queue query pages upward by DataID from a {cursor} placeholder. PollAsync passes
            // its after value to ReadAsync with this report.
            queue = new(TimeSpan.FromDays(1), identity,
                new("queue",
                    $"SELECT TOP {PageSize} DataID, Num, Event" +
                    scope + " AND DataID > {cursor} ORDER BY DataID", "DataID Num Event", PageSize));
        }

        /// <summary>
        /// Returns the highest DataID now in scope, or 0 when the queue is empty, so that polling
        /// after it sees only later entries.
        /// </summary>
        internal async Task<int> WatermarkAsync(CancellationToken token)
        {
            using var report =
                new ProScoreNexus.Report(TimeSpan.FromMinutes(2), identity,
                new("head", "SELECT TOP 1 DataID AS LastId" + scope + " ORDER BY DataID DESC", "LastId"));
            var data = await report.ReadAsync(token: token);
            CheckIdentity(data);
            var last = data["head"].SingleOrDefault()?["LastId"] ?? "";
            return last.Length == 0 ? 0 : int.Parse(last, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the last DataID read (equal to after when nothing is new), the distinct numbers
        /// and events, and the row count. A count equal to PageSize means more rows may be waiting.
        /// Example: after 40 with rows 41, 43 and 44 for numbers 7, 7 and 12 gives (44, [7, 12], 3,
        /// ...).
        /// </summary>
        internal async Task<(int LastId, int[] Numbers, int Count, int[] Events)> PollAsync(
            int after, CancellationToken token)
        {
            var data = await queue.ReadAsync(after, token);
            CheckIdentity(data);
            var rows = data["queue"];
            var latest = after;
            var numbers = new HashSet<int>();
            var events = new HashSet<int>();
            foreach (var row in rows)
            {
                var dataId = int.Parse(row["DataID"], CultureInfo.InvariantCulture);
                // DataIDs must rise strictly past the cursor; any other order means the queue
                // numbering no longer matches.
                if (dataId <= latest)
                    throw new InvalidDataException("The ProScore queue numbering changed. Restart live publishing.");
                latest = dataId;
                numbers.Add(int.Parse(row["Num"], CultureInfo.InvariantCulture));
                events.Add(int.Parse(row["Event"], CultureInfo.InvariantCulture));
            }
            return (latest, [.. numbers], rows.Count, [.. events]);
        }

        /// <summary>
        /// Reuses one roster report across calls, with includeScores false, so only Events 1 rows
        /// without score columns come back.
        /// </summary>
        internal async Task<RosterView> RosterAsync(CancellationToken token)
        {
            rosterReport ??= new ProScoreNexus.Report(TimeSpan.FromDays(1),
                RosterQueries(meet.Id.ToString(CultureInfo.InvariantCulture), null, false));
            var data = await rosterReport.ReadAsync(token: token);
            CheckIdentity(data);
            var mapping = new RosterMapping(data, meet.SourceId);
            var view = new RosterView(new(StringComparer.Ordinal), [], new(StringComparer.Ordinal),
                mapping.Sessions);
            foreach (var row in data["roster"])
            {
                var number = row["Num"].Trim();
                // Rows whose number is not a non-negative integer are left out of every list.
                if (!int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var queueNumber) ||
                    queueNumber < 0)
                    continue;
                // Scratched and X-session athletes are reported as Excluded instead of being
                // dropped silently.
                if (MeetSnapshot.IsSessionX(row["Session"]) || ProScoreReader.IsTrue(row["Scratched"]))
                {
                    view.Excluded.Add(PublicId(meet.SourceId, number));
                    continue;
                }
                var meta = mapping.Metadata(row);
                // Athletes with no name or level, or whose session is not mapped, are left out. Of
                // the rest, every one goes into Details, and only complete ones into Eligible with
                // their queue number. Add throws on a repeated id.
                if (meta.Name.Length is 0 || meta.Level.Length is 0 ||
                    !mapping.Sessions.ContainsKey(meta.SessionId))
                    continue;
                if (meta.Complete) view.Eligible.Add(meta.Id, queueNumber);
                view.Details.Add(meta.Id, meta);
            }
            return view;
        }

        /// <summary>
        /// Reads a numbered batch snapshot (1–100 numbers) and returns its complete gymnasts and
        /// only the sessions they use.
        /// </summary>
        internal async Task<RosterAdditions> ReadAdditionsAsync(int[] numbers, CancellationToken token)
        {
            var snapshot = await ReadSnapshotAsync(meet.Id, numbers, token);
            if (snapshot.SourceId != meet.SourceId)
                throw new InvalidDataException("The ProScore meet changed while reading late entries.");
            var gymnasts = snapshot.Gymnasts.OfType<JsonObject>().ToArray();
            var sessions = gymnasts.Select(g => g["sessionId"]!.GetValue<string>())
                .ToHashSet(StringComparer.Ordinal);
            var addedSessions = snapshot.Sessions.OfType<JsonObject>()
                .Where(s => sessions.Contains(s["id"]!.GetValue<string>())).ToArray();
            return new RosterAdditions(gymnasts, addedSessions);
        }

        /// <summary>
        /// A null numbers list reads every eligible athlete, while an empty one returns an empty
        /// result without querying. sessionId is applied after the query by trimmed equality, and
        /// the session's existence is not checked.
        /// </summary>
        internal async Task<Dictionary<string, JsonObject>> ScoresAsync(
            IEnumerable<int>? numbers, CancellationToken token, string? sessionId = null)
        {
            var (rawScores, enteredFlags) = ScoreColumns();
            var numberFilter = "";
            if (numbers is not null)
            {
                var values = numbers.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture))
                    .ToArray();
                if (values.Length == 0) return new();
                numberFilter = " AND g.Num IN (" + string.Join(",", values) + ")";
            }
            var sql = "SELECT g.Num, g.Session, g.AA, " + rawScores +
                athleteScope + " AND " + Eligible + numberFilter;
            using var report = new ProScoreNexus.Report(TimeSpan.FromMinutes(2), identity,
                new("scores", sql, "Num Session AA " + enteredFlags));
            var data = await report.ReadAsync(token: token);
            CheckIdentity(data);
            return data["scores"]
                .Where(r => sessionId is null || r["Session"].Trim() == sessionId)
                .ToDictionary(r => PublicId(meet.SourceId, r["Num"].Trim()), SavedScores);
        }

        /// <summary>
        /// Selects the newest ScoreQueue entries for one event at or below through. Each entry is
        /// joined to its gymnast and an existing session and kept only when the athlete is eligible
        /// and the final is non-null and either non-zero or backed by a judge entry. The query is
        /// named after the event key so rows land under that key.
        /// </summary>
        private ProScoreNexus.Query BoardQuery(int eventNumber, int through, int limit, string? sessionId)
        {
            var finalColumn = $"g.E{eventNumber}Final";
            // Only ids of 1–64 letters, digits, spaces, hyphens or underscores reach the SQL.
            // LatestBoardAsync checks the session again on every row.
            var sessionFilter = sessionId is { Length: > 0 and <= 64 } &&
                sessionId.All(c => char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '_')
                    ? " AND TRIM(g.Session) = '" + sessionId + "'"
                    : "";
            var sql = $"SELECT TOP {limit} q.Num, q.DataID, g.Session, {finalColumn} AS FinalScore " +
                $"FROM ScoreQueue q " +
                $"JOIN Gymnasts g ON g.MeetID = q.MeetID AND g.Num = q.Num AND g.Events = q.EventID " +
                $"JOIN Sessions s ON s.MeetID = g.MeetID AND s.EventID = g.Events AND s.Session = g.Session " +
                $"WHERE q.MeetID = {meet.Id} AND q.EventID = 1 AND q.Event = {eventNumber} " +
                $"AND q.Num >= 0 AND q.DataID <= {through} AND {Eligible} " +
                $"AND {finalColumn} IS NOT NULL AND ({finalColumn} <> 0 OR " +
                $"{EnteredJudges(eventNumber)}){sessionFilter} ORDER BY q.DataID DESC";
            return new(Events[eventNumber - 1], sql, "Num DataID Session FinalScore", limit);
        }

        /// <summary>
        /// For each requested event, finds the newest queue entry whose final equals the uploaded
        /// score for that athlete and stores its PublicId, or null. Only events where some uploaded
        /// athlete (in the session, if one is given) has a score are searched, and only when
        /// through is above 0.
        /// </summary>
        internal async Task<JsonObject> LatestBoardAsync(
            int[] eventNumbers,
            int through,
            string? sessionId,
            Dictionary<string, JsonObject> uploaded,
            Dictionary<string, GymnastMetadata> details,
            CancellationToken token)
        {
            var result = new JsonObject();
            var searches = new List<(int Event, int Through, int Limit)>();
            foreach (var eventNumber in eventNumbers.Distinct())
            {
                // Unknown event numbers throw before any query is run.
                if (eventNumber is < 1 or > 4)
                    throw new InvalidDataException("ProScore returned an unknown apparatus.");
                var key = Events[eventNumber - 1];
                // Every requested event appears in the result, null until a match is found.
                result[key] = null;
                if (through > 0 && uploaded.Any(pair =>
                    pair.Value[key] is not null &&
                    (sessionId is null ||
                     (details.TryGetValue(pair.Key, out var detail) &&
                      detail.SessionId == sessionId))))
                    searches.Add((eventNumber, through, 1));
            }

            // The first round fetches one row per event. A full page with no match queues a 16-row
            // search below its oldest DataID. Example: through 500 with no match at 500 leads to a
            // search through 499. Rounds stop when a short page comes back, DataID 1 is reached,
            // or every event matches.
            while (searches.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var queries = searches.Select(s => BoardQuery(s.Event, s.Through, s.Limit, sessionId))
                    .Prepend(identity).ToArray();
                using var report = new ProScoreNexus.Report(TimeSpan.FromMinutes(2), queries);
                var data = await report.ReadAsync(token: token);
                CheckIdentity(data);
                var expandable = new List<(int Event, int Through, int Limit)>();
                foreach (var search in searches)
                {
                    var key = Events[search.Event - 1];
                    var rows = data[key];
                    foreach (var row in rows)
                    {
                        var number = row["Num"].Trim();
                        var publicId = PublicId(meet.SourceId, number);
                        // Confirm that the row belongs to the open session, then match both sides by value.
                        if (sessionId is not null &&
                            (sessionId != row["Session"].Trim() ||
                             !details.TryGetValue(publicId, out var detail) ||
                             detail.SessionId != sessionId))
                            continue;
                        // A queue entry counts only when its rounded final equals the uploaded
                        // value. A blank final gives null and never matches.
                        if (uploaded.TryGetValue(publicId, out var score) &&
                            score[key] is { } uploadedScore &&
                            Score(row["FinalScore"]) == uploadedScore.GetValue<decimal>())
                        {
                            result[key] = publicId;
                            break;
                        }
                    }
                    // A short page means the queue has nothing older in scope, so that event's
                    // search ends.
                    if (result[key] is null && rows.Count == search.Limit)
                    {
                        var oldestRowId = int.Parse(rows[^1]["DataID"], CultureInfo.InvariantCulture);
                        // The oldest DataID must lie in 1..through; any other value stops the
                        // search with an error.
                        if (oldestRowId <= 0 || oldestRowId > search.Through)
                            throw new InvalidDataException("ProScore returned an invalid score queue cursor.");
                        if (oldestRowId > 1) expandable.Add((search.Event, oldestRowId - 1, 16));
                    }
                }
                searches = expandable;
            }
            return result;
        }

        /// <summary>
        /// Requires exactly one "meet" row whose GUID, formatted as "proscore/{guid}", equals the
        /// meet's SourceId.
        /// </summary>
        private void CheckIdentity(Dictionary<string, List<Dictionary<string, string>>> data)
        {
            if (data["meet"].Count != 1 ||
                !Guid.TryParse(data["meet"][0]["MeetGuid"], out var guid) ||
                $"proscore/{guid:D}" != meet.SourceId)
                throw new InvalidDataException("The identity of this ProScore meet changed. " +
                    "Stop and select the meet again.");
        }

        /// <summary>
        /// The queue report is disposed even when disposing the roster report throws.
        /// </summary>
        public void Dispose()
        {
            try { rosterReport?.Dispose(); }
            finally { queue.Dispose(); }
        }
    }

    /// <summary>
    /// Eligible maps PublicId to queue number for complete athletes. Excluded lists scratched and
    /// X-session ids, Details holds the metadata of every usable athlete, and Sessions is keyed by
    /// session code.
    /// </summary>
    internal sealed record RosterView(
        Dictionary<string, int> Eligible,
        List<string> Excluded,
        Dictionary<string, GymnastMetadata> Details,
        Dictionary<string, JsonObject> Sessions);
    internal sealed record RosterAdditions(JsonObject[] Gymnasts, JsonObject[] Sessions);

    internal sealed record GymnastMetadata(
        string Id, string Name, string Gym, string SessionId, string Level, string Division)
    {
        /// <summary>
        /// When the meet does not use age divisions, the division is "All", so only the name, level
        /// and gym decide completeness.
        /// </summary>
        internal bool Complete =>
            Name.Length is > 0 && Level.Length is > 0 &&
            Gym != "Unassigned" && Division != "Unassigned";
        internal JsonObject ToJson() => new()
        {
            ["id"] = Id,
            ["name"] = Name,
            ["gym"] = Gym,
            ["sessionId"] = SessionId,
            ["level"] = Level,
            ["division"] = Division,
        };
        /// <summary>
        /// Returns null when any of name, gym, sessionId, level or division is missing or JSON
        /// null. id is read without that check.
        /// </summary>
        internal static GymnastMetadata? FromPublic(JsonObject row) =>
            row["name"] is null || row["gym"] is null || row["sessionId"] is null ||
            row["level"] is null || row["division"] is null ? null : new(
                row["id"]!.GetValue<string>(),
                row["name"]!.GetValue<string>(),
                row["gym"]!.GetValue<string>(),
                row["sessionId"]!.GetValue<string>(),
                row["level"]!.GetValue<string>(),
                row["division"]!.GetValue<string>());
    }


    /// <summary>
    /// Built from a RosterQueries result. It keeps the age rules and cutoffs that Division needs
    /// and maps each session code to its JSON.
    /// </summary>
    private sealed class RosterMapping
    {
        private readonly string sourceId;
        private readonly bool useAgeDivisions;
        private readonly List<Dictionary<string, string>> sessionAges;
        private readonly List<Dictionary<string, string>> meetAges;
        private readonly Dictionary<string, DateOnly> cutoffs;

        internal readonly Dictionary<string, JsonObject> Sessions = new(StringComparer.Ordinal);

        internal RosterMapping(Dictionary<string, List<Dictionary<string, string>>> data, string sourceId)
        {
            this.sourceId = sourceId;
            // Single throws unless exactly one meet row was returned.
            useAgeDivisions = IsTrue(data["meet"].Single()["UseAgeDiv"]);
            sessionAges = data["sessionAges"];
            meetAges = data["meetAges"];
            // Cutoffs with a blank date are skipped. The rest are keyed by trimmed level, ignoring
            // case. A repeated level or a malformed date throws.
            cutoffs = data["cutoffs"]
                .Where(c => c["Age_Date"].Length > 0)
                .ToDictionary(c => c["Level"].Trim(),
                    c => DateOnly.ParseExact(c["Age_Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    StringComparer.OrdinalIgnoreCase);
            foreach (var row in data["sessions"])
            {
                var code = row["Session"].Trim();
                // Other disciplines and X sessions are skipped before the duplicate check, so they
                // cannot clash with real codes.
                if (row["EventID"] != "1" || MeetSnapshot.IsSessionX(code)) continue;
                var session = new JsonObject { ["id"] = code, ["label"] = "Session " + code };
                // date and startTime are written only when ProScore has values for them.
                if (row["SDate"].Length > 0) session["date"] = row["SDate"];
                if (row["Open_Warmup"].Length > 0) session["startTime"] = row["Open_Warmup"];
                if (code.Length == 0 || !Sessions.TryAdd(code, session))
                    throw new InvalidDataException("ProScore has a missing or duplicate session code.");
            }
        }

        /// <summary>
        /// Joins first and last name and trims the result, so a missing half leaves no stray space.
        /// Gym is the first non-blank of Club, ShortClub and FullClub, else "Unassigned".
        /// </summary>
        internal GymnastMetadata Metadata(Dictionary<string, string> athlete)
        {
            var name = (athlete["First_Name"].Trim() + " " + athlete["Last_Name"].Trim()).Trim();
            var gym = new[] { "Club", "ShortClub", "FullClub" }.Select(k => athlete[k].Trim())
                .FirstOrDefault(s => s.Length > 0) ?? "Unassigned";
            // Division is "All" unless the meet enables age divisions.
            var division = useAgeDivisions ? Division(athlete, sessionAges, meetAges, cutoffs) : "All";
            return new(PublicId(sourceId, athlete["Num"].Trim()), name, gym, athlete["Session"].Trim(),
                athlete["Level"].Trim(), division);
        }
    }

    internal sealed record ResultSettings(string? TieDisplay, string? ScoringMethod)
    {
        /// <summary>
        /// Maps the trimmed numeric codes to fixed names, for example tie-break "3" to "sequential"
        /// and score method "1" to "fig". Null or unknown codes give null.
        /// </summary>
        internal static ResultSettings FromCodes(string? hostTieBreak, string? meetScoreMethod)
        {
            var tie = hostTieBreak?.Trim() switch
            {
                "1" => "skip",
                "2" => "no-skip",
                "3" => "sequential",
                "4" => "unbreakable-only",
                _ => null,
            };
            var scoring = meetScoreMethod?.Trim() switch
            {
                "0" => "usag-default",
                "1" => "fig",
                "2" => "ab-panel",
                _ => null,
            };
            return new(tie, scoring);
        }

        /// <summary>
        /// Only known settings are written, so an unknown code leaves any existing key in the
        /// destination unchanged.
        /// </summary>
        internal void ApplyTo(JsonObject destination)
        {
            if (TieDisplay is not null) destination["tieDisplay"] = TieDisplay;
            if (ScoringMethod is not null) destination["scoringMethod"] = ScoringMethod;
        }
    }
}
