using Newtonsoft.Json.Linq;
using WelviNia.Defs.Messasges.Data.Environment;
using WelviNia.Messages.Client.Core;
using WelviNia.Tests.Fixtures;
using WelviNia.Web.Client;
using Xunit;

namespace WelviNia.Tests.Handling;

[Collection("SettingsFolder")]
public class EnvironmentActionsTests
{
	const string Key = "environment-test";

	static JObject Send(int type, object data) => HubMessage.Send(Key, type, data);

	[Fact]
	public void DatabasesAreListedAndWorkingDirectoryIsTested()
	{
		_ = ApiStandIn.Shared;
		using var sql = new SqlServerStandIn();
		sql.CreateDatabase("sales", "rows");
		int id = sql.SaveCredentials();

		var environment = Send(DataMessageType.RequestEnvironment, new ResponseEnvironmentDataInfo { CredentialsId = id, IncludeDatabases = true });
		var databases = environment["SqlServersInfo"][sql.Server].Select(d => (string)d["Name"]).ToList();
		Assert.Contains("sales", databases);
		Assert.Contains("master", databases);

		// A passing test stores the working directory in the machine-wide settings: put them back after.
		TokenStorage.InvalidateCache();
		var stored = TokenStorage.Load();
		var workDir = Directory.CreateTempSubdirectory("welvinia-workdir-").FullName;
		try
		{
			var tested = Send(DataMessageType.TestWorkingDirectory, new WorkingDirTestDataInfo { JobCredentialsId = id, Path = workDir });
			Assert.True((bool)tested["IsSuccess"], tested.ToString());
			// A relative path fails the working directory test.
			Assert.False((bool)Send(DataMessageType.TestWorkingDirectory, new WorkingDirTestDataInfo { JobCredentialsId = id, Path = "relative/dir" })["IsSuccess"]);
		}
		finally
		{
			if (stored == null) TokenStorage.Delete(); else TokenStorage.Save(stored);
			Directory.Delete(workDir, true);
		}
	}
}
