// A stand-in for the ProScore server, which can't be had here: it serves the Nexus scripts that the
// Publisher writes into the AdminRoot folder on http://127.0.0.1:10088/ and answers each one as
// the script would, running its SQL on a SQLite database (created from proscore.sql when missing).
// It reads only the script shape that ProScoreNexus.MakeScript writes.
// Start, from the folder the Publisher runs in:
//   dotnet run --project stubs/ProScoreServer -- [--database proscore.db] [--admin-root DIR]
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:10088");
var app = builder.Build();
var adminRoot = Path.GetFullPath(app.Configuration["admin-root"] ?? @"C:\ProScore5\Server\AdminRoot");
var database = Path.GetFullPath(app.Configuration["database"] ?? "proscore.db");
Directory.CreateDirectory(adminRoot);
if (!File.Exists(database))
{
    using var create = new SqliteConnection($"Data Source={database}");
    create.Open();
    using var command = create.CreateCommand();
    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "proscore.sql"));
    command.ExecuteNonQuery();
}

app.MapGet("/{file}", (string file, HttpRequest request) =>
{
    var path = Path.Combine(adminRoot, file);
    if (file.Contains('/') || file.Contains('\\') || file.StartsWith('.') || !File.Exists(path))
        return Results.NotFound();
    var after = int.TryParse(request.Query["after"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    var answer = NexusScript.Run(File.ReadAllText(path), request.Query["ticket"].ToString(), after, database);
    return Results.Text(answer, "application/json", Encoding.UTF8);
});

app.Run();

static class NexusScript
{
    private const string Cursor = "'+IntToStr(StrToIntDef(Request('after'),0))+'";
    private static readonly Regex Guard = new(@"if \(Request\('ticket'\) <> '([^']*)'\) or \(FormatDateTime\('yyyymmddhhnnss',Now\) > '(\d{14})'\)");
    private static readonly Regex Sql = new(@"^q\.SQL\.Text:='(.*)'; q\.Open; emitted:=0;$");
    private static readonly Regex Key = new(@"^Output\.Write\('(?:,)?""([^""]+)"":\['\); first:=True;$");
    private static readonly Regex Cap = new(@"and \(emitted<(\d+)\)");
    private static readonly Regex Field = new(@"^Output\.Write\('(?:,)?""([^""]+)"":'\); if q\.FieldByName\('([^']+)'\)\.IsNull then .* else Output\.Write\(J\((.*)\)\);$");

    private sealed record Query(string Key, string Sql, int MaxRows, List<(string Name, string Column, string Format)> Fields);

    internal static string Run(string script, string ticket, int after, string database)
    {
        var guard = Guard.Match(script);
        // A wrong ticket or a script past its expiry answers an empty object, as the script does.
        if (!guard.Success || guard.Groups[1].Value != ticket ||
            string.CompareOrdinal(DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), guard.Groups[2].Value) > 0)
            return "{}";
        var queries = new List<Query>();
        foreach (var line in script.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            if (Sql.Match(line) is { Success: true } sql)
                queries.Add(new("", sql.Groups[1].Value.Replace(Cursor, after.ToString(CultureInfo.InvariantCulture)).Replace("''", "'"), 0, []));
            else if (Key.Match(line) is { Success: true } key)
                queries[^1] = queries[^1] with { Key = key.Groups[1].Value };
            else if (line.StartsWith("while (not q.EOF)", StringComparison.Ordinal) && Cap.Match(line) is { Success: true } cap)
                queries[^1] = queries[^1] with { MaxRows = int.Parse(cap.Groups[1].Value, CultureInfo.InvariantCulture) };
            else if (Field.Match(line) is { Success: true } field)
            {
                var expression = field.Groups[3].Value;
                // Apart from these two date formats, the script's expression for the field is not
                // evaluated here; the column's value is written as invariant text.
                var format = expression.StartsWith("FormatDateTime('yyyy-mm-dd'", StringComparison.Ordinal) ? "yyyy-MM-dd"
                    : expression.StartsWith("FormatDateTime('hh:nn'", StringComparison.Ordinal) ? "HH:mm" : "";
                queries[^1].Fields.Add((field.Groups[1].Value, field.Groups[2].Value, format));
            }
        }

        using var connection = new SqliteConnection($"Data Source={database}");
        connection.Open();
        var output = new StringBuilder("{");
        foreach (var query in queries)
        {
            output.Append(output.Length > 1 ? "," : "").Append('"').Append(query.Key).Append("\":[");
            using var command = connection.CreateCommand();
            command.CommandText = Sqlite(query.Sql);
            using var reader = command.ExecuteReader();
            var rows = 0;
            while ((query.MaxRows == 0 || rows < query.MaxRows) && reader.Read())
            {
                output.Append(rows++ > 0 ? ",{" : "{");
                for (var i = 0; i < query.Fields.Count; i++)
                {
                    var (name, column, format) = query.Fields[i];
                    var ordinal = reader.GetOrdinal(column);
                    output.Append(i > 0 ? "," : "").Append('"').Append(name).Append("\":");
                    // The script's own null branch is skipped by the Field pattern, and a null
                    // column is always written as an empty string here.
                    output.Append(reader.IsDBNull(ordinal) ? "\"\"" : J(Text(reader.GetValue(ordinal), format)));
                }
                output.Append('}');
            }
            output.Append(']');
        }
        return output.Append('}').ToString();
    }

    // ProScore's SELECT TOP n is SQLite's LIMIT n.
    private static string Sqlite(string sql)
    {
        var top = Regex.Match(sql, @"^SELECT TOP (\d+) ");
        return top.Success ? "SELECT " + sql[top.Length..] + " LIMIT " + top.Groups[1].Value : sql;
    }

    private static string Text(object value, string format) => format.Length == 0
        ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture).ToString(format, CultureInfo.InvariantCulture);

    // The script's J(): a quoted string with '"' and '\' escaped and anything outside printable
    // ASCII as \uXXXX.
    private static string J(string value)
    {
        var result = new StringBuilder("\"");
        foreach (var c in value)
            result.Append(c == '"' ? "\\\"" : c == '\\' ? "\\\\" : c < 32 || c > 126 ? $"\\u{(int)c:X4}" : c.ToString());
        return result.Append('"').ToString();
    }
}
