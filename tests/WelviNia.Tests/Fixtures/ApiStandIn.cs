using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace WelviNia.Tests.Fixtures;

/// <summary>
/// Runs the cloud API stand-in (stubs/api) as a child process on a free 127.0.0.1 port and drives its
/// portal side. ApiClientFactory caches the API address for the whole process, so in-process tests share
/// <see cref="Shared"/>, which also writes remote-service.config beside the test assembly.
/// </summary>
public sealed class ApiStandIn : IDisposable
{
	private static readonly Lazy<ApiStandIn> _shared = new(() =>
	{
		var api = new ApiStandIn();
		api.WriteServiceConfig(AppContext.BaseDirectory);
		// A test that reached the API before (an error log, say) cached the default address: read the file again.
		typeof(WelviNia.Web.Client.ApiClientFactory).GetField("_cachedBaseUrl",
			System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
		AppDomain.CurrentDomain.ProcessExit += (_, _) => api.Dispose();
		return api;
	});

	public static ApiStandIn Shared => _shared.Value;

	private readonly Process _process;
	private readonly System.Text.StringBuilder _output = new();

	public string BaseUrl { get; }
	public HttpClient Http { get; }

	public ApiStandIn()
	{
		var dll = StandInBuild.Dll("api", "WelviNiaApiStandIn");

		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		BaseUrl = $"http://127.0.0.1:{port}";

		var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
		};
		foreach (var a in new[] { dll, "--urls", BaseUrl }) psi.ArgumentList.Add(a);
		_process = Process.Start(psi)!;
		_process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
		_process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
		_process.BeginOutputReadLine();
		_process.BeginErrorReadLine();

		Http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/"), Timeout = TimeSpan.FromSeconds(30) };
		var deadline = DateTime.UtcNow.AddSeconds(30);
		while (true)
		{
			try
			{
				if (Http.GetAsync("portal/agents").GetAwaiter().GetResult().IsSuccessStatusCode) break;
			}
			catch (HttpRequestException) { }
			if (_process.HasExited || DateTime.UtcNow > deadline)
			{
				Dispose();
				lock (_output) throw new InvalidOperationException($"API stand-in did not start ({dll}):\n{_output}");
			}
			Thread.Sleep(100);
		}
	}

	/// <summary>Points a service whose executable lies in <paramref name="dir"/> at this stand-in.</summary>
	public void WriteServiceConfig(string dir) =>
		File.WriteAllText(Path.Combine(dir, "remote-service.config"), $"Host={BaseUrl}\n");

	/// <summary>Plays the user's browser: approves a device code; returns the agent's clientKey.</summary>
	public string ApproveDevice(string userCode) =>
		Post("portal/device/approve", new { userCode }).GetProperty("clientKey").GetString()!;

	/// <summary>Queues a command for an agent; data is sent as is when it is a string, else as JSON.</summary>
	public long QueueCommand(string clientKey, int messageType, object? data) =>
		Post($"portal/agents/{clientKey}/commands", new { messageType, data }).GetProperty("messageId").GetInt64();

	/// <summary>
	/// What the API holds for an agent: agent, hubConnected, commands, results, backups, logs, objects,
	/// credentials, deletedDestinations, nextRuns, reminders, computerLogs.
	/// </summary>
	public JsonElement Agent(string clientKey) =>
		Http.GetFromJsonAsync<JsonElement>($"portal/agents/{clientKey}").GetAwaiter().GetResult();

	/// <summary>Sets the vendor storage account (TestFtp JSON) and status ("F", "L" or "") for a user.</summary>
	public void SetStorage(string userId, object account, string status) =>
		Http.PutAsJsonAsync($"portal/storage/{userId}", new { account, status }).GetAwaiter().GetResult().EnsureSuccessStatusCode();

	private JsonElement Post(string url, object body)
	{
		var resp = Http.PostAsJsonAsync(url, body).GetAwaiter().GetResult().EnsureSuccessStatusCode();
		return resp.Content.ReadFromJsonAsync<JsonElement>().GetAwaiter().GetResult();
	}

	public void Dispose()
	{
		try
		{
			if (!_process.HasExited)
			{
				_process.Kill(entireProcessTree: true);
				_process.WaitForExit(5000);
			}
		}
		catch (InvalidOperationException) { }
		Http?.Dispose();
	}
}
