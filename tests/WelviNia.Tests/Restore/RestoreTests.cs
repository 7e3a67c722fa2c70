/*
 * Runs real backup jobs through JobBusiness.RunJob, then restores, downloads or moves the archives
 * they made, and checks each step through the backup objects the API recorded. Each instance gets
 * its own client key, temporary working folder and server job id. The constructor saves a token
 * that points at that folder and saves three destinations named Local, Ftp and Storage. Backup
 * records the job, starts the run, waits for it to leave JobActions.RunningJobs and returns the
 * recorded objects. Payload and Restore turn those objects into the call JobBusiness expects, and
 * progress is read from each object's LatestProcess text.
 */
using System.Text.Json;
using Newtonsoft.Json;
using WelviNia.Context.Data;
using WelviNia.Defs.Backup;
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

namespace WelviNia.Tests.Restore;

/// <summary>
/// Restore, download and vendor storage through JobBusiness, on archives a backup run (RunJob with "runjob") made at a
/// folder, an FTP and a storage destination; the SQL Server stand-in, pyftpdlib and the API stand-in serve them.
/// </summary>
[Collection("SettingsFolder")]
public sealed class RestoreTests : IDisposable
{
	/// <summary>
	/// This counter is shared by all instances; Interlocked.Increment hands each instance a
	/// distinct next value (9001, 9002, ...).
	/// </summary>
	static long _serverJobId = 9000;

	readonly SqlServerStandIn sql = new();
	readonly FtpServer ftp = new();
	readonly string clientKey = Guid.NewGuid().ToString("N");
	readonly string work = Directory.CreateTempSubdirectory("welvinia-restore-").FullName;
	readonly long serverJobId = Interlocked.Increment(ref _serverJobId);
	/// <summary>
	/// Backup sets this field and Payload reads it, so a test must run Backup before it builds a
	/// payload.
	/// </summary>
	int localJobId;
	string Source => Path.Combine(work, "Documents");
	string Downloads => Path.Combine(work, "downloads");

	public RestoreTests()
	{
		_ = ApiStandIn.Shared;
		// The working folder holds the backups, the downloads and the storage copies.
		TokenStorage.Save(new TokenData { ClientKey = clientKey, AccessToken = "test-token", WorkingDir = work, IsActive = true });
		sql.CreateDatabase("Sales", "orders 1,2,3");
		Directory.CreateDirectory(Path.Combine(Source, "sub"));
		File.WriteAllText(Path.Combine(Source, "sub", "note.txt"), "remember the milk");
		// The FTP password is stored encrypted with EncryptString, and the same settings serve
		// both the Ftp and the Storage destination.
		var ftpSettings = JsonConvert.SerializeObject(new TestFtp
		{
			Host = ftp.Host, Port = ftp.Port, UserName = ftp.User, Password = ftp.Password.EncryptString(true, false), RemoteFolder = "backups", Days = "30"
		});
		var destinations = new DestinationDatabaseHandler();
		// The Local destination uses the TestFtp settings shape with only RemoteFolder set,
		// pointing at a folder under work.
		destinations.SaveDestination(new DestinationDataInfo { DestinationName = "Local", DestinationType = 1,
			DestinationSettings = JsonConvert.SerializeObject(new TestFtp { RemoteFolder = Path.Combine(work, "dest"), Days = "30" }) });
		destinations.SaveDestination(new DestinationDataInfo { DestinationName = "Ftp", DestinationType = 2, DestinationSettings = ftpSettings });
		destinations.SaveDestination(new DestinationDataInfo { DestinationName = "Storage", DestinationType = 3, DestinationSettings = ftpSettings });
	}

	/// <summary>
	/// Each job backs up the Sales database and the Documents folder to one named destination as an
	/// encrypted 7zip archive; one test later changes ECPassword.
	/// </summary>
	Job NewJob(string destination) => new()
	{
		JobName = "Nightly", ClientKey = clientKey, JobType = 0, ArchiveFormat = "7zip", CompressionLevel = "Normal",
		EncryptionConfig = true, ECPassword = "Job#Secret1", Databases = JsonConvert.SerializeObject(new[] { "Sales" }),
		Sources = JsonConvert.SerializeObject(new[] { Source }), Destinations = JsonConvert.SerializeObject(new[] { destination })
	};

	/// <summary>A backup run as the API starts it; gives the objects the API recorded for it (database first).</summary>
	List<BackupObjects> Backup(Job job, SqlBackupType type)
	{
		// The local id comes from saving the job, and the backup record then links the server id
		// and the local id.
		localJobId = (int)new JobDatabaseHandler().SaveJobInfo(0, serverJobId, job);
		var backupId = BackupsContentHandler.SaveBackup(clientKey, serverJobId, localJobId, (int)type);
		new JobBusiness().RunJob(RunMode.Run, job, sql.Credentials(), localJobId, serverJobId, backupId, type, null, "runjob");
		// The run counts as finished once no entry for this server job id is left in RunningJobs.
		Wait.For(() => !JobActions.RunningJobs.Any(r => r.JobId == serverJobId));
		Thread.Sleep(1100); // archive names carry the second
		// Ordering by ObjectType puts the database object at index 0 and the folder object at
		// index 1, which is how the tests pick them.
		return Objects(backupId).OrderBy(o => o.ObjectType).ToList();
	}

	List<BackupObjects> Objects(long backupId) =>
		BackupsContentHandler.GetBackupObjects(backupId, clientKey).Deserialize<List<BackupObjects>>(JsonSerializerOptions.Web);

	/// <summary>
	/// Reads the object again from the API and gives null once its record has been deleted.
	/// </summary>
	BackupObjects Recorded(BackupObjects o) => Objects(o.BackupId!.Value).SingleOrDefault(x => x.ObjectId == o.ObjectId);

	string Process(BackupObjects o) => Recorded(o)?.LatestProcess;

	BackupDownload Payload(params BackupObjects[] objects) =>
		new() { JobId = serverJobId, ClientJobId = localJobId, BackupId = objects[0].BackupId!.Value, BackupObjects = [.. objects] };

	void Restore(Job job, BackupDownload p) =>
		new JobBusiness().BackupRestore(job, sql.Credentials(), p.ClientJobId, p.JobId, p.BackupId, p.BackupObjects);

	// Restoring ends with every object at 100 and its downloaded archive removed.
	void WaitForRestore(params BackupObjects[] objects) =>
		Wait.For(() => objects.All(o => Process(o) is { } p && (p.EndsWith(" p3suc") || p.StartsWith("Error:")))
			&& (!Directory.Exists(Downloads) || Directory.GetFiles(Downloads).Length == 0));

	string DatabaseFile => Path.Combine(sql.DataFolder, "Data", "Sales.mdf");

	// A change made inside the server: the stand-in's 21-byte header (state, LSN, chain base) stays, the content changes.
	void ChangeDatabase(string content) =>
		File.WriteAllBytes(DatabaseFile, [.. File.ReadAllBytes(DatabaseFile)[..21], .. System.Text.Encoding.UTF8.GetBytes(content)]);

	[Fact]
	public void DatabaseIsRestoredFromALogBackupWithItsFullAndDifferentialOverFtp()
	{
		var job = NewJob("Ftp");
		// Each Backup call is a separate run, and index 0 picks the database object.
		var full = Backup(job, SqlBackupType.Full)[0];
		ChangeDatabase("orders 1,2,3,4");
		var diff = Backup(job, SqlBackupType.Diff)[0];
		ChangeDatabase("orders 1,2,3,4,5");
		var log = Backup(job, SqlBackupType.LogTran)[0];
		// The values 1, 2 and 3 show that a full, a differential and a log backup were recorded,
		// in that order.
		Assert.Equal([1, 2, 3], new[] { full, diff, log }.Select(o => o.SqlBackupType));
		// The database content is overwritten, so only a restore can bring back the content that
		// was backed up.
		ChangeDatabase("lost");

		// The restore asks for the log only; the full and differential backups come with it from the API.
		Restore(job, Payload(log));
		WaitForRestore(full, diff, log);

		// Only the full, the differential and the log applied in turn give content ending with
		// 4,5.
		Assert.EndsWith("orders 1,2,3,4,5", File.ReadAllText(DatabaseFile));
		Assert.All(new[] { full, diff, log }, o => Assert.Equal("Sales p3suc", Process(o)));
		Assert.Equal(DatabaseInfo.OnlineStatus, DatabaseInfo.GetDatabaseInfo(sql.Credentials(), "Sales").Status);
		// No .bak file may be left in the working folder after the restore.
		Assert.Empty(Directory.GetFiles(work, "*.bak"));
	}

	[Fact]
	public void FolderArchiveIsUnpackedToANewPath()
	{
		var job = NewJob("Local");
		var folder = Backup(job, SqlBackupType.Full)[1];
		// With RestorePath set, the archive is unpacked into a new folder and not over the source.
		folder.RestorePath = Path.Combine(work, "restored");

		Restore(job, Payload(folder));
		WaitForRestore(folder);

		Assert.Equal("remember the milk", File.ReadAllText(Path.Combine(work, "restored", "sub", "note.txt")));
		Assert.Equal("Documents p3suc", Process(folder));
	}

	[Fact]
	public void WrongArchivePasswordIsReportedAndNothingIsRestored()
	{
		var job = NewJob("Local");
		var objects = Backup(job, SqlBackupType.Full);
		ChangeDatabase("changed");
		// The archives were made with Job#Secret1, so this password cannot open them.
		job.ECPassword = "not-the-password";

		Restore(job, Payload([.. objects]));
		WaitForRestore([.. objects]);

		Assert.All(objects, o => Assert.StartsWith("Error:", Process(o)));
		// Nothing was restored, so the database keeps its changed content and the source file
		// keeps its text.
		Assert.EndsWith("changed", File.ReadAllText(DatabaseFile));
		Assert.Equal("remember the milk", File.ReadAllText(Path.Combine(Source, "sub", "note.txt")));
	}

	[Fact]
	public void DownloadPutsTheArchivesInTheDownloadsFolderAndTellsTheApi()
	{
		var job = NewJob("Ftp");
		var objects = Backup(job, SqlBackupType.Full);

		var p = Payload([.. objects]);
		new JobBusiness().BackupDownlod(job, sql.Credentials(), p.ClientJobId, p.JobId, p.BackupId, p.BackupObjects);
		// A finished download ends with " p4suc" where a restore ends with " p3suc".
		Wait.For(() => objects.All(o => Process(o)?.EndsWith(" p4suc") == true));

		foreach (var o in objects)
		{
			// The process text names the local file, which must match byte for byte the copy on
			// the FTP root under SFiles.
			var local = Path.Combine(Downloads, Path.GetFileName(o.SFiles));
			Assert.Equal(local + " p4suc", Process(o));
			Assert.Equal(File.ReadAllBytes(Path.Combine(ftp.Root, o.SFiles)), File.ReadAllBytes(local));
		}
	}

	[Fact]
	public void StorageArchiveIsDownloadedThenDeletedWithItsRecord()
	{
		var objects = Backup(NewJob("Storage"), SqlBackupType.Full);
		var userId = "user-" + clientKey;
		ApiStandIn.Shared.SetStorage(userId, new TestFtp
		{
			Host = ftp.Host, Port = ftp.Port, UserName = ftp.User, Password = ftp.Password.EncryptString(true, false)
		}, "");
		var o = objects[0];

		new JobBusiness().BackupDownlodStorage(o.ObjectId, userId, clientKey, [o]);
		// Storage downloads go to WelviNiaStorage under the working folder, not to the downloads
		// folder.
		var local = Path.Combine(work, "WelviNiaStorage", Path.GetFileName(o.SFiles));
		Wait.For(() => Process(o) == local + " p4suc");
		Assert.Equal(File.ReadAllBytes(Path.Combine(ftp.Root, o.SFiles)), File.ReadAllBytes(local));

		new JobBusiness().BackupDeleteStorage(o.ObjectId, userId, clientKey, [o]);
		// Deleting the storage object removes its record and its file on the FTP server; the
		// folder object from the same backup keeps its record.
		Wait.For(() => Recorded(o) == null);
		Assert.False(File.Exists(Path.Combine(ftp.Root, o.SFiles)));
		Assert.NotNull(Recorded(objects[1]));
	}

	public void Dispose()
	{
		sql.Dispose();
		ftp.Dispose();
		// An IOException while deleting the folder is ignored, so disposal can still finish.
		try { Directory.Delete(work, true); } catch (IOException) { }
	}
}
