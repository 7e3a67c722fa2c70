using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelviNia.Defs.Communication;

/// <summary>
/// IPC client that connects to the service-side <see cref="PipeServer"/>.
/// </summary>
public sealed class PipeClient : IDisposable
{
    private NamedPipeClientStream? _pipe;
    private readonly int _retryCount;
    private readonly int _retryDelayMs;

    /// <param name="retryCount">Maximum number of retry attempts (default: 4)</param>
    /// <param name="retryDelayMs">Delay between retries in ms (default: 2500)</param>
    public PipeClient(int retryCount = 4, int retryDelayMs = 2500)
    {
        _retryCount = retryCount;
        _retryDelayMs = retryDelayMs;
    }

    // ── Connect ──

    private async Task<NamedPipeClientStream> ConnectAsync(CancellationToken ct)
    {
        // Reuses a live connection; a dead one is disposed and replaced.
        if (_pipe is { IsConnected: true })
            return _pipe;

        _pipe?.Dispose();
        _pipe = new NamedPipeClientStream(
            ".",
            PipeProtocol.PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // Waits at most 5000 ms for the server to accept.
        await _pipe.ConnectAsync(5000, ct).ConfigureAwait(false);
        return _pipe;
    }

    // ── Send & Receive ──

    /// <summary>
    /// Sends a request and receives a response, with automatic retry.
    /// </summary>
    /// <typeparam name="T">The expected response type</typeparam>
    /// <param name="command">Command name (e.g. "RegisterComputer")</param>
    /// <param name="payload">Optional payload object, serialized as JSON</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Deserialized response</returns>
    public async Task<T?> CallAsync<T>(string command, object? payload = null, CancellationToken ct = default)
    {
        var request = new PipeProtocol.PipeRequest
        {
            Command = command,
            Payload = payload != null ? PipeProtocol.Serialize(payload) : null
        };

        Exception? lastEx = null;

        // Runs retryCount + 1 attempts in total; with the default 4 that is 5.
        for (int attempt = 0; attempt <= _retryCount; attempt++)
        {
            try
            {
                var pipe = await ConnectAsync(ct).ConfigureAwait(false);
                await PipeProtocol.SendRequestAsync(pipe, request, ct).ConfigureAwait(false);
                var response = await PipeProtocol.ReceiveResponseAsync(pipe, ct).ConfigureAwait(false);

                // A null response means the server closed the pipe, so the pipe is dropped before
                // throwing to force a fresh connect.
                if (response == null)
                {
                    ResetPipe();
                    throw new IOException("Pipe connection lost.");
                }

                // Server-side failures are retried as well, since every exception below the last
                // attempt is caught.
                if (!response.Success)
                    throw new InvalidOperationException(response.Error ?? "Unknown IPC error");

                if (response.Data == null)
                    return default;

                return PipeProtocol.Deserialize<T>(response.Data);
            }
            catch (Exception ex) when (attempt < _retryCount)
            {
                lastEx = ex;
                ResetPipe();
                // Cancelling the token during this delay ends the call with a cancellation
                // exception.
                await Task.Delay(_retryDelayMs, ct).ConfigureAwait(false);
            }
        }

        throw lastEx ?? new InvalidOperationException("IPC call failed.");
    }

    /// <summary>
    /// Sends a request that does not return any data (e.g. ClearDatabases).
    /// </summary>
    public async Task CallAsync(string command, object? payload = null, CancellationToken ct = default)
    {
        await CallAsync<object>(command, payload, ct).ConfigureAwait(false);
    }

    // ── Helpers ──

    private void ResetPipe()
    {
        // Dispose errors are swallowed so cleanup never masks the original failure.
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
    }

    public void Dispose() => ResetPipe();
}
