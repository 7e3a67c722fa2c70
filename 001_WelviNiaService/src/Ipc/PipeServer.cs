/*
 * Runs a named-pipe server that accepts many local clients at once, reads request envelopes
 * through PipeProtocol, maps each command name to a handler and writes back a response envelope.
 * Start launches a background listen loop. Each accepted connection gets its own task, which
 * serves requests until the client disconnects, a null request arrives or the shared cancellation
 * token fires. Handlers read and replace the ComputerInfo held in the shared ServiceContext, pass
 * job credentials to its JobCredentialsService, drive one DeviceFlowCoordinator or create a
 * short-lived API client per call. StopAsync cancels the loop and waits for it to end.
 */
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using WelviNia.Service.Connection;
using WelviNia.Service.Context;
using WelviNia.Service.Storage;
using WelviNia.Web.Client;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace WelviNia.Service.Ipc;

/// <summary>
/// NamedPipeServerStream tabanlı IPC sunucusu.
/// JSON envelope protokolü ile gerçekleştirilir.
/// </summary>
internal sealed class PipeServer
{
    private readonly ServiceContext _context;
    /// <summary>
    /// Created once in the constructor, so a device flow started by one client can be polled or
    /// cancelled by another.
    /// </summary>
    private readonly DeviceFlowCoordinator _deviceFlow;

    /// <summary>
    /// Null until Start and again after StopAsync; its token is passed to the listen loop and to
    /// every client task.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _listenerTask;

    public PipeServer(ServiceContext context)
    {
        _context = context;
        _deviceFlow = new DeviceFlowCoordinator(context);
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _listenerTask = Task.Run(() => ListenLoop(_cts.Token));
    }

    /// <summary>
    /// Cancels first so that WaitForConnectionAsync and pending client reads stop, then awaits the
    /// listener, swallowing only OperationCanceledException. Client tasks are not awaited. Does
    /// nothing when the server was never started.
    /// </summary>
    public async Task StopAsync()
    {
        if (_cts != null)
        {
            await _cts.CancelAsync();
            try { if (_listenerTask != null) await _listenerTask; } catch (OperationCanceledException) { }
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Creates a fresh server instance on each pass, so another client can connect while earlier
    /// ones are still being served; MaxAllowedServerInstances lets those instances exist side by
    /// side.
    /// </summary>
    private async Task ListenLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // Grants read and write to any authenticated user, so processes of signed-in users
                // can connect to this pipe.
                var security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    PipeAccessRights.ReadWrite,
                    AccessControlType.Allow));

                // Byte-mode stream with asynchronous I/O; the two zeros are the inbound and
                // outbound buffer sizes.
                pipe = NamedPipeServerStreamAcl.Create(
                    "WelviNia_IPC",
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0, 0,
                    security);

                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // Ownership moves to the client task. Clearing pipe keeps the finally block from
                // disposing a connected stream.
                var clientPipe = pipe;
                pipe = null;
                // Not awaited, so the loop goes straight back to listening. CancellationToken.None
                // makes sure the delegate still runs if cancellation has just been requested, so
                // HandleClientAsync still disposes the pipe.
                _ = Task.Run(() => HandleClientAsync(clientPipe, ct), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, such as failing to create the pipe, is logged and retried
                // after one second. The delay keeps a lasting error from spinning the loop, and
                // cancellation during the delay ends the loop.
                Exceptions.WriteErrorToEventLog("PipeServer listen error: " + ex.Message);
                try
                {
                    await Task.Delay(1_000, ct).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
            finally
            {
                // Disposes only an instance that never got a client or failed before it was handed
                // over.
                pipe?.Dispose();
            }
        }
    }

    /// <summary>
    /// Requests are handled strictly in turn: each response is written before the next request is
    /// read.
    /// </summary>
    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            while (pipe.IsConnected && !ct.IsCancellationRequested)
            {
                var request = await PipeProtocol.ReceiveRequestAsync(pipe, ct).ConfigureAwait(false);
                // A null request from PipeProtocol ends this session.
                if (request == null)
                    break;

                var response = await DispatchAsync(request, ct).ConfigureAwait(false);
                await PipeProtocol.SendResponseAsync(pipe, response, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation exits quietly. Other errors end only this client's session and are
            // logged, while the listener and other clients keep running.
            Exceptions.WriteErrorToEventLog("PipeServer client error: " + ex.Message);
        }
        finally
        {
            // The handler owns the stream, so it is disposed on every exit path.
            pipe.Dispose();
        }
    }

    /// <summary>
    /// Every outcome becomes a response. A handler's result is serialized into Data, and a null
    /// result leaves Data null. Any exception, including an unknown command, becomes Success false
    /// with the message in Error, so a bad request does not drop the connection.
    /// </summary>
    private async Task<PipeProtocol.PipeResponse> DispatchAsync(PipeProtocol.PipeRequest request, CancellationToken ct)
    {
        try
        {
            // Command names are matched exactly. GetComputerIdentificator returns the stored
            // ComputerInfo, or, when there is none, an inactive placeholder named after this
            // machine that is not stored. Async handlers are awaited before the result is
            // serialized.
            object? result = request.Command switch
            {
                "GetComputerIdentificator"  => _context.ComputerInfo ?? new ComputerInfo
                {
                    ClientName = Environment.MachineName,
                    IsActive = false
                },
                "RegisterComputer"          => HandleRegisterComputer(request.Payload),
                "UnRegisterComputer"        => HandleUnRegisterComputer(request.Payload),
                "GetProductVersion"         => ConfigService.GetStaticProductVersion(),
                "CreateUnregistered"        => HandleCreateUnregistered(),
                "ClearDatabases"            => HandleClearDatabases(),
                "StartDeviceFlow"           => HandleStartDeviceFlow(request.Payload),
                "GetDeviceFlowStatus"       => _deviceFlow.GetStatus(),
                "CancelDeviceFlow"          => HandleCancelDeviceFlow(),
                "GetJobCredentials"         => HandleGetJobCredentials(request.Payload),
                "SaveJobCredentials"        => HandleSaveJobCredentials(request.Payload),
                "GetJobCredentialsShortItems" => HandleGetJobCredentialsShortItems(),
                "TestJobCredentials"        => HandleTestJobCredentials(request.Payload),
                "DeleteJobCredentials"      => HandleDeleteJobCredentials(request.Payload),
                "RegisterClient"            => await HandleRegisterClientAsync(request.Payload),
                "UpdateClient"              => await HandleUpdateClientAsync(request.Payload),
                "UpdateClientSettings"      => await HandleUpdateClientSettingsAsync(request.Payload),
                "GetEx"                     => await HandleGetExAsync(request.Payload),
                "Get"                       => await HandleGetAsync(request.Payload),
                "SetIsActive"               => await HandleSetIsActiveAsync(request.Payload),
                _                           => throw new InvalidOperationException($"Unknown command: {request.Command}")
            };

            return new PipeProtocol.PipeResponse { Success = true, Data = result != null ? PipeProtocol.Serialize(result) : null };
        }
        catch (Exception ex)
        {
            return new PipeProtocol.PipeResponse { Success = false, Error = ex.Message };
        }
    }

    /// <param name="payload">JSON serialized <see cref="ComputerInfo"/> object</param>
    private ComputerInfo? HandleRegisterComputer(string? payload)
    {
        // A null payload, or one that deserializes to null, gives a null result, which
        // DispatchAsync reports as success with no data.
        if (payload == null)
            return null;

        var info = PipeProtocol.Deserialize<ComputerInfo>(payload);
        if (info == null)
            return null;

        // The info returned by SaveSettings replaces the in-memory ComputerInfo, so later commands
        // see it. IsActive falls back to the current value and then to false; for example, a
        // payload with no isActive while the stored info is active saves true.
        info = SettingsStorage.SaveSettings(
            info.AccountName,
            info.AccessToken,
            info.ClientId,
            info.ClientKey,
            info.ClientName,
            info.ClientVersion,
            info.IsActive ?? _context.ComputerInfo?.IsActive ?? false,
            info.WorkingDir,
            null);
        _context.ComputerInfo = info;
        return info;
    }

    /// <param name="payload">JSON serialized request object</param>
    private ComputerInfo? HandleUnRegisterComputer(string? payload)
    {
        if (payload == null)
            return null;

        // Payload is an object with a clientKey entry. A missing key throws KeyNotFoundException,
        // which the dispatcher turns into an error response.
        var clientKey = PipeProtocol.Deserialize<Dictionary<string, string>>(payload)?["clientKey"];
        // Only a matching key deactivates the in-memory info and deletes stored tokens; otherwise
        // nothing changes and the current info is returned as it is.
        if (_context.ComputerInfo?.ClientKey == clientKey)
        {
            _context.ComputerInfo!.IsActive = false;
            TokenStorage.Delete();
        }

        return _context.ComputerInfo;
    }

    /// <param name="payload">Optional JSON object with a <c>machineName</c> entry.</param>
    private DeviceFlowStartInfo? HandleStartDeviceFlow(string? payload)
    {
        // Defaults to this machine's name; a missing or blank machineName entry keeps the default.
        var machine = Environment.MachineName;
        if (payload != null)
        {
            var dict = PipeProtocol.Deserialize<Dictionary<string, string>>(payload);
            if (dict != null && dict.TryGetValue("machineName", out var m) && !string.IsNullOrWhiteSpace(m))
                machine = m;
        }

        return _deviceFlow.Start(machine);
    }

    /// <summary>
    /// Returns null so that the response carries no data.
    /// </summary>
    private object? HandleCancelDeviceFlow()
    {
        _deviceFlow.Cancel();
        return null;
    }

    /// <summary>
    /// Replaces the in-memory info with an inactive one named after this machine; nothing is saved
    /// here.
    /// </summary>
    private ComputerInfo HandleCreateUnregistered()
    {
        var info = new ComputerInfo
        {
            ClientName = Environment.MachineName,
            IsActive = false
        };
        _context.ComputerInfo = info;
        return info;
    }

    private object? HandleClearDatabases()
    {
        // A new ConfigService is built over the shared context on each call.
        new ConfigService(_context).ClearDatabases();
        return null;
    }

    private object? HandleGetJobCredentials(string? payload)
    {
        if (payload == null)
            return null;

        // Payload is an object with an integer id. A null deserialization passes id 0, and a
        // missing key throws. When the context has no JobCredentialsService, the result is null.
        var request = PipeProtocol.Deserialize<Dictionary<string, int>>(payload);
        return _context.JobCredentialsService?.GetJobCredentials(request?["id"] ?? 0);
    }

    /// <param name="payload">JSON serialized <see cref="JobCredentialsInfo"/> object</param>
    private object? HandleSaveJobCredentials(string? payload)
    {
        if (payload == null)
            return null;

        var args = PipeProtocol.Deserialize<JobCredentialsInfo>(payload);
        // Returns whatever SaveJobCredentials yields, or null when no credentials service is set.
        return _context.JobCredentialsService?.SaveJobCredentials(args);
    }

    private object? HandleGetJobCredentialsShortItems()
    {
        return _context.JobCredentialsService?.GetJobCredentialsShortItems();
    }

    /// <param name="payload">JSON serialized <see cref="JobCredentialsInfo"/> object</param>
    private object? HandleTestJobCredentials(string? payload)
    {
        if (payload == null)
            return null;

        var args = PipeProtocol.Deserialize<JobCredentialsInfo>(payload);
        return _context.JobCredentialsService?.TestJobCredentials(args);
    }

    /// <param name="payload">JSON serialized pipe request object</param>
    private object? HandleDeleteJobCredentials(string? payload)
    {
        if (payload == null)
            return null;

        // The id is read as a long here, while GetJobCredentials reads an int. A null
        // deserialization passes 0.
        var args = PipeProtocol.Deserialize<Dictionary<string, long>>(payload);
        _context.JobCredentialsService?.DeleteJobCredentialsInfo(args?["id"] ?? 0);
        return null;
    }

    /// <param name="payload">JSON serialized request object</param>
    private async Task<object?> HandleRegisterClientAsync(string? payload)
    {
        if (payload == null)
            return null;
        var request = PipeProtocol.Deserialize<Dictionary<string, string>>(payload);
        if (request == null)
            return null;
        
        // Each API command creates its own client from ApiClientFactory and disposes it when the
        // handler returns. Both agentName and agentVersion are required; a missing one throws
        // KeyNotFoundException.
        using var api = ApiClientFactory.Create();
        return await api.RegisterClientAsync(request["agentName"], request["agentVersion"]);
    }

    /// <param name="payload">JSON serialized request object</param>
    private async Task<object?> HandleUpdateClientAsync(string? payload)
    {
        if (payload == null)
            return null;
        var request = PipeProtocol.Deserialize<Dictionary<string, string>>(payload);
        if (request == null)
            return null;
        
        using var api = ApiClientFactory.Create();
        // Requires clientKey and agentVersion; returns no data.
        await api.UpdateClientVersionAsync(request["clientKey"], request["agentVersion"]);
        return null;
    }
    /// <param name="payload">JSON serialized request object</param>
    private async Task<object?> HandleUpdateClientSettingsAsync(string? payload)
    {
        if (payload == null)
            return null;
        var request = PipeProtocol.Deserialize<Dictionary<string, string>>(payload);
        if (request == null)
            return null;
        
        using var api = ApiClientFactory.Create();
        // Requires clientKey and clientName; returns no data.
        await api.UpdateClientNameAsync(request["clientKey"], request["clientName"]);
        return null;
    }

    /// <param name="payload">JSON serialized request object</param>
    private async Task<object?> HandleGetExAsync(string? payload)
    {
        if (payload == null)
            return null;
        var request = PipeProtocol.Deserialize<Dictionary<string, string>>(payload);
        if (request == null)
            return null;

        using var api = ApiClientFactory.Create();
        // GetValueOrDefault passes null when clientKey is absent instead of throwing.
        return await api.GetComputerExAsync(request.GetValueOrDefault("clientKey"));
    }
    /// <param name="payload">JSON serialized request object</param>
    private async Task<object?> HandleGetAsync(string? payload)
    {
        if (payload == null)
            return null;
        var request = PipeProtocol.Deserialize<Dictionary<string, string>>(payload);
        if (request == null)
            return null;

        using var api = ApiClientFactory.Create();
        // As in GetEx, an absent clientKey is passed on as null.
        return await api.GetComputerAsync(request.GetValueOrDefault("clientKey"));
    }

    /// <param name="payload">JSON serialized request object</param>
    private async Task<object?> HandleSetIsActiveAsync(string? payload)
    {
        if (payload == null)
            return null;
        var request = PipeProtocol.Deserialize<Dictionary<string, string>>(payload);
        if (request == null)
            return null;

        using var api = ApiClientFactory.Create();
        // isActive must be text that bool.Parse accepts, such as "true" or "False". Anything else
        // throws FormatException and becomes an error response.
        await api.SetIsActiveAsync(request["clientKey"], bool.Parse(request["isActive"]));
        return null;
    }
}
