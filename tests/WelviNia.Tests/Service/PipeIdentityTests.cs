/*
 * Runs the config app's identity commands through PipeChannels against a running ServiceHost:
 * reading the identification, renaming, clearing saved logins and unregistering. Each step is
 * checked against TokenStorage or the listed items. A second test sends a command name the service
 * does not know straight through a PipeClient and expects the service to refuse it.
 */
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using WelviNia.Tests.Fixtures;
using WelviNia.Web.Client;
using Xunit;

namespace WelviNia.Tests.Service;

/// <summary>The config app's identity commands through PipeChannels against the running service.</summary>
[Collection("SettingsFolder")]
public class PipeIdentityTests
{
	[Fact]
	public void RenameKeepsTheRegistrationClearEmptiesTheStoreUnregisterDeletesTheToken()
	{
		var key = ServiceHost.Register("identity-tests");
		using var host = new ServiceHost();
		var id = PipeChannels.GetComputerIdentificator();
		Assert.Equal(key, id.ClientKey);
		Assert.Equal("identity-tests", id.ClientName);

		// The config app's rename: the name to the API, then RegisterComputer with the key and the new name only.
		PipeChannels.UpdateClientSettings(key, "renamed");
		var renamed = PipeChannels.RegisterComputer(new ComputerInfo { ClientKey = key, ClientName = "renamed" });
		Assert.True(renamed.IsActive);
		// Dropping the cache makes Load read the token again, and the token must keep its access
		// token while holding the new name as MachineId.
		TokenStorage.InvalidateCache();
		Assert.Equal(id.AccessToken, TokenStorage.Load()!.AccessToken);
		Assert.Equal("renamed", TokenStorage.Load()!.MachineId);
		Assert.Equal("renamed", PipeChannels.GetComputerIdentificator().ClientName);

		// This login is saved only so that ClearDatabases has an entry to remove; it is never
		// tested.
		PipeChannels.SaveJobCredentials(new JobCredentialsInfo { Server = "127.0.0.1,1", UserName = "sa", Password = "pw" });
		PipeChannels.ClearDatabases();
		Assert.Empty(PipeChannels.GetJobCredentialsShortItems());

		// Unregistering returns an inactive record and removes the stored token.
		Assert.False(PipeChannels.UnRegisterComputer(key).IsActive);
		Assert.False(TokenStorage.HasToken);
	}

	[Fact]
	public async Task AnUnknownCommandIsRefused()
	{
		using var host = new ServiceHost();
		// With no retries, the refusal surfaces on the first call.
		using var pipe = new PipeClient(retryCount: 0);
		var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => pipe.CallAsync<object>("NoSuchCommand"));
		Assert.Equal("Unknown command: NoSuchCommand", ex.Message);
	}
}
