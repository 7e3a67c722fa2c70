/*
 * Checks how MessageActionHub turns a DataMessage into a JSON result. One test goes end to end: a
 * command is queued on the API of a running ServiceHost and its result is polled back from the
 * agent record. The other tests call InvokeAction directly on a shared ServiceContext and read
 * IsSuccess, MessageType and Error.Message from the parsed JSON. The licence test also checks that
 * ConnectionCollector.SetLicense clears JobActions.License, BackupJobs.License and
 * JobBusiness.LicensePlanId when the API refuses the call or cannot be reached.
 */
using System.Text.Json;
using Newtonsoft.Json.Linq;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Messasges.Data.Common;
using WelviNia.Defs.Messasges.Data.Environment;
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
	/// <summary>
	/// One context serves the whole class, and its ClientKey matches the key Invoke puts on each
	/// message.
	/// </summary>
	static readonly ServiceContext Context = new(new WelviNiaService(), new ComputerInfo { ClientKey = "hub-test" });

	/// <summary>
	/// Runs the message through InvokeAction and parses the returned JSON string, so that tests can
	/// index fields such as IsSuccess.
	/// </summary>
	static JObject Invoke(int type, string data) =>
		JObject.Parse(MessageActionHub.InvokeAction(new DataMessage { MessageType = type, Data = data, ClientKey = "hub-test" }, Context));

	/// <summary>
	/// Returns null instead of throwing when the result has no Error object, because of the as cast
	/// and the null-conditional index.
	/// </summary>
	static string ErrorMessage(JObject result) => (string)(result["Error"] as JObject)?["Message"];

	/// <summary>
	/// A command queued on the portal reaches the running, signed-in service over SignalR, goes through
	/// MessageActionHub and comes back to the portal through Sender.
	/// </summary>
	[Fact]
	public void APortalCommandIsDeliveredOverTheHubAndItsResultSentBack()
	{
		// The key returned here is the one every api.Agent lookup below uses.
		var key = ServiceHost.Register("hub-command-tests");
		using var sql = new SqlServerStandIn();
		sql.CreateDatabase("sales", "rows");
		int id = sql.SaveCredentials();
		using var host = new ServiceHost();
		var api = host.Api;
		// The command is queued only once the agent reports hubConnected, with 30 as the wait
		// limit.
		Wait.For(() => api.Agent(key).GetProperty("hubConnected").GetBoolean(), "the service did not connect to the hub", 30);

		long messageId = api.QueueCommand(key, DataMessageType.RequestEnvironment,
			new ResponseEnvironmentDataInfo { CredentialsId = id, IncludeDatabases = true });
		JsonElement result = default;
		// The assignment inside Any keeps the message of the matching result in result, so it can
		// be read once the wait ends; the lambda runs again on each poll.
		Wait.For(() => api.Agent(key).GetProperty("results").EnumerateArray()
			.Any(r => (result = r.GetProperty("message")).GetProperty("messageId").GetInt64() == messageId), "no result came back", 30);
		var command = api.Agent(key).GetProperty("commands").EnumerateArray().Single(c => c.GetProperty("messageId").GetInt64() == messageId);
		Assert.NotEqual(JsonValueKind.Null, command.GetProperty("connectionId").ValueKind);
		var environment = JObject.Parse(result.GetProperty("data").GetString());
		// The result data is itself a JSON string, and under SqlServersInfo, keyed by the server
		// name, it must list the sales database created above.
		Assert.Contains("sales", environment["SqlServersInfo"][sql.Server].Select(d => (string)d["Name"]));
	}

	[Fact]
	public void UnknownTypeAndThrowingHandlerGiveFailedResults()
	{
		// Type 999 has no handler, yet the failed result still carries the type it was asked for.
		var unknown = DataActionResult.CreateInstance(MessageActionHub.InvokeAction(new DataMessage { MessageType = 999, Data = "{}" }, Context));
		Assert.False(unknown.IsSuccess);
		Assert.Equal(999, unknown.MessageType);
		Assert.Contains("Unknown message type", unknown.Error.Message);

		// Data that is not JSON makes the DeleteDestination handler fail, and the hub turns this
		// into a failed result with an error message; the exception does not escape.
		var throwing = Invoke(DataMessageType.DeleteDestination, "not json");
		Assert.False((bool)throwing["IsSuccess"]);
		Assert.Equal(DataMessageType.DeleteDestination, (int)throwing["MessageType"]);
		Assert.NotNull(ErrorMessage(throwing));
	}

	[Fact]
	public void LicenceIsNotGrantedWhenRefusedOrUnreachable()
	{
		_ = ApiStandIn.Shared;
		// Both licences are set first, so the asserts below show that the refused SetLicense
		// cleared them.
		JobActions.License = BackupJobs.License = "runjob";
		Assert.ThrowsAny<Exception>(() => ConnectionCollector.SetLicense("hub-test"));
		Assert.Null(JobActions.License);
		Assert.Null(BackupJobs.License);
		Assert.Null(JobBusiness.LicensePlanId);

		// The same refusal sent through the hub's SetLicense message gives a failed result and
		// leaves the licence unset.
		Assert.False((bool)Invoke(DataMessageType.SetLicense, "{}")["IsSuccess"]);
		Assert.Null(JobActions.License);

		// Unreachable: the cached API address points at a closed port for this call.
		var cached = typeof(WelviNia.Web.Client.ApiClientFactory).GetField("_cachedBaseUrl",
			System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
		// Port 0 lets the system pick a free port, and stopping the listener right away leaves an
		// address where no one answers.
		var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		var closed = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		// The static cached address is saved here and put back in finally, so later calls reach
		// the API again.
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
