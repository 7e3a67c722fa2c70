/*
 * Keeps one SignalR connection from this agent to the server hub. The constructor sets up the hub
 * URL, the token lookup, the reconnect delays and the event handlers. ConnectAsync must then be
 * called to start the connection, register the agent under its client key and begin a 30-second
 * heartbeat. Commands from the server arrive through ReceiveCommand, are passed to
 * OnCommandReceived and are then confirmed, and every change of connection state is raised through
 * OnConnectionChanged. Outgoing progress and generic messages are dropped while the connection is
 * down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace WelviNia.Service.Connection
{
    /// <summary>
    /// SignalR hub bağlantı yönetimi - servis içindeki merkezi bağlantı noktası.
    /// </summary>
    public class HubConnectionService : IAsyncDisposable
    {
        private readonly HubConnection _connection;
        private readonly string _clientKey;
        private readonly ILogger? _logger;
        /// <summary>
        /// Belongs to the heartbeat started by ConnectAsync. StopHeartbeat cancels it, disposes it
        /// and clears this field.
        /// </summary>
        private CancellationTokenSource? _heartbeatCts;
        private Task? _heartbeatTask;
        private readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(30);

        public event Func<string, string, long, Task>? OnCommandReceived;
        public event Action<bool>? OnConnectionChanged;

        public bool IsConnected => _connection.State == HubConnectionState.Connected;

        public HubConnectionService(string apiBaseUrl, string clientKey, ILogger? logger = null)
        {
            _clientKey = clientKey;
            _logger = logger;

            var hubUrl = apiBaseUrl.TrimEnd('/') + "/welviNiaUA";

            _connection = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    // The token is read from storage each time the client asks for one. A token
                    // renewed on disk is therefore used on the next connect or reconnect without
                    // rebuilding the connection.
                    options.AccessTokenProvider = () => 
                        Task.FromResult(Web.Client.TokenStorage.Load()?.AccessToken);
                })
                .WithAutomaticReconnect(new[] 
                { 
                    TimeSpan.Zero, 
                    TimeSpan.FromSeconds(2), 
                    TimeSpan.FromSeconds(5), 
                    TimeSpan.FromSeconds(10), 
                    TimeSpan.FromSeconds(30) 
                })
                .Build();

            // Server'dan gelen komutları dinle
            _connection.On<string, string, long>("ReceiveCommand", async (messageType, data, messageId) =>
            {
                _logger?.LogInformation("SignalR command received: Type={Type}, Id={Id}", messageType, messageId);
                
                // If several handlers are attached, invoking the event awaits only the Task of the
                // last one. The message is confirmed after the handler completes and only for an
                // id above zero. If the handler throws, no confirmation is sent.
                if (OnCommandReceived != null)
                    await OnCommandReceived(messageType, data, messageId);

                // Mesajı onayla
                if (messageId > 0)
                    await _connection.InvokeAsync("ConfirmMessage", _clientKey, messageId);
            });

            _connection.Reconnecting += error =>
            {
                _logger?.LogWarning("SignalR reconnecting: {Error}", error?.Message);
                // Disconnected is reported as soon as reconnecting begins, while the retries are
                // still running.
                OnConnectionChanged?.Invoke(false);
                return Task.CompletedTask;
            };

            _connection.Reconnected += async connectionId =>
            {
                _logger?.LogInformation("SignalR reconnected: {ConnectionId}", connectionId);
                OnConnectionChanged?.Invoke(true);
                // A reconnect gets a new connection id, so the agent registers again.
                // OnConnectionChanged(true) is raised before that registration completes.
                await _connection.InvokeAsync("RegisterAgent", _clientKey);
            };

            _connection.Closed += error =>
            {
                _logger?.LogWarning("SignalR closed: {Error}", error?.Message);
                OnConnectionChanged?.Invoke(false);
                return Task.CompletedTask;
            };
        }

        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The start must finish before the hub can be invoked. A failure in either step is
                // logged and rethrown, and then neither the event nor the heartbeat starts.
                await _connection.StartAsync(cancellationToken);
                await _connection.InvokeAsync("RegisterAgent", _clientKey, cancellationToken);
                
                _logger?.LogInformation("SignalR connected and agent registered: {ClientKey}", _clientKey);
                OnConnectionChanged?.Invoke(true);

                StartHeartbeat();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "SignalR connection failed");
                throw;
            }
        }

        /// <summary>
        /// Backup progress'i server'a bildir
        /// </summary>
        public async Task ReportProgressAsync(long backupId, long objectId, int percentage, string? latestProcess)
        {
            // Calls made while disconnected return without sending or raising an error, so
            // progress reported during an outage is lost rather than queued.
            if (!IsConnected) return;

            await _connection.InvokeAsync("ReportProgress", 
                _clientKey, 
                backupId, 
                objectId, 
                percentage, 
                latestProcess);
        }

        /// <summary>
        /// Server'a generic mesaj gönder
        /// </summary>
        public async Task SendToServerAsync(string messageType, string data)
        {
            if (!IsConnected) return;
            await _connection.InvokeAsync("SendCommand", _clientKey, messageType, data);
        }

        public async Task DisconnectAsync()
        {
            // The heartbeat is stopped before the connection. StopAsync is skipped when the
            // connection is already disconnected.
            StopHeartbeat();
            if (_connection.State != HubConnectionState.Disconnected)
            {
                await _connection.StopAsync();
            }
        }

        private void StartHeartbeat()
        {
            _heartbeatCts = new CancellationTokenSource();
            _heartbeatTask = Task.Run(async () =>
            {
                // Each round waits 30 seconds first and then sends Heartbeat only while connected.
                // A failed send is logged and the loop continues.
                while (!_heartbeatCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(_heartbeatInterval, _heartbeatCts.Token);
                        if (IsConnected)
                        {
                            await _connection.InvokeAsync("Heartbeat", _clientKey, _heartbeatCts.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling the wait or the send ends the loop.
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(ex, "Heartbeat failed");
                    }
                }
            }, _heartbeatCts.Token);
        }

        private void StopHeartbeat()
        {
            // The source is disposed and the field cleared, so a later ConnectAsync creates a
            // fresh one.
            _heartbeatCts?.Cancel();
            _heartbeatCts?.Dispose();
            _heartbeatCts = null;
        }

        public async ValueTask DisposeAsync()
        {
            // The heartbeat is stopped before the connection is disposed.
            StopHeartbeat();
            await _connection.DisposeAsync();
        }
    }
}
