using System.Diagnostics;
using WelviNia.Context.Data;
using WelviNia.Defs.Job;
using WelviNia.Tools.Encryption;

namespace WelviNia.Tests.Fixtures;

/// <summary>
/// Runs the SQL Server stand-in (stubs/sqlserver) as a child process on a free 127.0.0.1 port, with a temporary
/// data folder and its own login. Databases are files under DataFolder/Data; the backup folder it reports is
/// DataFolder/Backup.
/// </summary>
public sealed class SqlServerStandIn : IDisposable
{
	private readonly Process _process;

	public string Server { get; }
	public string User { get; } = "sa";
	public string Password { get; } = "Stand-in#" + Guid.NewGuid().ToString("N")[..8];
	public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "welvinia-sql-" + Guid.NewGuid().ToString("N"));

	public SqlServerStandIn()
	{
		var dll = StandInBuild.Dll("sqlserver", "WelviNiaSqlServerStandIn");
		var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
		{
			RedirectStandardOutput = true,
			UseShellExecute = false,
		};
		// Port 0: the stand-in binds a free port and prints "Listening on 127.0.0.1,PORT" once it accepts connections.
		foreach (var a in new[] { dll, "0", DataFolder, User, Password }) psi.ArgumentList.Add(a);
		_process = Process.Start(psi)!;
		var line = _process.StandardOutput.ReadLineAsync();
		if (!line.Wait(TimeSpan.FromSeconds(30)) || line.Result is not { } text || !text.StartsWith("Listening on "))
		{
			Dispose();
			throw new InvalidOperationException($"SQL Server stand-in did not start ({dll})");
		}
		Server = text["Listening on ".Length..];
	}

	/// <summary>Credentials that reach the stand-in; another password gives a failing login.</summary>
	public JobCredentialsInfo Credentials(string password = null) =>
		new() { Server = Server, UserName = User, Password = password ?? Password };

	/// <summary>
	/// Saves the credentials in the agent's local store as the config app sends them (password encrypted); returns
	/// their id.
	/// </summary>
	public int SaveCredentials()
	{
		var credentials = Credentials();
		credentials.Password = credentials.Password.EncryptString(true, true);
		return new ClientContentDatabaseHandler().SaveJobCredentials(credentials).CredentialsId;
	}

	/// <summary>Creates (or overwrites) a database holding the content; returns its file.</summary>
	public string CreateDatabase(string name, string content)
	{
		var file = Path.Combine(DataFolder, "Data", name + ".mdf");
		File.WriteAllText(file, content);
		return file;
	}

	public void Dispose()
	{
		try { _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
		_process.Dispose();
		try { Directory.Delete(DataFolder, true); } catch (IOException) { }
	}
}
