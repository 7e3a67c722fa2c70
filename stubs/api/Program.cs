// Stand-in for the vendor's cloud API that the WelviNia service talks to: the REST routes the code calls
// (device sign-in, computer, messages, backups, jobs, releases) and the SignalR hub /welviNiaUA, plus a
// small portal side (/portal/...) that plays the person on the vendor's web site: approve a device code,
// queue a command for an agent, read back what the agent sent. State is in memory only.
// Start: dotnet WelviNiaApiStandIn.dll --urls http://127.0.0.1:5080
// The service finds it through remote-service.config beside its executable: Host=http://127.0.0.1:5080
// The licence route always refuses; nothing here grants a licence.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.IncludeFields = true);
builder.Services.AddSignalR();
builder.Services.AddSingleton<State>();
var app = builder.Build();
var S = app.Services.GetRequiredService<State>();
var hub = app.Services.GetRequiredService<IHubContext<AgentHub>>();
app.MapHub<AgentHub>("/welviNiaUA");

// The caller is the clientKey the request names, or else the agent its bearer token was issued to.
string? Caller(HttpContext c, string? key = null)
{
	if (!string.IsNullOrEmpty(key)) return key;
	var h = c.Request.Headers.Authorization.ToString();
	lock (S) return h.StartsWith("Bearer ") && S.Access.TryGetValue(h[7..], out var k) ? k : null;
}
string? Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
// A typed reader needs a body: null goes out as the JSON literal null, never as an empty body.
static IResult Json(object? v) => v == null ? Results.Content("null", "application/json") : Results.Json(v);
static string Text(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString()! : e.ValueKind == JsonValueKind.Undefined ? null! : e.GetRawText();

// ─── Device sign-in ─────────────────────────────────────────────
app.MapPost("api/device/authorize", (B b, HttpContext c) =>
{
	lock (S)
	{
		var d = new Device { DeviceCode = State.Hex(20), UserCode = State.Hex(2).ToUpperInvariant() + "-" + State.Hex(2).ToUpperInvariant(), MachineName = b.Fingerprint ?? b.MachineName, Expires = DateTime.UtcNow.AddMinutes(15) };
		S.Devices[d.DeviceCode] = d;
		return Results.Json(new { deviceCode = d.DeviceCode, userCode = d.UserCode, verificationUrl = $"{c.Request.Scheme}://{c.Request.Host}/portal/device", expiresIn = 900, interval = 5 });
	}
});
app.MapPost("api/device/token", (B b) =>
{
	lock (S)
	{
		if (b.DeviceCode == null || !S.Devices.TryGetValue(b.DeviceCode, out var d) || d.Expires < DateTime.UtcNow)
			return Results.Json(new { success = false, status = "expired" });
		if (d.Denied) { S.Devices.Remove(d.DeviceCode); return Results.Json(new { success = false, status = "access_denied" }); }
		if (d.ClientKey == null) return Results.Json(new { success = false, status = "authorization_pending" });
		S.Devices.Remove(d.DeviceCode);
		var (at, rt, exp) = S.Issue(d.ClientKey);
		return Results.Json(new { success = true, status = "approved", accessToken = at, refreshToken = rt, expiresAt = exp, clientKey = d.ClientKey, machineName = d.MachineName });
	}
});
app.MapPost("/api/device/refresh", (B b) =>
{
	lock (S)
	{
		if (b.RefreshToken == null || !S.Refresh.Remove(b.RefreshToken, out var key))
			return Results.Json(new { success = false, message = "unknown refresh token" });
		var (at, rt, exp) = S.Issue(key);
		return Results.Json(new { success = true, accessToken = at, refreshToken = rt, expiresAt = exp });
	}
});

// ─── Computer ───────────────────────────────────────────────────
app.MapPost("/api/computer/register", (B b, HttpContext c) =>
{
	lock (S)
	{
		var key = Caller(c);
		var a = key != null && S.Agents.TryGetValue(key, out var x) ? x : S.NewAgent(b.ClientName);
		a.ClientName = b.ClientName ?? a.ClientName;
		a.ClientVersion = b.ClientVersion ?? a.ClientVersion;
		return Results.Json(a.Info(Bearer(c)));
	}
});
app.MapGet("/api/computer/init", (HttpContext c) => AgentInfo(c, null));
app.MapGet("/api/computer/by-keys", (string? clientKey, HttpContext c) => AgentInfo(c, clientKey));
IResult AgentInfo(HttpContext c, string? key)
{
	lock (S) return Caller(c, key) is { } k && S.Agents.TryGetValue(k, out var a) ? Results.Json(a.Info(Bearer(c))) : Results.NotFound();
}
IResult Change(HttpContext c, Action<Agent> f, string? key = null)
{
	lock (S)
	{
		if (Caller(c, key) is not { } k || !S.Agents.TryGetValue(k, out var a)) return Results.Unauthorized();
		f(a);
		return Results.Ok();
	}
}
app.MapPut("/api/computer/version", (B b, HttpContext c) => Change(c, a => a.ClientVersion = b.Version));
app.MapPut("/api/computer/name", (B b, HttpContext c) => Change(c, a => a.ClientName = b.ClientName));
app.MapPut("/api/computer/active", (B b, HttpContext c) => Change(c, a => a.IsActive = b.IsActive == true));
app.MapPost("/api/computer/log", (B b) => { lock (S) S.ComputerLogs.Add(new Entry(b.ClientKey, new { b.Type, message = Text(b.Message) }, DateTime.UtcNow)); });

// ─── Messages ───────────────────────────────────────────────────
app.MapGet("/api/messages/check", (string requestTag, HttpContext c) =>
{
	lock (S)
	{
		if (Caller(c) is not { } k) return Results.Unauthorized();
		if (S.Agents.TryGetValue(k, out var a)) a.LastSeenUtc = DateTime.UtcNow;
		var n = S.Pending(k).Count;
		return Results.Json(n == 0 ? requestTag : $"{n} message(s) waiting");
	}
});
app.MapGet("/api/messages/receive", (HttpContext c) =>
{
	lock (S)
	{
		if (Caller(c) is not { } k) return Results.Unauthorized();
		var list = S.Pending(k);
		foreach (var m in list) m.LeasedUntil = DateTime.UtcNow.AddSeconds(60);
		return Results.Json(list.Select(m => new { clientKey = k, createdDateUtc = m.CreatedDateUtc, data = m.Data, isResponseExpected = true, isToServer = false, messageId = m.MessageId, messageType = m.MessageType, receiverId = (int?)null }).ToList());
	}
});
app.MapPost("/api/messages/confirm", (B b, HttpContext c) => { lock (S) S.Confirm(Caller(c, b.ClientKey), b.Ids ?? []); });
app.MapPost("/api/messages/send", (B b, HttpContext c) => { lock (S) return S.AddResult(Caller(c, b.ClientKey), b.Message); });
app.MapPost("/api/messages/send-batch", (B b, HttpContext c) =>
{
	lock (S)
		if (b.Messages.ValueKind == JsonValueKind.Array)
			foreach (var m in b.Messages.EnumerateArray()) S.AddResult(Caller(c, b.ClientKey), m);
});
app.MapPut("/api/messages/agent/status", (B b, HttpContext c) => Change(c, a => a.Online = b.Connected == true, b.ClientKey));

// ─── Backups ────────────────────────────────────────────────────
app.MapGet("/api/backups/license", () => Results.Json(new { message = "No licence is granted by this stand-in." }, statusCode: 403));
app.MapPost("api/backups", (Backup b) =>
{
	lock (S)
	{
		b.BackupId = S.Id(); b.IsRunning = true; b.StartTime = DateTime.UtcNow;
		S.Backups.Add(b);
		return b.BackupId;
	}
});
app.MapPut("api/backups/{backupId:long}", (long backupId, Backup u) =>
{
	lock (S)
	{
		if (S.Backups.Find(x => x.BackupId == backupId) is not { } b) return 0L;
		// SqlBackupType 0 (None) leaves the stored type as it is.
		if (u.SqlBackupType != 0) b.SqlBackupType = u.SqlBackupType;
		(b.JobId, b.ClientJobId, b.CompressedSize, b.ArchiveSize, b.IsPartialFailed, b.FolderFail, b.DatabaseObjectCount, b.FolderObjectCount, b.LastRunAt)
			= (u.JobId, u.ClientJobId, u.CompressedSize, u.ArchiveSize, u.IsPartialFailed, u.FolderFail, u.DatabaseObjectCount, u.FolderObjectCount, u.LastRunAt);
		if (b.IsRunning && !u.IsRunning) b.EndTime = DateTime.UtcNow;
		b.IsRunning = u.IsRunning;
		return backupId;
	}
});
app.MapPut("api/backups/{backupId:long}/force/{clientKey}", (long backupId, string clientKey) =>
{
	lock (S)
	{
		if (S.Backups.Find(x => x.BackupId == backupId && x.ClientKey == clientKey) is not { } b) return 0L;
		if (b.IsRunning) b.EndTime = DateTime.UtcNow;
		b.IsRunning = false; b.Forced = true;
		return backupId;
	}
});
app.MapGet("api/backups/{jobId:long}/running/{clientKey}", (long jobId, string clientKey) =>
{
	lock (S) return S.Backups.Any(x => x.JobId == jobId && x.ClientKey == clientKey && x.IsRunning);
});
app.MapGet("api/backups/{backupId:long}", (long backupId, long? jobId) =>
{
	lock (S) return S.Backups.Find(x => x.BackupId == backupId && (jobId == null || x.JobId == jobId)) is { } b ? Results.Json(b) : Results.NotFound();
});
app.MapGet("api/backups", (long? jobId, string? clientKey, bool? isRunning) =>
{
	lock (S) return S.Backups.Where(x => (jobId == null || x.JobId == jobId) && (clientKey == null || x.ClientKey == clientKey) && (isRunning == null || x.IsRunning == isRunning)).ToList();
});
app.MapPost("api/backups/find", (B f) =>
{
	lock (S)
		return S.Backups.Where(x => x.ClientKey == f.ClientKey && x.JobId == f.JobId && x.SqlBackupType == f.BackupType && x.StartTime >= f.LeftDate && x.StartTime < f.RightDate
				&& (string.IsNullOrEmpty(f.ObjectName) || S.Objects.Any(o => o.BackupId == x.BackupId && o.ObjectName == f.ObjectName)))
			.OrderByDescending(x => x.StartTime).Take(f.Limit).Reverse().ToList();
});
app.MapGet("api/backups/last-success/{jobId:long}", (long jobId, HttpContext c) =>
{
	lock (S)
	{
		var key = Caller(c);
		var last = S.Backups.Where(x => x.JobId == jobId && (key == null || x.ClientKey == key) && !x.IsRunning && !x.Forced && x.FolderFail == 0)
			.OrderByDescending(x => x.EndTime).FirstOrDefault();
		return Json(last?.EndTime.ToString("o"));
	}
});
app.MapPost("api/backups/log", (Log l) =>
{
	lock (S)
	{
		l.LogId = S.Id(); l.TimeUtc = DateTime.UtcNow;
		S.Logs.Add(l);
		return l.LogId;
	}
});
app.MapPut("api/backups/log/{recId:long}", (long recId, Log u) =>
{
	lock (S)
	{
		if (S.Logs.Find(x => x.LogId == recId) is not { } l) return 0L;
		l.Message = u.Message;
		return recId;
	}
});
app.MapPost("api/backups/objects", (BObject o) =>
{
	lock (S)
	{
		o.ObjectId = S.Id();
		o.BackupTime = S.Backups.Find(x => x.BackupId == o.BackupId)?.StartTime ?? DateTime.UtcNow;
		S.Objects.Add(o);
		return o.ObjectId;
	}
});
app.MapGet("api/backups/objects/{objectId:long}", (long objectId, string? clientKey) =>
{
	lock (S) return S.Objects.Find(x => x.ObjectId == objectId && (clientKey == null || x.ClientKey == clientKey)) is { } o ? Results.Json(o) : Results.NotFound();
});
app.MapGet("api/backups/objects", (long backupId, string? clientKey) =>
{
	lock (S) return S.Objects.Where(x => x.BackupId == backupId && (clientKey == null || x.ClientKey == clientKey)).ToList();
});
app.MapDelete("api/backups/objects/{objectId:long}", (long objectId, string? clientKey) =>
{
	lock (S) return S.Objects.RemoveAll(x => x.ObjectId == objectId && (clientKey == null || x.ClientKey == clientKey)) > 0 ? objectId : 0L;
});
app.MapPut("api/backups/objects/{objectId:long}/progress", (long objectId, B b) =>
{
	lock (S)
	{
		if (S.Objects.Find(x => x.ObjectId == objectId) is not { } o) return 0L;
		(o.ProgressPercentage, o.LatestProcess) = (b.ProgressPercentage, b.LatestProcess);
		return objectId;
	}
});
app.MapGet("api/backups/objects/stale/{jobId:long}/{clientKey}", (long jobId, string clientKey, DateTime backupTime, long destinationId, int destinationType) =>
{
	lock (S) return S.Objects.Where(x => x.JobId == jobId && x.ClientKey == clientKey && x.DestinationId == destinationId && x.DestinationType == destinationType && x.BackupTime < backupTime).ToList();
});
// The checkpoint is the lastCheckpointLsn stored with the latest successful object of that job and name.
app.MapGet("api/backups/checkpoint/{clientKey}/{jobId:long}/{objectName}", (string clientKey, long jobId, string objectName) =>
{
	lock (S) return S.Objects.LastOrDefault(x => x.ClientKey == clientKey && x.JobId == jobId && x.ObjectName == Uri.UnescapeDataString(objectName) && x.IsSuccess)?.LastCheckpointLsn ?? 0m;
});
app.MapGet("api/backups/storage/account/{userId}", (string userId) => { lock (S) return Json(S.Storage.GetValueOrDefault(userId)?.Account); });
app.MapGet("api/backups/storage/status/{userId}", (string userId) => { lock (S) return Results.Json(S.Storage.GetValueOrDefault(userId)?.Status ?? ""); });
app.MapPost("api/backups/storage/reminder", (B b) => { lock (S) S.Reminders.Add(new Entry(b.ClientKey, new { b.Status, b.JobId }, DateTime.UtcNow)); return Results.Json(new { }); });

// ─── Jobs ───────────────────────────────────────────────────────
app.MapPut("api/job/{clientJobId:long}/lastrun/client", (long clientJobId, B b) => { lock (S) S.NextRuns[$"{b.ClientKey}/{clientJobId}"] = b.LastRunAt; });
app.MapPost("api/job/credentials", (B b, HttpContext c) =>
{
	lock (S)
	{
		var id = b.Info.TryGetProperty("credentialsId", out var v) && v.TryGetInt64(out var n) ? n : 0;
		S.Credentials[$"{Caller(c, b.ClientKey)}/{id}"] = b.Info.Clone();
		return id;
	}
});
app.MapDelete("api/job/credentials/{clientKey}/{credentialsId:long}", (string clientKey, long credentialsId) =>
{
	lock (S) return Results.Json(new { deleted = S.Credentials.Remove($"{clientKey}/{credentialsId}") });
});
app.MapPost("api/job/dest/sync", (B b, HttpContext c) => { lock (S) S.Destinations.Add(new Entry(Caller(c, b.ClientKey), b.Items.Clone(), DateTime.UtcNow)); return Results.Json(new { }); });
app.MapDelete("api/job/dest/agent/{clientKey}/{jobDestinationId:long}", (string clientKey, long jobDestinationId) =>
{
	lock (S) S.DeletedDestinations.Add(new Entry(clientKey, new { jobDestinationId }, DateTime.UtcNow));
	return Results.Json(new { });
});

// ─── Releases: the newest release offered is the version the agent reported, never a newer one ──
app.MapGet("/api/releases/latest", (string? channel, HttpContext c) =>
{
	lock (S)
		return Caller(c) is { } k && S.Agents.TryGetValue(k, out var a) && Version.TryParse(a.ClientVersion, out var v)
			? Results.Json(new { version = v.ToString(), downloadUrl = $"{c.Request.Scheme}://{c.Request.Host}/releases/{v}/setup.exe", channel })
			: Json(null);
});

// ─── Portal: what the person on the vendor's web site does ──────
app.MapPost("/portal/device/approve", (B b) =>
{
	lock (S)
	{
		if (S.Devices.Values.FirstOrDefault(d => d.UserCode == b.UserCode && d.Expires > DateTime.UtcNow) is not { } d) return Results.NotFound();
		if (b.Deny == true) { d.Denied = true; return Results.Json(new { denied = true }); }
		var a = S.Agents.Values.FirstOrDefault(x => x.MachineName == d.MachineName) ?? S.NewAgent(d.MachineName);
		d.ClientKey = a.ClientKey;
		return Results.Json(new { clientKey = a.ClientKey, clientId = a.ClientId });
	}
});
app.MapGet("/portal/agents", () => { lock (S) return S.Agents.Values.ToList(); });
app.MapPost("/portal/agents/{clientKey}/commands", async (string clientKey, B b) =>
{
	Command m;
	string? conn;
	lock (S)
	{
		m = new Command { MessageId = S.Id(), ClientKey = clientKey, MessageType = b.MessageType, Data = Text(b.Data), CreatedDateUtc = DateTime.UtcNow };
		S.Commands.Add(m);
		conn = S.Conn.LastOrDefault(x => x.Value == clientKey).Key;
		if (conn != null) (m.ConnectionId, m.LeasedUntil) = (conn, DateTime.MaxValue);
	}
	if (conn != null) await hub.Clients.Client(conn).SendAsync("ReceiveCommand", m.MessageType.ToString(), m.Data, m.MessageId);
	return Results.Json(new { messageId = m.MessageId, viaHub = conn != null });
});
app.MapGet("/portal/agents/{clientKey}", (string clientKey) =>
{
	lock (S)
		return Results.Json(new
		{
			agent = S.Agents.GetValueOrDefault(clientKey),
			hubConnected = S.Conn.ContainsValue(clientKey),
			commands = S.Commands.Where(x => x.ClientKey == clientKey).ToList(),
			results = S.Results.Where(x => x.ClientKey == clientKey).ToList(),
			backups = S.Backups.Where(x => x.ClientKey == clientKey).ToList(),
			logs = S.Logs.Where(x => x.ClientKey == clientKey).ToList(),
			objects = S.Objects.Where(x => x.ClientKey == clientKey).ToList(),
			credentials = S.Credentials.Where(x => x.Key.StartsWith(clientKey + "/")).Select(x => x.Value).ToList(),
			destinations = S.Destinations.Where(x => x.ClientKey == clientKey).ToList(),
			deletedDestinations = S.DeletedDestinations.Where(x => x.ClientKey == clientKey).ToList(),
			nextRuns = S.NextRuns.Where(x => x.Key.StartsWith(clientKey + "/")).ToDictionary(x => x.Key[(clientKey.Length + 1)..], x => x.Value),
			reminders = S.Reminders.Where(x => x.ClientKey == clientKey).ToList(),
			computerLogs = S.ComputerLogs.Where(x => x.ClientKey == clientKey).ToList(),
		});
});
app.MapPut("/portal/storage/{userId}", (string userId, B b) => { lock (S) S.Storage[userId] = new Store(Text(b.Account), b.Status); });

app.Run();

class AgentHub(State S) : Hub
{
	public async Task RegisterAgent(string clientKey)
	{
		List<Command> send;
		lock (S)
		{
			S.Conn[Context.ConnectionId] = clientKey;
			send = S.Pending(clientKey);
			foreach (var m in send) (m.ConnectionId, m.LeasedUntil) = (Context.ConnectionId, DateTime.MaxValue);
		}
		foreach (var m in send) await Clients.Caller.SendAsync("ReceiveCommand", m.MessageType.ToString(), m.Data, m.MessageId);
	}
	public void ConfirmMessage(string clientKey, long messageId) { lock (S) S.Confirm(clientKey, [messageId]); }
	public void Heartbeat(string clientKey) { lock (S) if (S.Agents.TryGetValue(clientKey, out var a)) a.LastSeenUtc = DateTime.UtcNow; }
	public override Task OnDisconnectedAsync(Exception? e)
	{
		lock (S)
		{
			S.Conn.Remove(Context.ConnectionId);
			// Commands sent on this connection but not confirmed go back to REST polling.
			foreach (var m in S.Commands.Where(x => x.ConnectionId == Context.ConnectionId && !x.Confirmed)) (m.ConnectionId, m.LeasedUntil) = (null, DateTime.UtcNow);
		}
		return base.OnDisconnectedAsync(e);
	}
}

// All members are used under lock (State).
class State
{
	long _id;
	public long Id() => ++_id;
	public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
	public Dictionary<string, Agent> Agents = new();
	public Dictionary<string, Device> Devices = new();
	public Dictionary<string, string> Access = new(), Refresh = new(), Conn = new();
	public List<Command> Commands = new();
	public List<Result> Results = new();
	public List<Backup> Backups = new();
	public List<Log> Logs = new();
	public List<BObject> Objects = new();
	public Dictionary<string, JsonElement> Credentials = new();
	public Dictionary<string, string?> NextRuns = new();
	public Dictionary<string, Store> Storage = new();
	public List<Entry> Reminders = new(), DeletedDestinations = new(), ComputerLogs = new(), Destinations = new();

	public Agent NewAgent(string? name)
	{
		var a = new Agent { ClientId = Id(), ClientKey = Guid.NewGuid().ToString("N"), ClientName = name, MachineName = name };
		return Agents[a.ClientKey] = a;
	}

	// A JWT-shaped access token (unsigned) whose exp claim is an hour ahead, and a refresh token.
	public (string, string, DateTime) Issue(string clientKey)
	{
		static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		var exp = DateTime.UtcNow.AddHours(1);
		var at = B64("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64(JsonSerializer.Serialize(new { sub = clientKey, exp = new DateTimeOffset(exp).ToUnixTimeSeconds(), jti = Hex(8) })) + ".";
		var rt = Hex(32);
		(Access[at], Refresh[rt]) = (clientKey, clientKey);
		return (at, rt, exp);
	}

	// Queued, not confirmed, and not out with an agent right now (on a live hub connection or a REST receive lease).
	public List<Command> Pending(string clientKey) => Commands.Where(m => m.ClientKey == clientKey && !m.Confirmed && m.LeasedUntil <= DateTime.UtcNow).ToList();
	public void Confirm(string? clientKey, long[] ids)
	{
		foreach (var m in Commands.Where(m => ids.Contains(m.MessageId) && (clientKey == null || m.ClientKey == clientKey))) m.Confirmed = true;
	}
	public long AddResult(string? clientKey, JsonElement message)
	{
		var r = new Result { Id = Id(), ClientKey = clientKey, Message = message.Clone(), ReceivedUtc = DateTime.UtcNow };
		Results.Add(r);
		return r.Id;
	}
}

class Agent
{
	public long ClientId;
	public string ClientKey, ClientName, ClientVersion, MachineName, AccountName = "Portal user", WorkingDir = "", Language = "";
	public bool IsActive = true, Online;
	public DateTime? LastSeenUtc;
	public object Info(string? token) => new { accountName = AccountName, clientId = ClientId, clientKey = ClientKey, clientName = ClientName, clientVersion = ClientVersion, accessToken = token, isActive = IsActive, workingDir = WorkingDir, checkDelay = 0, language = Language };
}
class Device { public string DeviceCode, UserCode, MachineName, ClientKey; public DateTime Expires; public bool Denied; }
class Command { public long MessageId; public string ClientKey, Data, ConnectionId; public int MessageType; public DateTime CreatedDateUtc, LeasedUntil; public bool Confirmed; }
class Result { public long Id; public string ClientKey; public JsonElement Message; public DateTime ReceivedUtc; }
class Backup
{
	public long BackupId, JobId, CompressedSize, ArchiveSize;
	public int ClientJobId, SqlBackupType, IsPartialFailed, FolderFail, DatabaseObjectCount, FolderObjectCount;
	public string ClientKey;
	public bool IsRunning, Forced;
	public DateTime StartTime, EndTime;
	public DateTimeOffset? LastRunAt;
}
class Log { public long LogId, BackupId; public string ClientKey, Message, ActionType; public int Severity; public DateTime TimeUtc; }
class BObject
{
	public long ObjectId, BackupId, JobId, DestinationId, CompressedSize, ArchiveSize;
	public string ClientKey, ObjectName, SFiles, RestorePath, LatestProcess;
	public int ObjectType, DestinationType, SqlBackupType, ProgressPercentage;
	public bool IsSuccess;
	public decimal LastCheckpointLsn;
	public DateTime BackupTime;
}
record Store(string? Account, string? Status);
record Entry(string? ClientKey, object Detail, DateTime TimeUtc);
// Request bodies: the fields any route reads (names match case-insensitively).
class B
{
	public string? ClientKey, ClientName, ClientVersion, Version, Type, Status, UserCode, DeviceCode, RefreshToken, MachineName, Fingerprint, LastRunAt, LatestProcess, ObjectName;
	public bool? IsActive, Connected, Deny;
	public long[]? Ids;
	public int ProgressPercentage, MessageType, BackupType, Limit;
	public long JobId;
	public DateTime LeftDate, RightDate;
	public JsonElement Message, Messages, Info, Data, Account, Items;
}
