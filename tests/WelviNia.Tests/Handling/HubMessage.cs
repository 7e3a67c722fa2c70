using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelviNia.Defs.AccountContent;
using WelviNia.Messages.Client.Core;
using WelviNia.Service;
using WelviNia.Service.Context;
using WelviNia.Service.Handling.Messages;

namespace WelviNia.Tests.Handling;

static class HubMessage
{
	/// <summary>
	/// Sends data as a message of that type through MessageActionHub for an agent with that key. The result
	/// is read as JSON: an exception in Error that is not a .NET one (FluentFTP's) does not read back.
	/// </summary>
	public static JObject Send(string clientKey, int type, object data) =>
		JObject.Parse(MessageActionHub.InvokeAction(
			new DataMessage { MessageType = type, Data = JsonConvert.SerializeObject(data), ClientKey = clientKey },
			new ServiceContext(new WelviNiaService(), new ComputerInfo { ClientKey = clientKey })));
}
