using Newtonsoft.Json;
using WelviNia.Context.Data;
using Newtonsoft.Json.Linq;
using WelviNia.Defs.Messasges.Data.Destination;
using WelviNia.Destination.FtpImpl;
using WelviNia.Messages.Client.Core;
using WelviNia.Tests.Fixtures;
using WelviNia.Tools.Encryption;
using Xunit;

namespace WelviNia.Tests.Handling;

[Collection("SettingsFolder")]
public class DestinationActionsTests
{
	const string Key = "destinations-test";

	static JObject Send(int type, object data) => HubMessage.Send(Key, type, data);

	[Fact]
	public void DestinationIsSavedTestedOverFtpAndDeleted()
	{
		var api = ApiStandIn.Shared;
		using var ftp = new FtpServer();
		// The FTP password goes into TestFtp encrypted, since the destination settings carry it
		// that way.
		var settings = new TestFtp { Host = ftp.Host, Port = ftp.Port, UserName = ftp.User, Password = CryptographyExt.EncryptString(ftp.Password, true, false) };

		var saved = Send(DataMessageType.SaveDestination, new DestinationDataInfo { DestinationName = "offsite", DestinationType = 2, DestinationSettings = JsonConvert.SerializeObject(settings) });
		Assert.True((bool)saved["IsSuccess"], saved.ToString());
		var stored = new DestinationDatabaseHandler().GetDestinationInfo("offsite");
		Assert.Equal(2, stored.DestinationType);
		Assert.Contains(api.Agent(Key).GetProperty("destinations").EnumerateArray(),
			d => d.GetProperty("detail")[0].GetProperty("destinationId").GetInt32() == stored.DestinationId);

		var tested = Send(DataMessageType.TestDestination, settings);
		Assert.True((bool)tested["IsSuccess"], tested.ToString());
		// Testing a destination leaves no files behind in the FTP root.
		Assert.Empty(Directory.GetFiles(ftp.Root));

		settings.Password = CryptographyExt.EncryptString("wrong", true, false);
		var refused = Send(DataMessageType.TestDestination, settings);
		Assert.False((bool)refused["IsSuccess"]);
		// The server refuses the wrong login with a 530 reply, and that code appears in the
		// returned error message.
		Assert.Contains("530", (string)refused["Error"]["Message"]);

		// 9 is a test value that the last assert looks for in the API's deletedDestinations
		// record.
		Assert.True((bool)Send(DataMessageType.DeleteDestination, new { DestinationID = stored.DestinationId, JobDestinationId = 9 })["IsSuccess"]);
		Assert.Null(new DestinationDatabaseHandler().GetDestinationShortInfoExt("offsite"));
		Assert.Contains(api.Agent(Key).GetProperty("deletedDestinations").EnumerateArray(),
			d => d.GetProperty("detail").GetProperty("jobDestinationId").GetInt64() == 9);
	}
}
