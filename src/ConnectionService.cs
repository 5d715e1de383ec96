/*
 * Saves the selected Publisher service address to connected-service.dpapi in the state directory
 * and reads it back, passing the same Binding bytes to UserProtectedFile when writing and reading.
 */
using System.Text;

namespace PelneNo.Publisher;

internal static class ConnectionService
{
    private static readonly byte[] Binding = Encoding.UTF8.GetBytes("PelneNo Publisher connected service v1");

    internal static string? Load(string stateDirectory)
    {
        string path = Path.Combine(stateDirectory, "connected-service.dpapi");
        // A missing file gives null rather than an error.
        if (!File.Exists(path))
            return null;
        return PublisherOptions.ParseBase(UserProtectedFile.Read<string>(path, Binding)).AbsoluteUri;
    }

    internal static void Save(PublisherOptions options)
    {
        UserProtectedFile.Write<string>(
            Path.Combine(options.StateDirectory, "connected-service.dpapi"),
            Binding,
            options.Server.AbsoluteUri);
    }
}
