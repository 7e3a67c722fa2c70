/*
 * Holds the device-authorization sign-in calls and the token model that TokenStorage persists.
 * DeviceFlowClient sends JSON POSTs with no Authorization header and a 30-second timeout: first
 * one to obtain a device code and a user code, then polls that carry the device code. Both calls
 * throw on a non-success status. TokenData decides expiry from the access token's own exp claim
 * and falls back to the stored ExpiresAt only when that claim cannot be read.
 */
using System.Net.Http.Json;
using WelviNia.Web.Client;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WelviNia.Messages.Client.Core;

namespace WelviNia.Web.Client;

public sealed class DeviceFlowClient : IDisposable
{
	private readonly HttpClient _http;

	public DeviceFlowClient()
	{
		var baseUrl = ApiClientFactory.GetBaseUrl();
		// The paths below have no leading slash, so unlike WelviNiaApiClient they resolve under
		// any path in the base URL.
		_http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
	}

	public async Task<DeviceAuthorizeResult?> RequestDeviceCodeAsync(string machineName, System.Threading.CancellationToken ct = default)
	{
		// The machine name sent is always Environment.MachineName; the method's argument goes out
		// as fingerprint.
		var req = new { machineName = System.Environment.MachineName, fingerprint = machineName };
		using var resp = await _http.PostAsJsonAsync("api/device/authorize", req, ct);
		resp.EnsureSuccessStatusCode();
		return await resp.Content.ReadFromJsonAsync<DeviceAuthorizeResult>(ct);
	}

	public async Task<DeviceTokenResult?> PollTokenAsync(string deviceCode, System.Threading.CancellationToken ct = default)
	{
		var req = new { deviceCode };
		using var resp = await _http.PostAsJsonAsync("api/device/token", req, ct);
		resp.EnsureSuccessStatusCode();
		return await resp.Content.ReadFromJsonAsync<DeviceTokenResult>(ct);
	}

	public void Dispose() => _http.Dispose();
}

public class DeviceAuthorizeResult
{
	public string DeviceCode { get; set; } = "";
	public string UserCode { get; set; } = "";
	public string VerificationUrl { get; set; } = "";
	public int ExpiresIn { get; set; }
	public int Interval { get; set; }
}

public class DeviceTokenResult
{
	public bool Success { get; set; }
	public string? Status { get; set; }
	public string? AccessToken { get; set; }
	public string? RefreshToken { get; set; }
	public DateTime? ExpiresAt { get; set; }
	public string? Message { get; set; }
	public string? ClientKey { get; set; }
	public string? MachineName { get; set; }
}

/// <summary>
/// TokenStorage serializes this class to JSON as a whole. The JsonIgnore properties are computed on
/// each read and never stored.
/// </summary>
public class TokenData
{
	public string AccessToken { get; set; } = string.Empty;
	public string RefreshToken { get; set; } = string.Empty;
	public string MachineId { get; set; } = string.Empty;
	public string ClientKey { get; set; } = string.Empty;
	public DateTime ExpiresAt { get; set; }
	public bool IsActive { get; set; }
	public string Language { get; set; } = string.Empty;
	public string WorkingDir { get; set; } = string.Empty;
	public string AccountName { get; set; } = string.Empty;
	public long ClientId { get; set; }
	public string ClientVersion { get; set; } = string.Empty;

	[JsonIgnore] public bool IsExpired => GetJwtExpiry() < DateTime.UtcNow;
	/// <summary>
	/// For example, an exp four minutes ahead makes IsExpiringSoon true while IsExpired stays
	/// false. A token that cannot be split into three parts gives DateTime.MinValue, so both are
	/// true.
	/// </summary>
	[JsonIgnore] public bool IsExpiringSoon => GetJwtExpiry() < DateTime.UtcNow.AddMinutes(5);

	/// <summary>Decodes the JWT payload to get the true expiry time (from 'exp' claim).</summary>
	private DateTime GetJwtExpiry()
	{
		try
		{
			if (string.IsNullOrEmpty(AccessToken)) return DateTime.MinValue;
			var parts = AccessToken.Split('.');
			if (parts.Length != 3) return DateTime.MinValue;
			var payload = parts[1];
			// Fix base64 padding
			switch (payload.Length % 4)
			{
				// JWT segments are base64url without padding. A length of 10 (10 % 4 = 2) gets
				// '==' to reach 12. A length with remainder 1 is not valid base64, so it ends in
				// the catch and falls back to ExpiresAt.
				case 2: payload += "=="; break;
				case 3: payload += "="; break;
			}
			payload = payload.Replace('-', '+').Replace('_', '/');
			var bytes = Convert.FromBase64String(payload);
			var json = Encoding.UTF8.GetString(bytes);
			var dto = JsonSerializer.Deserialize<JwtPayloadDto>(json);
			// An exp claim that is 0 or absent also falls back to ExpiresAt.
			if (dto != null && dto.Exp > 0)
				return DateTimeOffset.FromUnixTimeSeconds(dto.Exp).UtcDateTime;
		}
		catch { }
		return ExpiresAt;
	}
}

internal class JwtPayloadDto
{
	[JsonPropertyName("exp")]
	public long Exp { get; set; }
}
