/*
 * Blocking wrappers that turn each IPC command into one round trip with the service. Every method
 * opens a new PipeClient, sends the command name with an optional JSON payload, waits
 * synchronously for the reply and disposes the client when the using scope ends. Commands cover
 * computer registration, service housekeeping, device-flow sign-in, job credentials and client
 * records. The command strings must match what the server dispatches on. Arguments passed as
 * anonymous objects reach it as JSON properties named exactly as the C# members, such as
 * clientKey.
 */
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Job;
using WelviNia.Defs.Model;

namespace WelviNia.Defs.Communication;

/// <summary>
/// High-level helper methods for each IPC channel.
/// </summary>
public static class PipeChannels
{
    /// <summary>
    /// With 4 retries PipeClient makes up to 5 attempts, each with a 5000 ms connect timeout and a
    /// 2500 ms pause after each failure. A call that keeps failing can therefore block for about 10
    /// s of pauses plus the connect waits before the last exception is thrown.
    /// </summary>
    private static PipeClient CreatePipe() => new(retryCount: 4, retryDelayMs: 2500);

    // ── Identificator ──
    public static ComputerInfo GetComputerIdentificator()
    {
        using var p = CreatePipe();
        // GetAwaiter().GetResult() blocks the caller and rethrows the original exception rather
        // than an AggregateException. PipeClient awaits with ConfigureAwait(false), so its
        // continuations do not need the caller's synchronization context.
        return p.CallAsync<ComputerInfo>("GetComputerIdentificator").GetAwaiter().GetResult();
    }

    public static ComputerInfo RegisterComputer(ComputerInfo info)
    {
        using var p = CreatePipe();
        return p.CallAsync<ComputerInfo>("RegisterComputer", info).GetAwaiter().GetResult();
    }

    public static ComputerInfo UnRegisterComputer(string clientKey)
    {
        using var p = CreatePipe();
        return p.CallAsync<ComputerInfo>("UnRegisterComputer", new { clientKey }).GetAwaiter().GetResult();
    }

    public static ProductVersion GetProductVersion()
    {
        using var p = CreatePipe();
        return p.CallAsync<ProductVersion>("GetProductVersion").GetAwaiter().GetResult();
    }

    // ── Service ──
    public static ComputerInfo CreateUnregistered()
    {
        using var p = CreatePipe();
        return p.CallAsync<ComputerInfo>("CreateUnregistered").GetAwaiter().GetResult();
    }

    public static void ClearDatabases()
    {
        using var p = CreatePipe();
        // Void commands go through CallAsync<object>, so a server-reported failure still surfaces
        // as InvalidOperationException after the retries; any returned data is discarded.
        p.CallAsync("ClearDatabases").GetAwaiter().GetResult();
    }

    // ── Account / DeviceFlow ──
    public static DeviceFlowStartInfo StartDeviceFlow(string machineName)
    {
        using var p = CreatePipe();
        return p.CallAsync<DeviceFlowStartInfo>("StartDeviceFlow", new { machineName }).GetAwaiter().GetResult();
    }

    public static DeviceFlowStatusInfo GetDeviceFlowStatus()
    {
        using var p = CreatePipe();
        return p.CallAsync<DeviceFlowStatusInfo>("GetDeviceFlowStatus").GetAwaiter().GetResult();
    }

    public static void CancelDeviceFlow()
    {
        using var p = CreatePipe();
        p.CallAsync("CancelDeviceFlow").GetAwaiter().GetResult();
    }

    // ── AccountCommunicator ──
    public static JobCredentialsInfo? GetJobCredentials(int id)
    {
        using var p = CreatePipe();
        // When the reply has no Data, CallAsync returns default, which is null here.
        return p.CallAsync<JobCredentialsInfo>("GetJobCredentials", new { id }).GetAwaiter().GetResult();
    }

    public static JobCredentialsInfo SaveJobCredentials(JobCredentialsInfo info)
    {
        using var p = CreatePipe();
        return p.CallAsync<JobCredentialsInfo>("SaveJobCredentials", info).GetAwaiter().GetResult();
    }

    public static JobCredentialsShortInfo[] GetJobCredentialsShortItems()
    {
        using var p = CreatePipe();
        return p.CallAsync<JobCredentialsShortInfo[]>("GetJobCredentialsShortItems").GetAwaiter().GetResult();
    }

    public static JobCredentialsTestResult TestJobCredentials(JobCredentialsInfo info)
    {
        using var p = CreatePipe();
        return p.CallAsync<JobCredentialsTestResult>("TestJobCredentials", info).GetAwaiter().GetResult();
    }

    public static void DeleteJobCredentials(long id)
    {
        using var p = CreatePipe();
        p.CallAsync("DeleteJobCredentials", new { id }).GetAwaiter().GetResult();
    }

    // ── Client ──
    public static ComputerInfo RegisterClient(string agentName, string agentVersion)
    {
        using var p = CreatePipe();
        return p.CallAsync<ComputerInfo>("RegisterClient", new { agentName, agentVersion }).GetAwaiter().GetResult();
    }

    public static void UpdateClient(string clientKey, string agentVersion)
    {
        using var p = CreatePipe();
        p.CallAsync("UpdateClient", new { clientKey, agentVersion }).GetAwaiter().GetResult();
    }

    public static void UpdateClientSettings(string clientKey, string clientName)
    {
        using var p = CreatePipe();
        p.CallAsync("UpdateClientSettings", new { clientKey, clientName }).GetAwaiter().GetResult();
    }

    public static ComputerInfo GetEx(string clientKey)
    {
        using var p = CreatePipe();
        return p.CallAsync<ComputerInfo>("GetEx", new { clientKey }).GetAwaiter().GetResult();
    }

    public static ComputerInfo Get(string clientKey)
    {
        using var p = CreatePipe();
        return p.CallAsync<ComputerInfo>("Get", new { clientKey }).GetAwaiter().GetResult();
    }

    public static void SetIsActive(string clientKey, bool isActive)
    {
        using var p = CreatePipe();
        // isActive is sent as its ToString() text, "True" or "False", not as a JSON boolean.
        p.CallAsync("SetIsActive", new { clientKey, isActive = isActive.ToString() }).GetAwaiter().GetResult();
    }
}
