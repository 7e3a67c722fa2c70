using System.Diagnostics;
using System.Text.Json;
using Newtonsoft.Json;
using WelviNia.Context.Data;
using WelviNia.Defs.Job;
using WelviNia.Defs.Messasges.Data.Destination;
using WelviNia.Destination.FtpImpl;
using WelviNia.Service.Backups;
using WelviNia.Service.Handling;
using WelviNia.Service.Job;
using WelviNia.Tests.Fixtures;
using WelviNia.Tools.Encryption;
using WelviNia.Web.Client;
using Xunit;
using static WelviNia.Defs.Job.Core.Enums;

namespace WelviNia.Tests.Backup;

/// <summary>
/// Backup runs through JobBusiness.RunJob (behind the licence check, called with "runjob" as the tests may) against the
/// SQL Server stand-in, 7zz, a folder and a pyftpdlib FTP destination, with the API stand-in recording them.
/// </summary>
[Collection("SettingsFolder")]
public sealed class BackupRunTests : IDisposable
{
	/// <summary>
	/// Archives are encrypted with this; the first test opens them with it and checks that another
	/// password is refused.
	/// </summary>
	const string ArchivePassword = "Job#Secret1";
	/// <summary>
	/// Static, so ids keep rising across test instances; Interlocked.Increment makes the first run
	/// 7001, the next 7002.
	/// </summary>
	static long _serverJobId = 7000;

	readonly SqlServerStandIn sql = new();
	readonly FtpServer ftp = new();
	readonly ApiStandIn api = ApiStandIn.Shared;
	readonly string clientKey = Guid.NewGuid().ToString("N");
	/// <summary>
	/// Holds the folder destination, the source folder and extracted archives; deleted in Dispose.
	/// </summary>
	readonly string work = Directory.CreateTempSubdirectory("welvinia-backup-").FullName;
	string Folder => Path.Combine(work, "dest");
	string Source => Path.Combine(work, "Documents");

	public BackupRunTests()
	{
		// The token carries the same client key that the jobs and backup records use.
		TokenStorage.Save(new TokenData { ClientKey = clientKey, AccessToken = "test-token", MachineId = "backup-tests", IsActive = true });
		// The content is what the first test later finds inside the Sales .bak.
		sql.CreateDatabase("Sales", "orders 1,2,3");
		sql.CreateDatabase("Stock", "items a,b");
		Directory.CreateDirectory(Path.Combine(Source, "sub"));
		// Nested so the first test can check that the folder archive keeps the sub folder.
		File.WriteAllText(Path.Combine(Source, "sub", "note.txt"), "remember the milk");
		var destinations = new DestinationDatabaseHandler();
		// Type 1 with RemoteFolder set to Folder is where FolderFiles looks; the two FTP
		// destinations are type 2.
		destinations.SaveDestination(Destination("Local", 1, new TestFtp { RemoteFolder = Folder, Days = "30" }));
		destinations.SaveDestination(Destination("Ftp", 2, FtpSettings(ftp.Password)));
		// Same server, wrong password, so every login to it is refused.
		destinations.SaveDestination(Destination("BadFtp", 2, FtpSettings("not-the-password")));
	}

	/// <summary>
	/// The password is stored in its EncryptString form; RemoteFolder matches the path FtpFiles
	/// reads.
	/// </summary>
	TestFtp FtpSettings(string password) => new()
	{
		Host = ftp.Host, Port = ftp.Port, UserName = ftp.User, Password = password.EncryptString(true, false),
		RemoteFolder = "backups/sql", Days = "30"
	};

	static DestinationDataInfo Destination(string name, short type, TestFtp settings) =>
		new() { DestinationName = name, DestinationType = type, DestinationSettings = JsonConvert.SerializeObject(settings) };

	/// <summary>
	/// Destinations are named as saved in the constructor; JobType 0 is the backup job, and the
	/// maintenance test sets 1.
	/// </summary>
	Job NewJob(params string[] destinations) => new()
	{
		JobName = "Nightly", ClientKey = clientKey, JobType = 0, ArchiveFormat = "7zip", CompressionLevel = "Normal",
		EncryptionConfig = true, ECPassword = ArchivePassword, Databases = JsonConvert.SerializeObject(new[] { "Sales", "Stock" }),
		Sources = JsonConvert.SerializeObject(new[] { Source }), Destinations = JsonConvert.SerializeObject(destinations)
	};

	/// <summary>Saves the job as the job handler does, runs it and waits until it leaves the running list.</summary>
	(long ServerJobId, long BackupId) Run(Job job, SqlBackupType type, long serverJobId = 0, string licence = "runjob", Action<long> whileRunning = null, JobCredentialsInfo credentials = null)
	{
		// Zero starts a new server job; passing an earlier id continues its chain, as the
		// differential runs do.
		if (serverJobId == 0)
			serverJobId = Interlocked.Increment(ref _serverJobId);
		var localJobId = (int)new JobDatabaseHandler().SaveJobInfo(0, serverJobId, job);
		// A run started from the API (RunMode.Run) comes with its backup record, which turns on the progress logs.
		var backupId = BackupsContentHandler.SaveBackup(clientKey, serverJobId, localJobId, (int)type);
		// Run waits only in the loop below, so whileRunning gets the backup id while the run may
		// still be going; the cancel test relies on this.
		new JobBusiness().RunJob(RunMode.Run, job, credentials ?? sql.Credentials(), localJobId, serverJobId, backupId, type, null, licence);
		whileRunning?.Invoke(backupId);
		// Polls every 50 ms and fails the test after 60 seconds.
		var until = DateTime.UtcNow.AddSeconds(60);
		while (JobActions.RunningJobs.Any(r => r.JobId == serverJobId))
		{
			Assert.True(DateTime.UtcNow < until, "the backup did not finish");
			Thread.Sleep(50);
		}
		return (serverJobId, backupId);
	}

	JsonElement Recorded => api.Agent(clientKey);

	/// <summary>
	/// Several runs in one test share the client key, so entries are picked by backup id.
	/// </summary>
	List<JsonElement> Items(string list, long backupId) =>
		Recorded.GetProperty(list).EnumerateArray().Where(x => x.GetProperty("backupId").GetInt64() == backupId).ToList();

	List<string> Actions(long backupId) => Items("logs", backupId).Select(l => l.GetProperty("actionType").GetString()).ToList();

	/// <summary>
	/// Sorted so the two listings compare in the same order. FtpFiles needs its folder to exist,
	/// while FolderFiles returns an empty array when Folder is missing.
	/// </summary>
	string[] FtpFiles => Directory.GetFiles(Path.Combine(ftp.Root, "backups", "sql")).Select(Path.GetFileName).Order().ToArray();
	string[] FolderFiles => Directory.Exists(Folder) ? Directory.GetFiles(Folder).Select(Path.GetFileName).Order().ToArray() : [];

	/// <summary>
	/// Standard output is read before standard error; a non-zero exit fails through Assert.True
	/// with 7zz's text as the message, which is how a wrong password shows up as a TrueException.
	/// </summary>
	static string SevenZip(params string[] args)
	{
		var p = Process.Start(new ProcessStartInfo("7zz", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
		var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
		p.WaitForExit();
		Assert.True(p.ExitCode == 0, output);
		return output;
	}

	[Fact]
	public void FullRunReachesFolderAndFtpThenDifferentialThenFullAgainWhenTheChainMoved()
	{
		var (jobId, backupId) = Run(NewJob("Local", "Ftp"), SqlBackupType.Full);

		// Two database archives and one folder archive, the same bytes at both destinations.
		var files = FolderFiles;
		// Three archives: sales and stock full backups plus the Documents folder.
		Assert.Equal(3, files.Length);
		Assert.Equal(files, FtpFiles);
		Assert.Single(files, f => f.StartsWith("sales_") && f.EndsWith("_FULL.7z"));
		Assert.Single(files, f => f.StartsWith("stock_") && f.EndsWith("_FULL.7z"));
		Assert.Single(files, f => f.StartsWith("Documents_") && f.EndsWith(".7z"));
		foreach (var f in files)
			Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, f)), File.ReadAllBytes(Path.Combine(ftp.Root, "backups", "sql", f)));

		// Encrypted with the job's password: the .bak inside holds the database, the folder archive the folder.
		var sales = Path.Combine(Folder, files.Single(f => f.StartsWith("sales_")));
		// The wrong password must be rejected while the archive is being tested.
		Assert.Contains("Wrong password", Assert.Throws<Xunit.Sdk.TrueException>(() => SevenZip("t", "-pnope", sales)).Message);
		var open = Path.Combine(work, "open");
		SevenZip("x", "-y", "-p" + ArchivePassword, "-o" + open, sales);
		// The .bak inside has the archive's name without .7z.
		Assert.Contains("orders 1,2,3", File.ReadAllText(Path.Combine(open, Path.GetFileNameWithoutExtension(sales) + ".bak")));
		SevenZip("x", "-y", "-p" + ArchivePassword, "-o" + open, Path.Combine(Folder, files.Single(f => f.StartsWith("Documents_"))));
		Assert.Equal("remember the milk", File.ReadAllText(Path.Combine(open, "sub", "note.txt")));

		// The API holds the finished record, its logs and one successful object per archive and destination.
		var backup = Items("backups", backupId).Single();
		Assert.False(backup.GetProperty("isRunning").GetBoolean());
		Assert.Equal((int)SqlBackupType.Full, backup.GetProperty("sqlBackupType").GetInt32());
		var actions = Actions(backupId);
		foreach (var a in new[] { "Started", "BackupDriveFreeSpace", "TempDriveFreeSpace", "DatabaseEngineInit", "DatabaseEngineComp",
			"ArchiveEngineSQLComp", "ArchiveEngineFolderComp", "FileSystemSend", "FtpEngine", "FileSystemClean", "Finished" })
			Assert.Contains(a, actions);
		Assert.DoesNotContain(Items("logs", backupId), l => l.GetProperty("severity").GetInt32() == (int)BackupLogSeverty.Critical);
		var objects = Items("objects", backupId);
		// Six is three archives times two destinations.
		Assert.Equal(6, objects.Count);
		Assert.All(objects, o => Assert.True(o.GetProperty("isSuccess").GetBoolean()));
		Assert.All(objects.Where(o => o.GetProperty("objectType").GetInt32() == 1), o => Assert.Equal(1m, o.GetProperty("lastCheckpointLsn").GetDecimal()));
		// The folder destination records the full local path, while FTP records the path relative
		// to the FTP root with forward slashes.
		Assert.Contains(objects, o => o.GetProperty("sFiles").GetString() == Path.Combine(Folder, files[0]));
		Assert.Contains(objects, o => o.GetProperty("sFiles").GetString() == "backups/sql/" + files[0]);
		Assert.Empty(Directory.GetFiles(Path.Combine(sql.DataFolder, "Backup"))); // the .bak files are cleaned up

		// Same chain on the server: a differential.
		Thread.Sleep(1100); // archive names carry the second
		var (_, diffId) = Run(NewJob("Local", "Ftp"), SqlBackupType.Diff, jobId);
		// Two database differentials; the folder archive does not take the _DIFF suffix.
		Assert.Equal(2, FolderFiles.Count(f => f.EndsWith("_DIFF.7z")));
		Assert.Equal((int)SqlBackupType.Diff, Items("backups", diffId).Single().GetProperty("sqlBackupType").GetInt32());

		// A backup taken elsewhere moves the chain: the differential asked for becomes a full one.
		using (var other = SqlServerHelper.CreateBackupCommand(SqlBackupType.Full, "Sales", Path.Combine(work, "elsewhere.bak"), sql.Credentials()))
		{
			other.Connection.Open();
			SqlServerHelper.ExecuteCommandNonQueryAsyncAndWait(other);
		}
		Thread.Sleep(1100);
		// A differential is asked for, but a full one is expected in the record and the archive
		// names.
		var (_, fullId) = Run(NewJob("Local"), SqlBackupType.Diff, jobId);
		Assert.Equal((int)SqlBackupType.Full, Items("backups", fullId).Single().GetProperty("sqlBackupType").GetInt32());
		Assert.All(Items("objects", fullId).Where(o => o.GetProperty("objectType").GetInt32() == 1),
			o => Assert.EndsWith("_FULL.7z", o.GetProperty("sFiles").GetString()));
	}

	[Fact]
	public void FailingDestinationIsLoggedAndTheOtherStillGetsTheArchives()
	{
		// One archive: each refused FTP login costs the server's delay.
		var job = NewJob("BadFtp", "Local");
		(job.Databases, job.Sources) = ("[\"Sales\"]", "[]");
		var (_, backupId) = Run(job, SqlBackupType.Full);

		Assert.Single(FolderFiles);
		Assert.Empty(Directory.GetFiles(ftp.Root, "*", SearchOption.AllDirectories));
		Assert.Contains(Items("logs", backupId), l => l.GetProperty("actionType").GetString() == "FtpEngine"
			&& l.GetProperty("severity").GetInt32() == (int)BackupLogSeverty.Critical);
		// Objects follow the job's destination order: BadFtp (type 2) failed, Local (type 1)
		// succeeded.
		Assert.Equal(["2:false", "1:true"], Items("objects", backupId).Select(o => $"{o.GetProperty("destinationType")}:{o.GetProperty("isSuccess").GetRawText()}"));
	}

	[Fact]
	public void RefusedSqlLoginIsLoggedAndTheFoldersAreStillPacked()
	{
		// Credentials without a user skip the server's folder lookup, so the login first fails in the database stage.
		var (_, backupId) = Run(NewJob("Local"), SqlBackupType.Full, credentials: new JobCredentialsInfo { Server = sql.Server, UserName = "" });

		Assert.Contains(Items("logs", backupId), l => l.GetProperty("actionType").GetString() == "DatabaseEngine"
			&& l.GetProperty("message").GetString().Contains("Login failed"));
		Assert.Single(FolderFiles, f => f.StartsWith("Documents_"));
	}

	[Fact]
	public void ADatabaseThatFailsLeavesTheNextOneBackedUpUnderItsOwnName()
	{
		var job = NewJob("Local");
		(job.Databases, job.Sources) = ("[\"Gone\", \"Sales\"]", "[]");
		var (_, backupId) = Run(job, SqlBackupType.Full);

		Assert.Single(FolderFiles, f => f.StartsWith("sales_"));
		// No archive is left under the failed database's name.
		Assert.DoesNotContain(FolderFiles, f => f.StartsWith("gone_"));
		Assert.Contains(Items("logs", backupId), l => l.GetProperty("severity").GetInt32() == (int)BackupLogSeverty.Critical);
	}

	[Fact]
	public void MaintenanceJobRunsItsScript()
	{
		var job = NewJob("Local");
		job.JobType = 1;
		// The script creates a database and writes a copy-only backup into the work folder; both
		// are checked as files.
		job.MaintenanceScripts = "CREATE DATABASE [Reports]" + Environment.NewLine + "BACKUP DATABASE [Sales]" + Environment.NewLine + "TO DISK = N'" + Path.Combine(work, "maint.bak") + "' WITH COPY_ONLY";
		// Maintenance runs pass SqlBackupType.None.
		var (_, backupId) = Run(job, SqlBackupType.None);

		Assert.True(File.Exists(Path.Combine(sql.DataFolder, "Data", "Reports.mdf")));
		Assert.True(File.Exists(Path.Combine(work, "maint.bak")));
		Assert.Empty(FolderFiles);
		// Only these two actions are logged: no archive or destination steps.
		Assert.Equal(["MaintenanceStarted", "Finished"], Actions(backupId));
		Assert.False(Items("backups", backupId).Single().GetProperty("isRunning").GetBoolean());
	}

	[Fact]
	public void CancelledRunStopsAndIsMarkedStopped()
	{
		// The cancel is issued with the backup id straight after RunJob is called.
		var (_, backupId) = Run(NewJob("Local", "Ftp"), SqlBackupType.Full,
			whileRunning: id => new JobBusiness().CancelJob(id, clientKey, "stopped by the user"));

		Assert.Empty(FolderFiles);
		Assert.Empty(Directory.GetFiles(ftp.Root, "*", SearchOption.AllDirectories));
		Assert.Empty(Items("objects", backupId));
		// Spelled as the action name is logged.
		Assert.Contains("Stoped", Actions(backupId));
		var backup = Items("backups", backupId).Single();
		Assert.True(backup.GetProperty("forced").GetBoolean());
		Assert.False(backup.GetProperty("isRunning").GetBoolean());
		// The id is expected to be gone from the cancel list after the run ends.
		Assert.DoesNotContain(backupId, JobBusiness.CancelJobList);
	}

	[Fact]
	public void RunWithoutLicenceLogsInvalidLicenseAndBacksUpNothing()
	{
		// Taken before the run, so an unchanged value afterwards shows that the server took no
		// backup.
		var lsn = SqlServerHelper.DatabaseLSN(sql.Credentials(), "Sales");
		// Passing JobActions.License instead of "runjob" makes the run log InvalidLicense.
		var (_, backupId) = Run(NewJob("Local", "Ftp"), SqlBackupType.Full, licence: JobActions.License);

		Assert.Equal(["Started", "InvalidLicense", "Finished"], Actions(backupId));
		Assert.Equal(lsn, SqlServerHelper.DatabaseLSN(sql.Credentials(), "Sales"));
		Assert.Empty(FolderFiles);
		Assert.Empty(Items("objects", backupId));
		Assert.False(Items("backups", backupId).Single().GetProperty("isRunning").GetBoolean());
	}

	public void Dispose()
	{
		sql.Dispose();
		ftp.Dispose();
		// A delete that fails with IOException is ignored and leaves the folder behind.
		try { Directory.Delete(work, true); } catch (IOException) { }
	}
}
