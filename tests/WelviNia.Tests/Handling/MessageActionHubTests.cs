using Newtonsoft.Json.Linq;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Messasges.Data.Common;
using WelviNia.Messages.Client.Core;
using WelviNia.Service;
using WelviNia.Service.Connection;
using WelviNia.Service.Context;
using WelviNia.Service.Handling;
using WelviNia.Service.Handling.Messages;
using WelviNia.Service.Job;
using WelviNia.Service.Scheduler;
using WelviNia.Tests.Fixtures;
using Xunit;

namespace WelviNia.Tests.Handling;

[Collection("SettingsFolder")]
public class MessageActionHubTests
{
	static readonly ServiceContext Context = new(new WelviNiaService(), new ComputerInfo { ClientKey = "hub-test" });

	static JObject Invoke(int type, string data) =>
		JObject.Parse(MessageActionHub.InvokeAction(new DataMessage { MessageType = type, Data = data, ClientKey = "hub-test" }, Context));

	static string ErrorMessage(JObject result) => (string)(result["Error"] as JObject)?["Message"];

	public static TheoryData<int> MessageTypes()
	{
		var types = new TheoryData<int>();
		foreach (var field in typeof(DataMessageType).GetFields())
			if ((int)field.GetRawConstantValue() != DataMessageType.None) types.Add((int)field.GetRawConstantValue());
		return types;
	}

	[Theory]
	[MemberData(nameof(MessageTypes))]
	public void EveryMessageTypeReachesItsHandler(int type)
	{
		_ = ApiStandIn.Shared;
		var result = Invoke(type, "{}");
		Assert.DoesNotContain("Unknown message type", ErrorMessage(result) ?? "");
	}

	[Fact]
	public void UnknownTypeAndThrowingHandlerGiveFailedResults()
	{
		var unknown = DataActionResult.CreateInstance(MessageActionHub.InvokeAction(new DataMessage { MessageType = 999, Data = "{}" }, Context));
		Assert.False(unknown.IsSuccess);
		Assert.Equal(999, unknown.MessageType);
		Assert.Contains("Unknown message type", unknown.Error.Message);

		var throwing = Invoke(DataMessageType.DeleteDestination, "not json");
		Assert.False((bool)throwing["IsSuccess"]);
		Assert.Equal(DataMessageType.DeleteDestination, (int)throwing["MessageType"]);
		Assert.NotNull(ErrorMessage(throwing));
	}

	[Fact]
	public void LicenceIsNotGrantedWhenRefusedOrUnreachable()
	{
		_ = ApiStandIn.Shared;
		JobActions.License = BackupJobs.License = "runjob";
		Assert.ThrowsAny<Exception>(() => ConnectionCollector.SetLicense("hub-test"));
		Assert.Null(JobActions.License);
		Assert.Null(BackupJobs.License);
		Assert.Null(JobBusiness.LicensePlanId);

		Assert.False((bool)Invoke(DataMessageType.SetLicense, "{}")["IsSuccess"]);
		Assert.Null(JobActions.License);

		// Unreachable: the cached API address points at a closed port for this call.
		var cached = typeof(WelviNia.Web.Client.ApiClientFactory).GetField("_cachedBaseUrl",
			System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		var closed = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		var url = cached.GetValue(null);
		try
		{
			cached.SetValue(null, closed);
			JobActions.License = "runjob";
			Assert.ThrowsAny<Exception>(() => ConnectionCollector.SetLicense("hub-test"));
			Assert.Null(JobActions.License);
		}
		finally { cached.SetValue(null, url); }
	}
}
