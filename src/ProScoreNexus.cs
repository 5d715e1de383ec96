/*
 * Runs read-only queries against the local ProScore database and returns their rows as string
 * dictionaries. The Report constructor builds the script with MakeScript and writes it once; its
 * ReadAsync then fetches it, possibly several times, passing an after value that the script puts
 * in place of each query's {cursor} placeholder. The script writes one JSON object with one array
 * per query key, which comes back as key to rows to field name to text. The static ReadAsync wraps
 * a two-minute Report in a using block, so the script file is deleted even when the request
 * throws.
 */
using System.Text;

namespace PelneNo.Publisher;

// Reads ProScore data through a one-off Nexus server script: write a ticketed
// .nxscript, query it over 127.0.0.1:10088 for JSON, then delete the script.
internal static class ProScoreNexus
{
    /// <summary>
    /// Key becomes the JSON property name. Fields is a space-separated list of names, each
    /// optionally suffixed with :date or :time. A MaxRows of zero or less leaves the row count
    /// uncapped.
    /// </summary>
    internal sealed record Query(
        string Key,
        string Sql,
        string Fields,
        int MaxRows = 0);

    internal sealed class Report : IDisposable
    {
        private readonly Query[] queries;
        private readonly string path;
        private readonly string url;

        internal Report(TimeSpan lifetime, params Query[] queries)
        {
            this.queries = queries;
            if (!Directory.Exists(@"C:\ProScore5\Server\AdminRoot"))
                throw new IOException("Open Publisher on the ProScore server PC. The local Nexus script folder was not found.");

            string file = $"pelneno-read-{Guid.NewGuid():N}.nxscript";
            // The 32 random bytes become a 64-character hex ticket, which the script compares with
            // the request's ticket parameter before it runs any query.
            string ticket = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            path = Path.Combine(@"C:\ProScore5\Server\AdminRoot", file);
            url = "http://127.0.0.1:10088/" + file + "?ticket=" + ticket;
            try
            {
                // MakeScript runs before the file is opened, so an unknown field format throws
                // before anything is written to disk.
                string script = MakeScript(queries, ticket, lifetime);
                // CreateNew throws if a file of that name already exists, so an existing script is
                // never overwritten.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(Encoding.ASCII.GetBytes(script));
            }
            catch (UnauthorizedAccessException)
            {
                // Only access denial is reworded here; other I/O errors propagate unchanged.
                throw new IOException("Publisher needs access to the local ProScore Server AdminRoot folder to run its read-only report.");
            }
        }

        internal async Task<Dictionary<string, List<Dictionary<string, string>>>> ReadAsync(
            int after = 0, CancellationToken token = default)
        {
            // A marker found at offset zero gives split 0, so that body goes to the plain parse
            // below. With some key still missing, retries stop after attempt 8 and return the
            // partial data; when nothing parsed, retries continue until success, cancellation or
            // an exception.
            for (int attempt = 1; ; attempt++)
            {
                using var response = await Local.GetAsync(
                    url + "&after=" + after, token);
                response.EnsureSuccessStatusCode();
                byte[] body = await response.Content.ReadAsByteArrayAsync(token);
                const string overlap = " ProScore Database Engine Call failed for 'TnxQuery'";
                int split = body.AsSpan().IndexOf(Encoding.ASCII.GetBytes(overlap));
                if (split > 0)
                {
                    // An engine failure cuts the JSON short. Keep the part before it
                    // and ask again while some query is still missing.
                    body = body[..split];
                    var data = JsonReader.Parse(
                        Encoding.UTF8.GetString(body),
                        true);
                    string next = queries.FirstOrDefault(q => !data.ContainsKey(q.Key))?.Key;
                    if (next != null)
                        if (data.Count == 0 || attempt < 8) continue;
                    return data;
                }

                return JsonReader.Parse(Encoding.UTF8.GetString(body));
            }
        }

        /// <summary>
        /// File.Delete does not throw when the file is already gone.
        /// </summary>
        public void Dispose() => File.Delete(path);
    }

    // Builds the server script: it checks the ticket and expiry, runs each query
    // and writes its rows as JSON objects of string fields.
    private static string MakeScript(Query[] queries, string ticket, TimeSpan lifetime)
    {
        // The script compares this expiry with its own yyyymmddhhnnss formatting of Now as
        // strings. Both are fixed-width digits, so string order matches time order: a two-minute
        // lifetime started at 14:05:30 expires at 140730.
        string expires = DateTime.Now.Add(lifetime).ToString(
            "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var script = new StringBuilder(
"""
<%
var s:TnxSession; db:TnxDatabase; q:TnxQuery; first:Boolean; emitted:Integer;
function J(const value:String):String;
var i:Integer; c:Char;
begin
  Result := '"';
  for i:=1 to Length(value) do begin
    c:=value[i];
    if c='"' then Result:=Result+'\"'
    else if c='\' then Result:=Result+'\\'
    else if (Ord(c)<32) or (Ord(c)>126) then Result:=Result+'\u'+IntToHex(Ord(c),4)
    else Result:=Result+c;
  end;
  Result:=Result+'"';
end;
begin
""");
        script
            .AppendLine()
            .AppendLine(
                $"if (Request('ticket') <> '{ticket}') or (FormatDateTime('yyyymmddhhnnss',Now) > '{expires}') then begin Output.Write('{{}}'); Exit; end;");
        script.AppendLine("s:=TnxSession.Create(nil); db:=TnxDatabase.Create(nil); q:=TnxQuery.Create(nil);\ntry s.ServerEngine:=ServerEngine; s.Active:=True; db.Session:=s; db.AliasName:='ProScore'; db.Open; q.Database:=db;\nOutput.Write('{');");
        bool firstKey = true;

        foreach (var qu in queries)
        {
            string sep = firstKey ? "" : ",";
            firstKey = false;
            // Single quotes are doubled because the SQL sits inside a Pascal string literal.
            // {cursor} closes and reopens that literal around the integer from the after
            // parameter, which is 0 when that parameter is not a number.
            string sql = qu.Sql
                .Replace("'", "''")
                .Replace("{cursor}",
                    "'+IntToStr(StrToIntDef(Request('after'),0))+'");
            script.AppendLine($"q.SQL.Text:='{sql}'; q.Open; emitted:=0;");
            script.AppendLine($"Output.Write('{sep}\"{qu.Key}\":['); first:=True;");
            // For example, a MaxRows of 50 adds and (emitted<50), so the loop stops after 50 rows.
            string cap = qu.MaxRows > 0
                ? $" and (emitted<{qu.MaxRows})"
                : "";
            script.AppendLine($"while (not q.EOF){cap} do begin emitted:=emitted+1; if not first then Output.Write(','); first:=False; Output.Write('{{');");
            bool first = true;
            foreach (string part in qu.Fields.Split(
                ' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // "Start:date" gives the name Start and the date format; a bare "Name" is read
                // with AsString.
                string[] bits = part.Split(':', 2);
                string name = bits[0];
                string value = $"q.FieldByName('{name}')";
                string txt = bits.Length == 1
                    ? value + ".AsString"
                    : bits[1] switch
                    {
                        "date" => $"FormatDateTime('yyyy-mm-dd',{value}.AsDateTime)",
                        "time" => $"FormatDateTime('hh:nn',{value}.AsDateTime)",
                        _ => throw new InvalidOperationException("Unknown ProScore field format."),
                    };
                script.AppendLine($"Output.Write('{(first ? "" : ",")}\"{name}\":'); if {value}.IsNull then Output.Write('\"\"') else Output.Write(J({txt}));");
                first = false;
            }
            script.AppendLine("Output.Write('}'); q.Next; end; Output.Write(']'); q.Close;");
        }

        // The finally block frees the query, database and session even when a query raises.
        return script.AppendLine("Output.Write('}'); finally q.Free; db.Free; s.Free; end; end. %>")
            .ToString();
    }

    /// <summary>
    /// A single client is shared. With no proxy, loopback requests go straight to the server, and
    /// redirects are not followed. The 30-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Local = new(new HttpClientHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
    })
    { Timeout = TimeSpan.FromSeconds(30) };

    internal static async Task<Dictionary<string, List<Dictionary<string, string>>>> ReadAsync(
        params Query[] queries)
    {
        using var report = new Report(TimeSpan.FromMinutes(2), queries);
        return await report.ReadAsync();
    }
}

internal sealed record ProScoreMeet(
    int Id, string Name, string StartDate, string SourceId,
    string UnsupportedReason = null)
{
    /// <summary>
    /// The optional meet details default to empty strings, while UnsupportedReason defaults to
    /// null.
    /// </summary>
    public string EndDate { get; init; } = "";
    public string Venue { get; init; } = "";
    public string City { get; init; } = "";
    public string State { get; init; } = "";
}
