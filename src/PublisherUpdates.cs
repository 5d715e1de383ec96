/*
 * Compares the installed Publisher version against the version in a JSON manifest on PelneNo.com.
 * LatestAsync fetches the manifest and ParseVersion checks its text. Any network, timeout or parse
 * failure surfaces as a single IOException.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace PelneNo.Publisher;

// A preflight version check against PelneNo.com; it never updates files.
internal static class PublisherUpdates
{
    internal const string Downloads = "https://pelneno.com/downloads/#publisher";
    private const string Manifest = "https://pelneno.com/downloads/publisher/latest.json";
    private static readonly HttpClient Reader;

    static PublisherUpdates()
    {
        // Cookies and redirects are turned off. The request times out after ten seconds, and the
        // buffered response is capped at 8 KB.
        var handler = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false };
        Reader = new(handler) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 8 * 1024 };
    }

    internal static Version Installed
    {
        get { var v = typeof(PublisherUpdates).Assembly.GetName().Version!;
            // An unset build number (-1) becomes 0 and the revision is dropped. For example, 1.2
            // reads as 1.2.0, so Installed is comparable with ParseVersion's three-part results.
            return new(v.Major, v.Minor, Math.Max(0, v.Build)); }
    }

    internal static async Task<Version> LatestAsync()
    {
        try
        {
            using var response = await Reader.GetAsync(Manifest);
            response.EnsureSuccessStatusCode();
            var manifest = await response.Content.ReadFromJsonAsync<JsonObject>();
            return ParseVersion((string?)manifest?["version"]);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            throw new IOException("Could not check the Publisher release on PelneNo.com. Try again when connected.", ex);
        }
    }

    internal static Version ParseVersion(string? text)
    {
        // Only three-part versions written in canonical form pass. "1.02.3" fails because
        // ToString(3) gives "1.2.3".
        if (!Version.TryParse(text, out var version) || version.Build < 0 || version.Revision != -1
            || version.Major > 255 || version.Minor > 255 || version.Build > 65_535
            || version.ToString(3) != text)
            throw new InvalidDataException("PelneNo.com returned an unrecognized Publisher version.");
        return version;
    }
}
