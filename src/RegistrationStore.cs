/*
 * Keeps one encrypted registration per server and source pair in the state directory, plus a
 * sibling lock file that keeps Publisher operations on it apart. The constructor hashes the server
 * address and source id into a value that both names the file and is passed as extra entropy to
 * UserProtectedFile. An entry therefore only decrypts for the same server, source and Windows
 * user. Archive takes the lock, checks the saved meet and renames the file aside.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelneNo.Publisher;

internal sealed record LocalRegistration(
	Guid RequestId,
	string RetrySecret,
	MeetReceipt? Receipt,
	string? TeamRule = null)
{
	/// <summary>
	/// The retry secret is 32 random bytes in URL-safe Base64 without padding, which always gives
	/// 43 characters.
	/// </summary>
	public static LocalRegistration Create(string? teamRule = null) =>
		new(Guid.NewGuid(), Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), null,
			teamRule);
}

/// <summary>Protects registration rotations by the workstation's Windows account.</summary>
internal sealed class RegistrationStore
{
	internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	private readonly string path;
	private readonly byte[] binding;

	public RegistrationStore(PublisherOptions options, string sourceId)
	{
		binding = SHA256.HashData(
			System.Text.Encoding.UTF8.GetBytes($"{options.Server.AbsoluteUri}\n{sourceId}"));
		Directory.CreateDirectory(options.StateDirectory);
		path = Path.Combine(options.StateDirectory, Convert.ToHexString(binding) + ".dpapi");
	}

	public FileStream Acquire()
	{
		try
		{
			// FileShare.None makes a second open fail while the returned stream is alive;
			// disposing the stream releases the lock.
			return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		}
		catch (IOException exception)
		{
			throw new IOException(
				"Another Publisher operation is using this local meet. Try again when it finishes.",
				exception);
		}
	}

	public LocalRegistration? Load()
	{
		if (!File.Exists(path))
		{
			return null;
		}
		var entry = UserProtectedFile.Read<LocalRegistration>(path, binding);
		// A file that exists but has an empty id or secret is rejected, not treated as absent.
		if (entry.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(entry.RetrySecret))
		{
			throw new InvalidDataException(
				"Saved registration is unreadable. Recover the existing meet before publishing.");
		}
		return entry;
	}

	public string Archive(string expectedMeetId)
	{
		using var _ = Acquire();
		var receipt = Load()?.Receipt;
		if (receipt is null || receipt.MeetId != expectedMeetId)
		{
			throw new InvalidOperationException("The saved meet access changed. Select the meet again.");
		}
		// The UTC timestamp plus a fresh GUID keeps two archives made in the same second apart.
		var archived = path + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-"
			+ Guid.NewGuid().ToString("N") + ".archived";
		File.Move(path, archived);
		return archived;
	}

	public void Save(LocalRegistration entry) =>
		UserProtectedFile.Write(path, binding, entry);
}
