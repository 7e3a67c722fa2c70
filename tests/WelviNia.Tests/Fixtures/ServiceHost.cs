using System.ServiceProcess;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Communication;
using WelviNia.Provider.Business;
using WelviNia.Service;
using WelviNia.Web.Client;

namespace WelviNia.Tests.Fixtures;

/// <summary>
/// The service running in this process the way Main runs it: ServiceBase.Run(new WelviNiaService()) on its own
/// thread (the ServiceBase stand-in calls OnStart), pointed at <see cref="ApiStandIn.Shared"/>. The constructor
/// returns once the service is started and its pipe answers; Dispose stops it (OnStop) and ends Run.
/// Tests that use it join [Collection("SettingsFolder")]; without that it uses a temporary settings folder.
/// The token file is machine-wide: set it up (TokenStorage.Save/Delete) before creating the host.
/// </summary>
internal sealed class ServiceHost : IDisposable
{
	private readonly Thread _thread;

	public WelviNiaService Service { get; } = new();
	public ApiStandIn Api { get; } = ApiStandIn.Shared;

	public ServiceHost()
	{
		if (Environment.GetEnvironmentVariable(EnvironmentInfoBase.SettingsPathVariable) == null)
			Environment.SetEnvironmentVariable(EnvironmentInfoBase.SettingsPathVariable,
				Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvinia-tests-" + Guid.NewGuid().ToString("N"))).FullName);
		// The service blocks pool threads (workers that sleep, sync-over-async calls); without spare threads
		// each pipe call waits for the pool to grow.
		ThreadPool.SetMinThreads(64, 64);
		_thread = new Thread(() => ServiceBase.Run(Service)) { IsBackground = true, Name = "ServiceHost" };
		_thread.Start();
		var deadline = DateTime.UtcNow.AddSeconds(30);
		while (!Service.IsStarted)
		{
			if (DateTime.UtcNow > deadline) throw new TimeoutException("The service did not start.");
			Thread.Sleep(50);
		}
		using var pipe = new PipeClient(retryCount: 20, retryDelayMs: 100);
		pipe.CallAsync<ComputerInfo>("GetComputerIdentificator").GetAwaiter().GetResult();
	}

	/// <summary>
	/// Signs this machine in at <see cref="ApiStandIn.Shared"/> (device code asked, approved, exchanged for a token)
	/// and stores the token file as a device sign-in does; call it before creating the host. Returns the clientKey.
	/// </summary>
	public static string Register(string machineName = "service-tests")
	{
		var api = ApiStandIn.Shared;
		using var client = new DeviceFlowClient();
		var code = client.RequestDeviceCodeAsync(machineName).GetAwaiter().GetResult()!;
		api.ApproveDevice(code.UserCode);
		var token = client.PollTokenAsync(code.DeviceCode).GetAwaiter().GetResult()!;
		TokenStorage.Save(new TokenData
		{
			AccessToken = token.AccessToken!, RefreshToken = token.RefreshToken!, ClientKey = token.ClientKey!,
			MachineId = machineName, ExpiresAt = token.ExpiresAt ?? DateTime.UtcNow, IsActive = true
		});
		return token.ClientKey!;
	}

	/// <summary>Stops the service as the control manager does (OnStop) and waits for Run to end.</summary>
	public void Dispose()
	{
		Service.Stop();
		_thread.Join(TimeSpan.FromSeconds(30));
	}
}
