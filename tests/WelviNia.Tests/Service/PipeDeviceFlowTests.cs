/*
 * Walks through the device sign-in of PipeChannels against a running ServiceHost whose API can
 * approve or deny a user code. Each test first deletes the stored token, so the service starts
 * unregistered. It then polls GetDeviceFlowStatus through WaitWhilePending until the status leaves
 * pending. An approval must register the service under the typed name and store the new key, while
 * a denial leaves the service unregistered.
 */
using System.Net.Http.Json;
using WelviNia.Defs.Communication;
using WelviNia.Defs.AccountContent;
using WelviNia.Tests.Fixtures;
using WelviNia.Web.Client;
using Xunit;

namespace WelviNia.Tests.Service;

/// <summary>Device sign-in as the config app drives it: StartDeviceFlow, approval in the browser, GetDeviceFlowStatus.</summary>
[Collection("SettingsFolder")]
public class PipeDeviceFlowTests
{
	[Fact]
	public void ApprovedSignInRegistersTheRunningServiceUnderTheTypedName()
	{
		TokenStorage.Delete();
		using var host = new ServiceHost();
		var start = PipeChannels.StartDeviceFlow("typed-name");
		Assert.True(start.Success);
		// ApproveDevice returns the key the API assigned to the approved device.
		var key = host.Api.ApproveDevice(start.UserCode);

		var status = WaitWhilePending();
		Assert.Equal("authorized", status.Status);
		Assert.True(status.Registered);
		var id = PipeChannels.GetComputerIdentificator();
		Assert.Equal(key, id.ClientKey);
		Assert.Equal("typed-name", id.ClientName);
		// The cache is dropped, so Load reads the stored token again and not a copy held in
		// memory.
		TokenStorage.InvalidateCache();
		Assert.Equal(key, TokenStorage.Load()!.ClientKey);
		// Online without a restart: marked online and connected to the hub.
		var agent = host.Api.Agent(key);
		Assert.True(agent.GetProperty("agent").GetProperty("online").GetBoolean());
		Assert.True(agent.GetProperty("hubConnected").GetBoolean());
	}

	[Fact]
	public void DeniedSignInEndsDeniedAndCancelReturnsToIdle()
	{
		TokenStorage.Delete();
		using var host = new ServiceHost();
		var start = PipeChannels.StartDeviceFlow("");
		// The denial is posted straight to the approve endpoint with deny set to true.
		host.Api.Http.PostAsJsonAsync("portal/device/approve", new { userCode = start.UserCode, deny = true })
			.GetAwaiter().GetResult().EnsureSuccessStatusCode();
		var status = WaitWhilePending();
		Assert.Equal("denied", status.Status);
		Assert.False(status.Registered);
		Assert.True(PipeChannels.GetComputerIdentificator().IsUnregistered);

		PipeChannels.StartDeviceFlow("again");
		// Starting over cancels the earlier poll loop, which leaves the new flow pending.
		PipeChannels.StartDeviceFlow("again");
		// A short pause, so that any status change from the earlier loop would show before the
		// check.
		Thread.Sleep(500);
		Assert.Equal("pending", PipeChannels.GetDeviceFlowStatus().Status);
		PipeChannels.CancelDeviceFlow();
		Assert.Equal("idle", PipeChannels.GetDeviceFlowStatus().Status);
	}

	private static DeviceFlowStatusInfo WaitWhilePending()
	{
		// Returns the status after 20 seconds even if it is still pending, so the caller's asserts
		// report it and the test does not hang.
		var deadline = DateTime.UtcNow.AddSeconds(20);
		DeviceFlowStatusInfo status;
		while ((status = PipeChannels.GetDeviceFlowStatus()).Status == "pending" && DateTime.UtcNow < deadline)
			Thread.Sleep(200);
		return status;
	}
}
