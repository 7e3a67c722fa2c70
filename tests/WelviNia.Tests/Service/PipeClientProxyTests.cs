/*
 * Calls the PipeChannels proxies against a running ServiceHost and checks that each value reaches
 * the agent record on the API. It also checks that the values come back through Get, GetEx and
 * RegisterClient.
 */
using WelviNia.Defs.Communication;
using WelviNia.Tests.Fixtures;
using Xunit;

namespace WelviNia.Tests.Service;

/// <summary>The client proxies through PipeChannels and the running service to the API.</summary>
[Collection("SettingsFolder")]
public class PipeClientProxyTests
{
	[Fact]
	public void ProxiesReachTheApiWithTheirValues()
	{
		var key = ServiceHost.Register("proxy-tests");
		using var host = new ServiceHost();
		PipeChannels.UpdateClientSettings(key, "proxy-renamed");
		PipeChannels.UpdateClient(key, "9.8.7");
		PipeChannels.SetIsActive(key, false);
		// The agent is read right after the three calls without any wait, so each proxy call must
		// have reached the API before it returned.
		var agent = host.Api.Agent(key).GetProperty("agent");
		Assert.Equal("proxy-renamed", agent.GetProperty("clientName").GetString());
		Assert.Equal("9.8.7", agent.GetProperty("clientVersion").GetString());
		Assert.False(agent.GetProperty("isActive").GetBoolean());

		Assert.Equal("proxy-renamed", PipeChannels.Get(key).ClientName);
		Assert.Equal(key, PipeChannels.GetEx(key).ClientKey);
		// RegisterClient on a service that is already registered keeps the same key and only
		// changes the name the API holds.
		var registered = PipeChannels.RegisterClient("proxy-agent", "1.2.3");
		Assert.Equal(key, registered.ClientKey);
		Assert.Equal("proxy-agent", host.Api.Agent(key).GetProperty("agent").GetProperty("clientName").GetString());
	}
}
