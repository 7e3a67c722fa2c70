/*
 * Wraps the service's REST endpoints in typed methods that build a path and an anonymous JSON body
 * and pass them to a few generic GET, POST, PUT and DELETE helpers. Each helper sends through
 * SendWithRefreshAsync, which attaches the current bearer token. On a 401 it asks OnTokenRefresh
 * for a new token and repeats the request once. A non-success status that remains surfaces as
 * HttpRequestException from EnsureSuccessStatusCode, and bodies are read as JSON into the
 * requested type. Dispose releases the HttpClient the instance owns.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelviNia.Web.Client
{
    public sealed class WelviNiaApiClient : IDisposable
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Null or empty means requests go out without an Authorization header. The value is
        /// replaced in place after a successful refresh.
        /// </summary>
        private string _accessToken;

        /// <summary>
        /// Callback to refresh the access token. Returns new access token or null on failure.
        /// </summary>
        public Func<string, Task<string?>>? OnTokenRefresh { get; set; }

        public WelviNiaApiClient(string baseUrl, TimeSpan? timeout = null)
        {
            // Every endpoint path starts with '/', so any path in the base URL is dropped: a base
            // ending in /v1 still resolves '/api/x' to /api/x at the host root.
            _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
            // The timeout applies to each send separately, so a request retried after a 401 can
            // take about twice this long, plus the time spent refreshing.
            _http.Timeout = timeout ?? TimeSpan.FromMinutes(1);
        }

        public void SetAccessToken(string token) => _accessToken = token;

        // ─── COMPUTER ────────────────────────────────────────────────

        public Task<JsonElement> RegisterClientAsync(string clientName, string clientVersion)
            => PostAsync<JsonElement>("/api/computer/register", new { clientName, clientVersion });

        public Task<JsonElement> GetComputerAsync(string clientKey)
            => GetAsync<JsonElement>($"/api/computer/init");

        /// <summary>
        /// The query string is added only for a non-empty key. The key is escaped so that
        /// characters such as '&amp;' or '+' stay part of the value.
        /// </summary>
        public Task<JsonElement> GetComputerExAsync(string? clientKey = null)
        {
            var url = "/api/computer/by-keys";
            if (!string.IsNullOrEmpty(clientKey))
                url += $"?clientKey={Uri.EscapeDataString(clientKey)}";
            return GetAsync<JsonElement>(url);
        }

        public Task UpdateClientVersionAsync(string clientKey, string version)
            => PutAsync($"/api/computer/version", new { version });

        public Task UpdateClientNameAsync(string clientKey, string clientName)
            => PutAsync($"/api/computer/name", new { clientName });

        public Task SetIsActiveAsync(string clientKey, bool isActive)
            => PutAsync($"/api/computer/active", new { isActive });

        /// <summary>
        /// Unlike the other computer calls, this one puts a numeric client id in the path.
        /// </summary>
        public Task SetWorkingDirAsync(int clientId, string path)
            => PutAsync($"/api/computer/{clientId}/workingdir", new { path });

        public Task LogErrorAsync(string clientKey, string type, string message)
            => PostAsync($"/api/computer/log", new { clientKey, type, message });

        // ─── LICENSE ─────────────────────────────────────────────────

        public Task<JsonElement> GetLicenseAsync(string clientKey)
            => GetAsync<JsonElement>($"/api/backups/license");

        // ─── BACKUP ──────────────────────────────────────────────────

        public Task<long> SaveBackupAsync(long jobId, long clientJobId,
            string clientKey, int sqlBackupType)
            => PostAsync<long>($"/api/backups/save",
                new { jobId, clientJobId, clientKey, sqlBackupType });

        public Task<int> UpdateBackupAsync(long backupId, string clientKey,
            bool isRunning, long compressedSize, long archiveSize)
            => PutAsync<int>($"/api/backups/{backupId}",
                new { clientKey, isRunning, compressedSize, archiveSize });

        /// <summary>
        /// Sends an empty JSON object as the body, so the request still carries JSON content.
        /// </summary>
        public Task<long> UpdateBackupForceAsync(long backupId, string clientKey)
            => PutAsync<long>($"/api/backups/{backupId}/force", new { });

        public Task<long> SaveBackupLogAsync(long backupId, string clientKey,
            string message, int severity, string actionType)
            => PostAsync<long>($"/api/backups/log",
                new { backupId, clientKey, message, severity, actionType });

        /// <summary>
        /// Each body property takes the name of its parameter, so renaming a parameter changes the
        /// JSON sent.
        /// </summary>
        public Task<long> SaveBackupObjectAsync(long backupId, long jobId, string clientKey,
            string objectName, int objectType, long destinationId, bool isSuccess,
            int destinationType, string sFiles, string restorePath,
            int sqlBackupType, long compressedSize, long archiveSize)
            => PostAsync<long>($"/api/backups/objects",
                new
                {
                    backupId,
                    jobId,
                    clientKey,
                    objectName,
                    objectType,
                    destinationId,
                    isSuccess,
                    destinationType,
                    sFiles,
                    restorePath,
                    sqlBackupType,
                    compressedSize,
                    archiveSize
                });

        public Task<JsonElement?> GetBackupObjectsAsync(long backupId, string clientKey)
            => GetAsync<JsonElement?>($"/api/backups/objects/{backupId}");

        public Task DeleteBackupObjectAsync(long objectId, string clientKey)
            => DeleteAsync($"/api/backups/objects/{objectId}");

        /// <summary>
        /// objectName is escaped as a single path segment, so 'db/one' becomes 'db%2Fone' instead
        /// of adding a segment. The response body is read as a JSON number.
        /// </summary>
        public Task<decimal> GetBackupObjectCheckPointAsync(string clientKey, long jobId, string objectName)
            => GetAsync<decimal>($"/api/backups/checkpoint/{jobId}/{Uri.EscapeDataString(objectName)}");

        /// <summary>
        /// backupTime uses the round-trip "O" format, which keeps fractional seconds and the Kind's
        /// offset marker; it is escaped, so an offset's "+" is not read as a space.
        /// </summary>
        public Task<JsonElement?> GetBackupObjectsForDeleteAsync(long jobId, string clientKey,
            DateTime backupTime, long destinationId, int destinationType)
            => GetAsync<JsonElement?>($"/api/backups/objects/stale/{jobId}?backupTime={Uri.EscapeDataString(backupTime.ToString("O"))}&destinationId={destinationId}&destinationType={destinationType}");

        public Task<bool> GetBackupIsInProgressAsync(long jobId, string clientKey)
            => GetAsync<bool>($"/api/backups/{jobId}/running");

        public Task<long> UpdateBackupObjectProgressAsync(long objectId, string clientKey,
            int percentage, string latestProcess)
            => PutAsync<long>($"/api/backups/objects/{objectId}/progress",
                new { clientKey, percentage, latestProcess });

        /// <summary>
        /// Sent as a GET; the body is still parsed as JSON and then discarded.
        /// </summary>
        public Task ResetProgressAsync(long backupId, string clientKey)
            => GetAsync<JsonElement?>($"/api/backups/resetprogress/{backupId}");

        // ─── MESSAGE ─────────────────────────────────────────────────

        public Task<string?> CheckMessagesAsync(string clientKey, string requestTag)
            => GetAsync<string?>($"/api/messages/check?requestTag={Uri.EscapeDataString(requestTag)}");

        public Task<JsonElement?> ReceiveMessagesAsync(string clientKey)
            => GetAsync<JsonElement?>($"/api/messages/receive");

        public Task ConfirmMessagesAsync(string clientKey, long[] ids)
            => PostAsync($"/api/messages/confirm", new { clientKey, ids });

        public Task<long> SendMessageAsync(string clientKey, int messageType, string messageBody)
            => PostAsync<long>($"/api/messages/send",
                new { clientKey, messageType, messageBody });

        /// <summary>
        /// message here, like messages below, is declared as object. System.Text.Json writes
        /// object-typed values by their runtime type, so all of their public properties are sent.
        /// </summary>
        public Task SendMessageAsync(string clientKey, object message)
            => PostAsync($"/api/messages/send",
                new { clientKey, message });

        public Task SendMessagesAsync(string clientKey, object[] messages)
            => PostAsync($"/api/messages/send-batch",
                new { clientKey, messages });

        public Task SetAgentStatusAsync(string clientKey, bool connected)
            => PutAsync($"/api/messages/agent/status", new { clientKey, connected });

        // ─── JOB ─────────────────────────────────────────────────────

        public Task UpdateLastRunAsync(long jobId, DateTimeOffset lastRunAt)
            => PutAsync($"/api/client/job/lastrun", new { jobId, lastRunAt });

        // ─── SUBSCRIPTION ────────────────────────────────────────────

        public Task<JsonElement?> GetContractAsync()
            => GetAsync<JsonElement?>($"/api/subscription/contract");

        public Task<JsonElement?> GetStorageAccountAsync()
            => GetAsync<JsonElement?>($"/api/subscription/storage/account");

        public Task<long> GetStorageUsedAsync(string userId)
            => GetAsync<long>($"/api/subscription/storage/status/{userId}");

        // ─── RELEASE ─────────────────────────────────────────────────

        public Task<JsonElement?> GetLatestReleaseAsync(string channel = "stable")
            => GetAsync<JsonElement?>($"/api/releases/latest?channel={Uri.EscapeDataString(channel)}");

        // ─── HELPERS ─────────────────────────────────────────────────

        private HttpRequestMessage CreateRequest(HttpMethod method, string url)
        {
            // A new message is built for every attempt because an HttpRequestMessage can be sent
            // only once. The header uses whatever token is current at that moment, so the retry
            // carries the refreshed one.
            var req = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(_accessToken))
                req.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);
            return req;
        }

        /// <summary>
        /// Returns the response without checking its status; callers dispose it and decide whether
        /// to throw.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithRefreshAsync(HttpMethod method, string url, Func<HttpContent>? contentFactory = null)
        {
            using var req = CreateRequest(method, url);
            // Content comes from a factory rather than a ready object because disposing the first
            // request also disposes its content, so the retry needs new content.
            if (contentFactory != null) req.Content = contentFactory();

            var response = await _http.SendAsync(req).ConfigureAwait(false);

            // At most one refresh and one retry happen. A 401 on the retry, or a null or empty
            // token from the callback, is handed back as is, and the caller's
            // EnsureSuccessStatusCode then throws.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && OnTokenRefresh != null)
            {
                // The token that just failed is passed along so the callback can tell whether
                // another caller has already replaced it.
                var newToken = await OnTokenRefresh(_accessToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(newToken))
                {
                    _accessToken = newToken;
                    // The first response is released before the retry, since only the retry's
                    // response is returned.
                    response.Dispose();

                    using var retryReq = CreateRequest(method, url);
                    if (contentFactory != null) retryReq.Content = contentFactory();
                    return await _http.SendAsync(retryReq).ConfigureAwait(false);
                }
            }

            return response;
        }

        /// <summary>
        /// Endpoint methods use T as a nullable JsonElement, string, bool, long or decimal. The
        /// body must hold JSON of that shape, or reading it throws.
        /// </summary>
        public async Task<T?> GetAsync<T>(string url)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Get, url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        private async Task<string?> GetStringAsync(string url)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Get, url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// ApiClientFactory also calls this directly for the refresh request, on a client whose
        /// OnTokenRefresh is unset.
        /// </summary>
        public async Task<T?> PostAsync<T>(string url, object body)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Post, url, () => JsonContent.Create(body)).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        public async Task PostAsync(string url, object body)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Post, url, () => JsonContent.Create(body)).ConfigureAwait(false);
            // A failed status still reaches EnsureSuccessStatusCode, so this overload throws
            // HttpRequestException like the other helpers.
            if (!resp.IsSuccessStatusCode)
            {
                var errorBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
            }
        }

        public async Task<T?> PutAsync<T>(string url, object body)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Put, url, () => JsonContent.Create(body)).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        public async Task PutAsync(string url, object body)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Put, url, () => JsonContent.Create(body)).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
        }

        public async Task DeleteAsync(string url)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Delete, url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
        }

        public async Task<T?> DeleteAsync<T>(string url)
        {
            using var resp = await SendWithRefreshAsync(HttpMethod.Delete, url).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        public void Dispose() => _http.Dispose();
    }
}
