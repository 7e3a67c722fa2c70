/*
 * Keeps the single token record in a machine-wide application data folder, encrypted with DPAPI at
 * LocalMachine scope, so the file is tied to the machine rather than to one user account. Load
 * serves a cached copy for up to 30 seconds before re-reading the file, and Save and Delete update
 * that cache under the same lock. Load, Save and Delete report failure as null or false instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelviNia.Messages.Client.Core;
using WelviNia.Web.Client.Model.Ext;

namespace WelviNia.Web.Client;

public class TokenStorage
{
	private static readonly string TokenDir = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelviNia");

	private static readonly string TokenFilePath = Path.Combine(TokenDir, "welvinia.crt");

	private static TokenData? _cached;
	private static DateTime _lastReadTime;
	private const int CacheValiditySeconds = 30;  // Re-read after 30s (for refresh token detection)

	private static readonly object _lock = new();

	private static readonly JsonSerializerOptions _jsonOptions = new()
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// Returns the cached instance itself, not a copy. A caller that changes it, as the refresh
	/// path does before saving, changes what other Load calls return until the next re-read. A
	/// missing, undecryptable or unparsable file, or one without an access token, yields null.
	/// </summary>
	public static TokenData? Load()
	{
		lock (_lock)
		{
			// Short cache — re-read from disk after 30s
			if (_cached != null && (DateTime.UtcNow - _lastReadTime).TotalSeconds < CacheValiditySeconds)
				return _cached;

			try
			{
				if (!File.Exists(TokenFilePath))
				{
					_cached = null;
					return null;
				}
				var encrypted = File.ReadAllBytes(TokenFilePath);
				var unprotected = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
				var json = Encoding.UTF8.GetString(unprotected);
				var data = JsonSerializer.Deserialize<TokenData>(json, _jsonOptions);
				if (data == null || string.IsNullOrEmpty(data.AccessToken))
				{
					_cached = null;
					return null;
				}

				_cached = data;
				_lastReadTime = DateTime.UtcNow;
				return data;
			}
			catch
			{
				_cached = null;
				return null;
			}
		}
	}

	public static bool Save(TokenData token)
	{
		// A token without an access token is refused, since Load would treat such a file as absent
		// anyway.
		if (token == null || string.IsNullOrEmpty(token.AccessToken))
			return false;

		lock (_lock)
		{
			try
			{
				Directory.CreateDirectory(TokenDir);
				var json = JsonSerializer.Serialize(token, _jsonOptions);
				var raw = Encoding.UTF8.GetBytes(json);
				var encrypted = ProtectedData.Protect(raw, null, DataProtectionScope.LocalMachine);
				File.WriteAllBytes(TokenFilePath, encrypted);
				_cached = token;
				_lastReadTime = DateTime.UtcNow;
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	public static bool Delete()
	{
		lock (_lock)
		{
			try
			{
				if (File.Exists(TokenFilePath))
					File.Delete(TokenFilePath);
				_cached = null;
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	public static bool HasValidToken()
	{
		var token = Load();
		return token != null && !token.IsExpired;
	}

	/// <summary>Returns true if the token file exists on disk (regardless of expiry).</summary>
	public static bool HasToken => File.Exists(TokenFilePath);

	/// <summary>Returns true if the token needs refresh (expiring soon).</summary>
	public static bool TokenNeedsRefresh()
	{
		var token = Load();
		return token != null && token.IsExpiringSoon;
	}

	/// <summary>
	/// Forces the next Load to read the file, which picks up a token written by another process
	/// within the 30-second window.
	/// </summary>
	public static void InvalidateCache()
	{
		lock (_lock)
		{
			_cached = null;
			_lastReadTime = DateTime.MinValue;
		}
	}

}
