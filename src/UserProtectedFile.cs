/*
 * Stores objects as DPAPI-encrypted JSON tied to the current Windows user and to entropy supplied
 * by the caller, using the serializer options from RegistrationStore. Read must be given the same
 * binding that Write was given.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelneNo.Publisher;

internal static class UserProtectedFile
{
	internal static T Read<T>(string path, byte[] binding) where T : class
	{
		var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), binding,
			DataProtectionScope.CurrentUser);
		try
		{
			return JsonSerializer.Deserialize<T>(clear, RegistrationStore.Json)
				?? throw new InvalidDataException("Windows could not read this Publisher configuration.");
		}
		finally
		{
			// The decrypted JSON is wiped once deserialization finishes or fails.
			CryptographicOperations.ZeroMemory(clear);
		}
	}

	internal static void Write<T>(string path, byte[] binding, T entry)
	{
		var clear = JsonSerializer.SerializeToUtf8Bytes(entry, RegistrationStore.Json);
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			var protectedBytes = ProtectedData.Protect(clear, binding, DataProtectionScope.CurrentUser);
			// CreateNew on a GUID-named file avoids overwriting anything, and Flush(true) pushes
			// the bytes to disk before the move replaces the target.
			using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				stream.Write(protectedBytes);
				stream.Flush(true);
			}
			File.Move(temporary, path, overwrite: true);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(clear);
			if (File.Exists(temporary))
			{
				File.Delete(temporary);
			}
		}
	}
}
