/*
 * Resolves the service base URL once per process and builds WelviNiaApiClient instances wired to
 * the token kept by TokenStorage. Create loads the saved access token into a new client and
 * installs RefreshAccessTokenAsync as its 401 callback. EnsureFreshTokenAsync lets callers refresh
 * before expiry instead. Both refresh paths share one semaphore, re-read the token file, and write
 * any new token back through TokenStorage.Save, so other clients and processes reading that file
 * can pick up the result.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelviNia.Web.Client
{
    public static class ApiClientFactory
    {
        private const string SettingsFileName = "remote-service.config";
        private const string DefaultBaseUrl = "https://api.service.example";
        private static string? _cachedBaseUrl;

        public static string BaseUrl => GetBaseUrl();

        /// <summary>
        /// Reads the settings file beside the executable and uses the first non-blank, non-# line
        /// whose key before the first '=' is exactly Host. For example, '  Host = value=x' yields
        /// 'value=x', because the split stops at two parts. The outcome is cached in a static field
        /// for the life of the process, and so is the default, so later edits to the file are not
        /// seen.
        /// </summary>
        public static string GetBaseUrl()
        {
            if (_cachedBaseUrl != null) return _cachedBaseUrl;

            var exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (exeDir != null)
            {
                var configPath = Path.Combine(exeDir, SettingsFileName);
                if (File.Exists(configPath))
                {
                    foreach (var line in File.ReadAllLines(configPath))
                    {
                        var trimmed = line.TrimStart();
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#')) continue;
                        var parts = trimmed.Split('=', 2);
                        if (parts.Length == 2 && parts[0].Trim() == "Host")
                        {
                            _cachedBaseUrl = parts[1].Trim();
                            return _cachedBaseUrl;
                        }
                    }
                }
            }

            _cachedBaseUrl = DefaultBaseUrl;
            return _cachedBaseUrl;
        }

        /// <summary>
        /// The token is read once here. Within this client it is replaced only when the
        /// OnTokenRefresh callback returns a new one after a 401, or by a later SetAccessToken
        /// call.
        /// </summary>
        public static WelviNiaApiClient Create(TimeSpan? timeout = null)
        {
            var client = new WelviNiaApiClient(GetBaseUrl(), timeout);
            var token = TokenStorage.Load();
            if (token != null)
                client.SetAccessToken(token.AccessToken);
            client.OnTokenRefresh = RefreshAccessTokenAsync;
            return client;
        }

        /// <summary>
        /// Called before making API calls to ensure the token is fresh.
        /// If the access token is expiring soon (within 5 min), triggers a refresh.
        /// </summary>
        public static async Task EnsureFreshTokenAsync()
        {
            var token = TokenStorage.Load();
            if (token == null || !token.IsExpiringSoon) return;

            // Trigger refresh (will update the token file)
            await RefreshAccessTokenAsync(token.AccessToken).ConfigureAwait(false);
        }

        // Semaphore prevents concurrent refreshes from racing (multiple workers hitting 401)
        private static readonly SemaphoreSlim _refreshLock = new(1, 1);

        /// <summary>
        /// Takes the token that just failed and returns a usable access token or null. Any
        /// exception, including a non-success status from the refresh call, ends as null. When the
        /// stored token differs from the failed one and is not expired, it is returned without a
        /// network call. This is how clients still holding an old token catch up after
        /// EnsureFreshTokenAsync or another worker has refreshed.
        /// </summary>
        private static async Task<string?> RefreshAccessTokenAsync(string? failedAccessToken)
        {
            await _refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Force invalidate cache to read latest from disk
                TokenStorage.InvalidateCache();

                // If another worker already refreshed, the stored token will differ from the one that failed
                var stored = TokenStorage.Load();
                if (stored == null || string.IsNullOrEmpty(stored.RefreshToken))
                    return null;

                // Another caller already refreshed → return the new token
                if (!string.IsNullOrEmpty(failedAccessToken) && stored.AccessToken != failedAccessToken && !stored.IsExpired)
                    return stored.AccessToken;

                // Call refresh endpoint without auth header (refresh tokens don't need access token)
                using var refreshClient = new WelviNiaApiClient(GetBaseUrl());
                // The refresh client has no OnTokenRefresh, so a 401 here cannot re-enter this
                // method and wait on the semaphore it already holds.
                var result = await refreshClient.PostAsync<DeviceRefreshResult>("/api/device/refresh", new
                {
                    machineId = stored.MachineId,
                    clientKey = stored.ClientKey,
                    refreshToken = stored.RefreshToken
                }).ConfigureAwait(false);

                if (result?.Success == true && !string.IsNullOrEmpty(result.AccessToken))
                {
                    stored.AccessToken = result.AccessToken;
                    // Keeps the previous refresh token when the response omits one. A missing
                    // ExpiresAt becomes now, and TokenData then relies on the JWT exp claim for
                    // expiry.
                    stored.RefreshToken = result.RefreshToken ?? stored.RefreshToken;
                    stored.ExpiresAt = result.ExpiresAt ?? DateTime.UtcNow;
                    TokenStorage.Save(stored);  // Also updates cache
                    return result.AccessToken;
                }

                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                _refreshLock.Release();
            }
        }
    }

    public class DeviceRefreshResult
    {
        public bool Success { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string? Message { get; set; }
    }
}
