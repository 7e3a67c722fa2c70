/*
 * Runs a device-code sign-in for this machine. Start asks the server for a user code and returns
 * it at once, while a background task polls for the token until it is granted, refused, expired or
 * cancelled. The status and message fields are shared between the caller's thread and that task,
 * and each read or write of them happens under one lock. A new Start cancels the flow before it,
 * so only the latest flow may reset the status when it is cancelled. On success the token and the
 * settings are saved, and the service context is told that the machine is registered.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelviNia.Defs.AccountContent;
using WelviNia.Service.Context;
using WelviNia.Service.Storage;
using WelviNia.Web.Client;

namespace WelviNia.Service.Connection
{
    /// <summary>
    /// Cihaz kodu mekanizması için servis tarafı koordinatör.
    /// Arka planda bağımsız bir Task olarak polling yapar.
    /// </summary>
    internal sealed class DeviceFlowCoordinator
    {
        private readonly ServiceContext _context;
        /// <summary>
        /// Token source of the current flow. Each Start replaces it, and a poll loop compares its
        /// own token with this one to tell whether its flow is still the current one.
        /// </summary>
        private CancellationTokenSource? _cts;
        private readonly object _lock = new();
        /// <summary>
        /// Holds one of "idle", "pending", "authorized", "expired", "denied" or "error". GetStatus
        /// reports it together with _message, which holds error text.
        /// </summary>
        private string _status = "idle";
        private string _message = "";

        public DeviceFlowCoordinator(ServiceContext context)
        {
            _context = context;
        }

        public DeviceFlowStartInfo Start(string machineName)
        {
            try
            {
                CancellationTokenSource cts;
                lock (_lock)
                {
                    // The previous flow is cancelled before the new one is set up, so its poll
                    // loop stops at its next wait or check.
                    _cts?.Cancel();
                    cts = _cts = new CancellationTokenSource();
                    _status = "pending";
                    _message = "";
                }

                using var client = new DeviceFlowClient();
                // The device-code request runs synchronously on the caller's thread. A null answer
                // is reported as "authorize_failed".
                var auth = client.RequestDeviceCodeAsync(machineName).GetAwaiter().GetResult();

                if (auth == null)
                {
                    lock (_lock) { _status = "error"; _message = "authorize_failed"; }
                    return new DeviceFlowStartInfo { Success = false, Error = "authorize_failed" };
                }

                // The poll interval is at least five seconds: an interval of 2 from the server
                // becomes 5, and one of 8 stays 8.
                var interval = Math.Max(auth.Interval, 5);
                var ct = cts.Token;
                // Not awaited: the loop reports only through _status and _message, and the token
                // captured here ties the loop to this flow.
                _ = Task.Run(() => PollLoop(machineName, auth.DeviceCode, interval, auth.ExpiresIn, ct));

                return new DeviceFlowStartInfo
                {
                    Success = true,
                    UserCode = auth.UserCode,
                    VerificationUrl = auth.VerificationUrl,
                    ExpiresIn = auth.ExpiresIn
                };
            }
            catch (Exception ex)
            {
                lock (_lock) { _status = "error"; _message = ex.Message; }
                Exceptions.WriteErrorToEventLog("DeviceFlowCoordinator.Start: " + ex.Message);
                return new DeviceFlowStartInfo { Success = false, Error = ex.Message };
            }
        }

        private void PollLoop(string machineName, string deviceCode, int interval, int expiresIn, CancellationToken ct)
        {
            // With ExpiresIn 600 and an interval of 5, this gives at most about 120 polls, each
            // one after a full wait.
            var deadline = DateTime.UtcNow.AddSeconds(expiresIn);
            using var client = new DeviceFlowClient();

            try
            {
                while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                {
                    // The wait comes before each poll, so the first poll happens one interval
                    // after Start. A cancel during the wait throws into the
                    // OperationCanceledException handler.
                    Task.Delay(interval * 1000, ct).GetAwaiter().GetResult();

                    DeviceTokenResult? result;
                    try
                    {
                        result = client.PollTokenAsync(deviceCode, ct).GetAwaiter().GetResult();
                    }
                    catch { continue; }

                    if (result == null) continue;

                    if (result.Success)
                    {
                        Persist(machineName, result);
                        lock (_lock) { _status = "authorized"; _message = ""; }
                        return;
                    }

                    // Only "expired" and "access_denied" end the loop early. Any other
                    // unsuccessful status keeps it polling.
                    if (result.Status == "expired") { lock (_lock) _status = "expired"; return; }
                    if (result.Status == "access_denied") { lock (_lock) _status = "denied"; return; }
                }

                // This point is reached when the deadline passed without a final answer. A
                // cancelled flow keeps the status that Cancel or a newer Start gave it.
                if (!ct.IsCancellationRequested)
                    lock (_lock) _status = "expired";
            }
            catch (OperationCanceledException)
            {
                // Cancellation resets only a "pending" status, so a final state set by another
                // path is kept, and only while this loop's flow is the current one.
                lock (_lock) { if (_status == "pending" && _cts?.Token == ct) _status = "idle"; }
            }
            catch (Exception ex)
            {
                lock (_lock) { _status = "error"; _message = ex.Message; }
                Exceptions.WriteErrorToEventLog("DeviceFlowCoordinator.PollLoop: " + ex.Message);
            }
        }

        private void Persist(string machineName, DeviceTokenResult token)
        {
            // Stored token data is loaded and updated in place, so fields not set here keep their
            // saved values. MachineId takes the local computer name, not the machineName argument.
            var tokenData = TokenStorage.Load() ?? new TokenData();
            tokenData.AccessToken = token.AccessToken ?? "";
            tokenData.RefreshToken = token.RefreshToken ?? "";
            tokenData.MachineId = Environment.MachineName;
            tokenData.ClientKey = token.ClientKey ?? "";
            // A missing expiry falls back to the moment of saving.
            tokenData.ExpiresAt = token.ExpiresAt ?? DateTime.UtcNow;
            tokenData.IsActive = true;
            TokenStorage.Save(tokenData);

            var info = SettingsStorage.SaveSettings(
                "",
                token.AccessToken ?? "",
                0,
                token.ClientKey ?? "",
                machineName,
                "",
                true);
            // The saved settings become the context's ComputerInfo, which GetStatus reads for
            // Registered. This happens before the service is notified of the registration.
            _context.ComputerInfo = info;
            _context.Service?.OnRegistered();
        }

        public DeviceFlowStatusInfo GetStatus()
        {
            lock (_lock)
            {
                return new DeviceFlowStatusInfo
                {
                    Status = _status,
                    Registered = _context.ComputerInfo?.IsActive ?? false,
                    Message = _message
                };
            }
        }

        public void Cancel()
        {
            lock (_lock)
            {
                _cts?.Cancel();
                // Only "pending" goes back to "idle". A final state such as "authorized", "denied"
                // or "error" stays.
                if (_status == "pending") _status = "idle";
            }
        }
    }
}
