/*
 * Drives the SQL login commands of PipeChannels against a running ServiceHost and a
 * SqlServerStandIn. Each step is checked against both the local list and the credentials the API
 * holds for the agent. A saved login is listed, read back, tested and deleted, and a wrong
 * password must fail with the server's own login error.
 */
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using WelviNia.Tests.Fixtures;
using WelviNia.Tools.Encryption;
using Xunit;

namespace WelviNia.Tests.Service;

/// <summary>SQL logins kept by the service for the config app, through PipeChannels, the API and SQL Server stand-ins.</summary>
[Collection("SettingsFolder")]
public class PipeCredentialsTests
{
	[Fact]
	public void SavedLoginIsListedReadTestedAndDeletedLocallyAndOnTheApi()
	{
		var key = ServiceHost.Register("credentials-tests");
		using var sql = new SqlServerStandIn();
		using var host = new ServiceHost();
		// The config app sends the password encrypted (CredentialsModel.CreateServiceInstance).
		var saved = PipeChannels.SaveJobCredentials(new JobCredentialsInfo
		{ Server = sql.Server, UserName = sql.User, Password = sql.Password.EncryptString(true, true) });
		// The short item uses the server as its name.
		Assert.Contains(PipeChannels.GetJobCredentialsShortItems(), i => i.Id == saved.CredentialsId && i.Name == sql.Server);
		Assert.Single(host.Api.Agent(key).GetProperty("credentials").EnumerateArray());

		var read = PipeChannels.GetJobCredentials(saved.CredentialsId)!;
		// Reading the login back gives the plain password, not the encrypted form that was sent.
		Assert.Equal(sql.Password, read.Password);
		var test = PipeChannels.TestJobCredentials(read);
		Assert.True(test.IsSuccess, test.ErrorMessage);

		PipeChannels.DeleteJobCredentials(saved.CredentialsId);
		Assert.DoesNotContain(PipeChannels.GetJobCredentialsShortItems(), i => i.Id == saved.CredentialsId);
		// Deleting the login locally also removes it from the API's list for this agent.
		Assert.Empty(host.Api.Agent(key).GetProperty("credentials").EnumerateArray());
	}

	[Fact]
	public void AWrongPasswordFailsTheTestWithTheServersLoginError()
	{
		using var sql = new SqlServerStandIn();
		using var host = new ServiceHost();
		var test = PipeChannels.TestJobCredentials(sql.Credentials("wrong"));
		Assert.False(test.IsSuccess);
		// Only the Login failed part is matched, since the rest of the text comes from the server.
		Assert.Contains("Login failed", test.ErrorMessage);
	}
}
