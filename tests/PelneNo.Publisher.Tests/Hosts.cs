/*
 * Test support that starts the two stub servers as `dotnet` processes, runs the Publisher
 * executable under `mono` with redirected standard streams, and parses what comes back. The
 * assembly attribute turns off parallel runs, and every class in the "Publisher" collection shares
 * one `Hosts` instance. That means one ProScore stub process, bound to port 10088, and one
 * database file serve every test, and a change made through `Sql` stays for the tests that follow.
 * A results service, by contrast, belongs to the test that calls `StartResults` and dies when its
 * `Service` is disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelneNo.Publisher.Tests;

/// <summary>
/// xUnit creates the `Hosts` fixture once, before the first test of any class marked
/// `[Collection("Publisher")]`, and disposes it after the last.
/// </summary>
[CollectionDefinition("Publisher")]
public sealed class PublisherCollection : ICollectionFixture<Hosts>;

/// <summary>
/// Starts the stand-ins from stubs/ as processes and runs the Publisher as a user does. The ProScore
/// stand-in listens on the Publisher's fixed local port, so one serves the whole run, on its own
/// copy of the sample database; each test starts its own results service.
/// </summary>
public sealed class Hosts : IDisposable
{
    /// <summary>
    /// Found once, when the type is first used, by `FindRoot` walking up from the test binaries;
    /// both `Fixture` and `Start` resolve their paths from it.
    /// </summary>
    internal static readonly string Root = FindRoot();
    internal static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "PelneNo.Publisher.exe");
    internal static readonly string Fixture = Path.Combine(Root, "stubs", "rehearsal-meet.json");
    /// <summary>
    /// A fresh temp folder means this file does not exist yet, so the ProScore stub creates it from
    /// its `proscore.sql` on start and every run begins from the sample data.
    /// </summary>
    internal readonly string Database = Path.Combine(NewFolder(), "proscore.db");
    private readonly Process proscore;

    public Hosts()
    {
        proscore = Start("ProScoreServer", "--database", Database,
            "--admin-root", Path.GetFullPath(@"C:\ProScore5\Server\AdminRoot"));
        // The constructor blocks until the stub accepts connections, or throws `TimeoutException`
        // so that no test runs against a server that never came up.
        WaitForPort(10088);
    }

    public void Dispose() => Stop(proscore);

    /// <summary>
    /// Owns one results-service process. `Server` ends in a slash, so a test can append a path such
    /// as "2026/winter-classic" to it as a string.
    /// </summary>
    internal sealed class Service(Process process, Uri server) : IDisposable
    {
        internal Uri Server { get; } = server;

        public void Dispose() => Stop(process);
    }

    internal static Service StartResults()
    {
        // Binding port 0 makes the OS pick a free port. The listener is stopped again at once so
        // that the service can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var process = Start("ResultsService", "--urls", $"http://127.0.0.1:{port}");
        WaitForPort(port);
        return new(process, new Uri($"http://127.0.0.1:{port}/"));
    }

    internal static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pelneno-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs the Publisher's command line, in this process's folder as ProScore needs.</summary>
    internal static (int Code, string Output, string Error) Run(string? input, params string[] args)
    {
        // Each argument is wrapped in double quotes and the list joined into a single command
        // line, so arguments that contain spaces, such as temp paths, stay whole.
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, WorkingDirectory = Directory.GetCurrentDirectory(),
        };
        // Values for these two variables set in the test runner's environment do not reach the
        // Publisher, which then gets its server and token only from the arguments and standard
        // input.
        info.EnvironmentVariables.Remove("PELNENO_PUBLISHER_SERVER");
        info.EnvironmentVariables.Remove("PELNENO_PUBLISHER_ENROLLMENT_TOKEN");
        using var process = Process.Start(info)!;
        if (input is not null) process.StandardInput.Write(input);
        // Closing standard input gives the Publisher end of input after the lines supplied.
        // Without it, a command that prompts for more would wait forever; with null input it sees
        // no input at all.
        process.StandardInput.Close();
        // Standard error is read asynchronously while standard output is read to the end. Draining
        // both pipes at once keeps the child from blocking on a full one.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Both streams are trimmed, so tests compare exact strings such as "" or a one-line
        // message with no trailing newline.
        return (process.ExitCode, output.Trim(), error.Result.Trim());
    }

    internal static JsonObject Json(string text) => JsonNode.Parse(text)!.AsObject();

    internal static async Task<JsonObject> PageAsync(string publicUrl)
    {
        using var http = new HttpClient();
        return JsonNode.Parse(await http.GetStringAsync(publicUrl))!.AsObject();
    }

    /// <summary>
    /// `Single` fails the test when no gymnast, or more than one, has that name.
    /// </summary>
    internal static JsonObject Gymnast(JsonObject page, string name) =>
        page["gymnasts"]!.AsArray().OfType<JsonObject>().Single(g => (string?)g["name"] == name);

    /// <summary>A scorer's change, made on the ProScore database as the README shows.</summary>
    internal void Sql(string sql)
    {
        // Needs the `sqlite3` command-line tool on PATH. It writes to the same file the ProScore
        // stub reads, and a nonzero exit fails the calling test.
        using var process = Process.Start(new ProcessStartInfo("sqlite3", $"\"{Database}\" \"{sql}\"") { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static Process Start(string stub, params string[] args)
    {
        // Any configuration or target folder under `bin` may hold the stub's DLL, so the most
        // recently written one is taken.
        var dll = Directory.GetFiles(Path.Combine(Root, "stubs", stub, "bin"), stub + ".dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var info = new ProcessStartInfo("dotnet", string.Join(" ", new[] { dll }.Concat(args).Select(a => $"\"{a}\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var process = Process.Start(info)!;
        // Empty handlers plus `BeginOutputReadLine` and `BeginErrorReadLine` keep the redirected
        // output drained and discarded, so a stub that logs a lot never stalls on a full pipe.
        process.OutputDataReceived += delegate { };
        process.ErrorDataReceived += delegate { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static void WaitForPort(int port)
    {
        // Up to 300 tries 100 ms apart, about 30 seconds plus the connect attempts, before giving
        // up.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException($"Nothing answered on port {port}.");
    }

    private static void Stop(Process process)
    {
        // A process that has already exited is not killed again. `WaitForExit` makes sure it is
        // gone before its handle is disposed.
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }

    private static string FindRoot()
    {
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/', '\\'))!;
        return folder;
    }
}
