/*
 * Turns command-line option pairs into the publisher's settings: the service base address, the
 * state directory, an optional fixture path, an optional source id and an optional ProScore meet
 * id. ParseCore checks the flags and resolves the state directory first, because the saved
 * connection and enrollment are read from it. It then picks the server address from the flag, then
 * the environment variable, then saved state, then a default, and passes that choice through
 * ParseBase. ParseBase accepts only HTTPS addresses or HTTP addresses on loopback, and it ensures
 * the path ends with a slash. The command name decides whether enrollment rules apply and whether
 * the hosted service is the default.
 */
namespace PelneNo.Publisher;

internal sealed record PublisherOptions(Uri Server, string StateDirectory, string? InputPath,
    string? SourceId, int? MeetId)
{
    internal bool SupportsLive => Server.IsLoopback
        || string.Equals(Server.AbsoluteUri, "https://pelneno.com/results/", StringComparison.Ordinal);

    internal static Uri ParseBase(string value)
    {
        Uri uri;
        // && binds tighter than ||, so the last clause rejects every scheme except https, and
        // plain http on a loopback host.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Host.Length == 0
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || value.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch) || ch == '\\')
            || uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            throw new ArgumentException("Use an HTTPS service address or a loopback HTTP address without credentials, a query or a fragment.");
        var path = uri.AbsolutePath;
        // Rejecting percent escapes and empty segments keeps the directory path literal.
        if (path.Contains('%') || path.Contains("//", StringComparison.Ordinal))
            throw new ArgumentException("Use an unescaped Publisher service directory.");
        return path.EndsWith('/') ? uri : new(uri.AbsoluteUri + "/");
    }

    public static PublisherOptions Parse(string[] args, bool enrolling = false) => ParseCore(args, enrolling, false);

    /// <summary>
    /// Only "enroll" applies the enrollment rules. "ui" and "connect" fall back to the hosted
    /// service when no --input is given.
    /// </summary>
    internal static PublisherOptions ParseForCommand(string[] args, string command)
        => ParseCore(args, command == "enroll", command is "ui" or "connect");

    private static PublisherOptions ParseCore(string[] args, bool enrolling, bool hostedDefault)
    {
        // Option names are literal and unique so a mistyped send or read target cannot be ignored.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Arguments are read as name and value pairs. An odd count, an unknown name or a repeated
        // name such as "--server a --server b" throws.
        for (int i = 0; i < args.Length; i += 2)
        {
            if (i + 1 == args.Length || args[i] is not ("--server" or "--state-dir" or "--input"
                    or "--source-id" or "--meet-id") || !values.TryAdd(args[i], args[i + 1]))
                throw new ArgumentException("Expected --server, --state-dir, --input, --source-id or --meet-id, each with one value.");
        }
        var localProgramData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // A relative --state-dir is made absolute against the current directory.
        var state = Path.GetFullPath(values.GetValueOrDefault("--state-dir",
            Path.Combine(localProgramData, "PelneNo", "Publisher", "FirstPublish")));
        // Enrollment accepts only --server, plus --state-dir if given.
        if (enrolling && (!values.ContainsKey("--server") || values.Keys.Any(k => k is not ("--server" or "--state-dir"))))
            throw new ArgumentException("Use enroll --server <HTTPS service address> with an optional --state-dir.");
        var serverText = Environment.GetEnvironmentVariable("PELNENO_PUBLISHER_SERVER");
        // When nothing else supplies an address, the fallback is the loopback service on port
        // 43861, or the hosted address for ui and connect without --input.
        var configuredServer = values.GetValueOrDefault("--server") ?? serverText
            ?? ConnectionService.Load(state) ?? EnrollmentStore.Load(state)?.Server
            ?? (hostedDefault && !values.ContainsKey("--input") ? "https://pelneno.com/results/"
                : "http://127.0.0.1:43861");
        var server = ParseBase(configuredServer);
        // ParseBase allows loopback HTTP, so enrollment checks for HTTPS separately.
        if (enrolling && server.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Enrollment requires an HTTPS service address.");
        var input = values.GetValueOrDefault("--input");
        var meet = values.GetValueOrDefault("--source-id");
        int? proscore = null;
        if (values.TryGetValue("--meet-id", out var proscoreText))
        {
            if (!int.TryParse(proscoreText, out var value) || value <= 0)
                throw new ArgumentException("--meet-id requires a positive ProScore meet ID.");
            // A ProScore meet id and a fixture file cannot be used together.
            if (input is not null)
                throw new ArgumentException("Choose either --meet-id or --input.");
            proscore = value;
        }
        if (meet is not null && input is null) // A free-form name must not replace the derived stable ProScore source identity.
            throw new ArgumentException("--source-id requires an explicit fixture --input.");
        return new(server, state, input is null ? null : Path.GetFullPath(input), meet, proscore);
    }
}
