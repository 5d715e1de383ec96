/*
 * Saves and loads an enrollment, which pairs an HTTPS service address with a token, through
 * UserProtectedFile, and decides which token applies to the selected server. Addresses are stored
 * as AbsoluteUri and compared ordinally, so the stored string and the selected server must match
 * exactly in that form. Load and Save both check the token format. A saved file that fails a check
 * throws instead of returning null.
 */
using System.Text;

namespace PelneNo.Publisher;

internal sealed class Enrollment
{
    public required string Server { get; init; }

    public required string Token { get; init; }
}

internal static class EnrollmentStore
{
    private static readonly byte[] Binding = Encoding.UTF8.GetBytes("PelneNo Publisher service enrollment v1");

    internal static Enrollment? Load(string directory)
    {
        string path = Path.Combine(directory, "enrollment.dpapi");
        if (!File.Exists(path))
            return null;
        Enrollment enrollment = UserProtectedFile.Read<Enrollment>(path, Binding);
        Uri server = PublisherOptions.ParseBase(enrollment.Server);
        // The reparsed address must be HTTPS and give back the identical string; a stored address
        // that ParseBase would rewrite is rejected as invalid.
        if (server.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(server.AbsoluteUri, enrollment.Server, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The saved Publisher service address is invalid. Enroll this PC again.");
        }
        ValidateToken(enrollment.Token);
        return enrollment;
    }

    internal static void Save(PublisherOptions options, string token)
    {
        if (options.Server.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Enrollment requires HTTPS.");
        ValidateToken(token);
        // Creates the state directory before the write if it does not exist yet.
        Directory.CreateDirectory(options.StateDirectory);
        UserProtectedFile.Write(
            Path.Combine(options.StateDirectory, "enrollment.dpapi"),
            Binding,
            new Enrollment { Server = options.Server.AbsoluteUri, Token = token });
    }

    /// <summary>
    /// An environment token overrides the saved enrollment, but only when PELNENO_PUBLISHER_SERVER
    /// names the same normalized address as the selected server. Otherwise the call throws rather
    /// than falling back to the saved file.
    /// </summary>
    internal static string TokenFor(PublisherOptions options)
    {
        string? environmentToken = Environment.GetEnvironmentVariable("PELNENO_PUBLISHER_ENROLLMENT_TOKEN");
        if (!string.IsNullOrEmpty(environmentToken))
        {
            string? environmentServer = Environment.GetEnvironmentVariable("PELNENO_PUBLISHER_SERVER");
            if (string.IsNullOrEmpty(environmentServer) ||
                !string.Equals(
                    PublisherOptions.ParseBase(environmentServer).AbsoluteUri,
                    options.Server.AbsoluteUri,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The enrollment token requires its matching PELNENO_PUBLISHER_SERVER address.");
            }
            ValidateToken(environmentToken);
            return environmentToken;
        }

        // Load can throw on an invalid file. A missing file and a file enrolled for a different
        // address both end in the same error below.
        Enrollment? enrollment = Load(options.StateDirectory);
        if (enrollment is null ||
            !string.Equals(enrollment.Server, options.Server.AbsoluteUri, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Enroll this Windows account for the selected Publisher service before publishing.");
        }
        return enrollment.Token;
    }

    private static void ValidateToken(string? token)
    {
        // Accepts only ASCII letters, digits, '-' and '_', with at least 43 characters. A
        // 42-character token fails, and so does any token containing '=', '+' or a space.
        if (token is null ||
            token.Length < 43 ||
            !token.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
        {
            throw new ArgumentException("The enrollment token must contain at least 43 base64url characters without spaces or control characters.");
        }
    }
}
