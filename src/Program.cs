/*
 * Runs the publisher from the command line: the first argument picks a command, and with no
 * arguments the Windows Forms UI opens. The other commands enroll, list, inspect, publish,
 * resubmit, connect, report status, check editor access or publish live. Options are parsed once.
 * When `--input` is given, a fixture snapshot takes the place of the ProScore reader, so
 * afterwards exactly one of `fixture` and `proscore` is non-null. Console results are printed as
 * JSON. Any exception is reduced by SafeMessage to one message and gives exit code 1.
 */
using System.Text.Json;

namespace PelneNo.Publisher;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The command is set outside the try so the catch block can still choose between a message
        // box and standard error.
        var command = args.Length == 0 ? "ui" : args[0];
        try
        {
            string? commandSessionId = null;
            var valueArgs = args.Skip(1).ToArray();
            if (command == "resubmit")
            {
                // Only resubmit has a session selector, and it is removed before option parsing so
                // ParseForCommand sees just the meet and service options. For example, `resubmit
                // --session-id s1 --meet-id 7` sets commandSessionId to "s1" and valueArgs to
                // `--meet-id 7`. With `--all-sessions`, commandSessionId stays null.
                if (valueArgs is ["--all-sessions", .. var allSessionArgs])
                {
                    valueArgs = allSessionArgs;
                }
                else if (valueArgs is ["--session-id", var requestedSessionId, .. var sessionArgs] && !string.IsNullOrWhiteSpace(requestedSessionId))
                {
                    commandSessionId = requestedSessionId.Trim();
                    valueArgs = sessionArgs;
                }
                else
                {
                    throw new ArgumentException("Use resubmit --session-id <session> or resubmit --all-sessions followed by the meet and service options.");
                }
            }
            var options = PublisherOptions.ParseForCommand(valueArgs, command);
            if (command == "enroll")
            {
                // The token must come through a pipe and fill exactly one line. ReadLine consumes
                // the newline, so "tok\n" is accepted, but "tok\nx" fails the end-of-input check.
                if (!Console.IsInputRedirected) throw new ArgumentException("Pipe one enrollment token to this command using standard input.");
                var token = Console.In.ReadLine() ?? throw new ArgumentException("The enrollment token was missing.");
                if (Console.In.Read() != -1) throw new ArgumentException("Supply the enrollment token on a single line.");
                EnrollmentStore.Save(options, token);
                Print(new { state = "enrolled", server = options.Server.AbsoluteUri });
                return 0;
            }

            var fixture = options.InputPath == null ? null : MeetSnapshot.Read(options);
            // The ProScore reader is built only when there is no fixture, and every later
            // `proscore!` depends on this.
            var proscore = fixture == null ? new ProScoreReader() : null;

            if (command == "ui")
            {
                ApplicationConfiguration.Initialize();
                using var form = fixture == null
                    ? new PublisherForm(options, proscore!)
                    : new PublisherForm(new PublisherClient(options, fixture), fixture, options);
                global::System.Windows.Forms.Application.Run(form);
                return 0;
            }

            if (command == "meets")
            {
                if (fixture != null || options.MeetId != null) throw new ArgumentException("Use meets without --input or --meet-id to list the ProScore catalogue.");
                var meets = proscore!.ListMeetsAsync().GetAwaiter().GetResult();
                Print(meets.Select(m => new { m.Id, m.Name, m.StartDate, m.UnsupportedReason }));
                return 0;
            }
            // Unknown commands are rejected here, before any catalogue lookup.
            if (command is not ("inspect" or "publish" or "connect" or "resubmit" or "status" or "editor" or "live"))
                throw new ArgumentException("Use ui, meets, inspect, publish, resubmit, connect, status, editor, or live.");
            if (fixture == null && options.MeetId == null)
                throw new ArgumentException("Select a ProScore meet with --meet-id, or pass an explicit rehearsal fixture with --input.");
            // Live publishing needs a catalogue meet, so a fixture is rejected even when a meet ID
            // is also given.
            if (command == "live" && (fixture != null || !options.SupportsLive))
                throw new ArgumentException("Live publishing requires --meet-id and the PelneNo results service or a loopback service.");
            ProScoreMeet? catalogMeet = null;
            if (fixture == null)
            {
                // The meet ID must match exactly one catalogue entry. A duplicate makes
                // SingleOrDefault throw InvalidOperationException, whose message SafeMessage
                // passes through.
                catalogMeet = proscore!.ListMeetsAsync().GetAwaiter().GetResult()
                    .SingleOrDefault(m => m.Id == options.MeetId)
                    ?? throw new InvalidDataException("The requested ProScore meet was not found.");
                // The `is` pattern binds tighter than `&&`. This means status and editor still run
                // for a meet that has an UnsupportedReason, while the five listed commands stop
                // with that reason as the message.
                if (command is "inspect" or "publish" or "resubmit" or "connect" or "live" && !string.IsNullOrWhiteSpace(catalogMeet.UnsupportedReason))
                    throw new InvalidDataException(catalogMeet.UnsupportedReason!);
            }
            if (command == "inspect")
            {
                var confirmed = fixture ?? proscore!.ReadMeetAsync(catalogMeet!.Id).GetAwaiter().GetResult();
                // The full read is compared with the listing's SourceId, so a meet that changed
                // between the two calls is not reported.
                if (catalogMeet != null && confirmed.SourceId != catalogMeet.SourceId)
                    throw new InvalidDataException("The selected meet changed. Select it again.");
                Print(new { meetId = options.MeetId, sessions = confirmed.Sessions.Count, gymnasts = confirmed.Gymnasts.Count });
                return 0;
            }
            using var client = fixture != null
                ? new PublisherClient(options, fixture)
                : PublisherClient.ForProScore(options, proscore!, catalogMeet!);
            if (command == "live")
            {
                // Ctrl+C is turned into a cancellation request instead of ending the process,
                // which lets RunLiveAsync stop and the finally block run.
                using var stop = new CancellationTokenSource();
                ConsoleCancelEventHandler handler = (_, eventArgs) =>
                {
                    eventArgs.Cancel = true;
                    stop.Cancel();
                };
                Console.CancelKeyPress += handler;
                try
                {
                    client.RunLiveAsync(catalogMeet!, Console.WriteLine, stop.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                finally
                {
                    Console.CancelKeyPress -= handler;
                }
            }
            object result;
            if (command == "connect")
            {
                // The meet ID and password are read from a pipe as exactly two lines. Any extra
                // input after them is rejected.
                if (!Console.IsInputRedirected) throw new ArgumentException("Pipe the published meet ID and publishing password on two separate lines, or use Connect to Existing Meet in Publisher.");
                var id = Console.ReadLine();
                var password = Console.ReadLine();
                if (id == null || password == null || Console.In.Read() != -1) throw new ArgumentException("Supply the published meet ID, then its publishing password, on two lines.");
                var connected = client.ConnectAsync(id, password).GetAwaiter().GetResult();
                result = new { state = "connected", connected.MeetId, connected.PublicUrl };
            }
            else if (command == "resubmit")
            {
                var resubmitted = client.ResubmitAsync(commandSessionId).GetAwaiter().GetResult();
                result = new { state = "resubmitted", sessionId = commandSessionId, matchedGymnasts = resubmitted };
            }
            else if (command == "publish")
            {
                var receipt = client.PublishAsync().GetAwaiter().GetResult();
                result = new { state = "published", receipt.MeetId, receipt.PublicUrl };
            }
            else if (command == "status")
            {
                var local = client.ReadLocal();
                // The state comes from local data: no record gives "new", a record without a
                // receipt gives "pending", and a record with a receipt gives "published".
                result = new { state = local == null ? "new" : local.Receipt == null ? "pending" : "published", meetId = local?.Receipt?.MeetId, publicUrl = local?.Receipt?.PublicUrl };
            }
            else if (command == "editor")
            {
                result = client.VerifyEditorAccessAsync().GetAwaiter().GetResult();
            }
            else if (command == "live")
            {
                result = new { state = "stopped" };
            }
            else
            {
                throw new InvalidOperationException("Unsupported command.");
            }
            Print(result);
            return 0;
        }
        catch (Exception ex)
        {
            var safeMessage = SafeMessage(ex);
            if (command == "ui")
                global::System.Windows.Forms.MessageBox.Show(safeMessage, "pelneNo Publisher", global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Warning);
            else
                Console.Error.WriteLine(safeMessage);
            return 1;
        }
    }

    /// <summary>
    /// Every console command prints its result through this method, using the JSON settings of
    /// RegistrationStore.
    /// </summary>
    private static void Print(object value) => Console.WriteLine(JsonSerializer.Serialize(value, RegistrationStore.Json));

    /// <summary>
    /// Arms are tried in order, so an HttpRequestException with a null StatusCode gets the generic
    /// wording before the next arm passes on messages that carry an HTTP status. Argument, data,
    /// I/O and invalid-operation messages are shown as they are, and anything unmatched gets a
    /// fixed message.
    /// </summary>
    internal static string SafeMessage(Exception ex)
    {
        return ex switch
        {
            global::System.Security.Cryptography.CryptographicException => "Windows could not unlock or protect the local meet access for this account.",
            JsonException => "The fixture or service response could not be read. Check the data and retry.",
            HttpRequestException http when http.StatusCode == null => "The service did not confirm the request. Check the Publisher service and retry.",
            HttpRequestException => ex.Message,
            OperationCanceledException => "The service did not confirm the request. Check the Publisher service and retry.",
            ArgumentException or InvalidOperationException or InvalidDataException or IOException => ex.Message,
            _ => "The action could not be completed. Check the Publisher service and Windows permissions, then retry.",
        };
    }
}
