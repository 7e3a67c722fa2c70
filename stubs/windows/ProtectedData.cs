// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. Compiled only when not building on Windows.
// LocalMachine scope: AES-GCM under a random key kept in a key file beside the machine's
// WelviNia settings, so any account of this machine that can read that file reads the data back.
using System.IO;

namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

internal static class ProtectedData
{
	private static readonly string KeyFile = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelviNia", "machine.key");

	private static byte[] MachineKey()
	{
		lock (KeyFile)
		{
			if (File.Exists(KeyFile)) return File.ReadAllBytes(KeyFile);
			Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
			var key = RandomNumberGenerator.GetBytes(32);
			File.WriteAllBytes(KeyFile, key);
			return key;
		}
	}

	public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		var nonce = RandomNumberGenerator.GetBytes(12);
		var tag = new byte[16];
		var cipher = new byte[userData.Length];
		using (var aes = new AesGcm(MachineKey(), 16))
			aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
		return [.. nonce, .. tag, .. cipher];
	}

	public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
		var plain = new byte[encryptedData.Length - 28];
		using (var aes = new AesGcm(MachineKey(), 16))
			aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
		return plain;
	}
}
