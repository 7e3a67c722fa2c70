/*
 * Exercises the local SQLite store through its handlers for jobs, job credentials, destinations,
 * backup logs and backup objects. Each test first deletes the database file so the handlers create
 * it anew. All tests share one file under the settings folder, found through DbFile, so the class
 * joins the SettingsFolder collection and xUnit runs its tests one after another. Scalar opens its
 * own connection and reads rows directly, which checks what the handlers wrote and not only what
 * they read back.
 */
using System.Data.SQLite;
using Newtonsoft.Json.Linq;
using WelviNia.Context.Data;
using WelviNia.Defs.Job;
using WelviNia.Defs.Messasges.Data.Destination;
using WelviNia.Provider.Business;
using WelviNia.Tools.Encryption;
using Xunit;

namespace WelviNia.Tests.Context;

[Collection("SettingsFolder")]
public class ContextStoreTests
{
	/// <summary>
	/// A property rather than a field, so the path is computed on each access from the settings
	/// path in force at that moment.
	/// </summary>
	static string DbFile => Path.Combine(EnvironmentInfoBase.GetSettingsPath(), DatabaseHandler.DatabaseFolder, ProductInfo.DatabaseFileName);

	// Each test starts on a missing file, so the handlers create it from ContextDatabase.
	static void FreshDatabase()
	{
		// File.Delete does not throw on a missing file but does on a missing directory, so the
		// folder is created first; CreateDirectory does nothing if it already exists.
		Directory.CreateDirectory(Path.GetDirectoryName(DbFile));
		File.Delete(DbFile);
	}

	/// <summary>
	/// Returns the first column of the first row. SQLite integers and count(*) come back as long,
	/// which is why the asserts compare with 0L and 8L.
	/// </summary>
	static object Scalar(string sql)
	{
		using var connection = new SQLiteConnection("Data Source=" + DbFile);
		connection.Open();
		using var command = connection.CreateCommand();
		command.CommandText = sql;
		return command.ExecuteScalar();
	}

	[Fact]
	public void JobIsSavedReadListedAndDeleted()
	{
		FreshDatabase();
		var jobs = new JobDatabaseHandler();
		// The job is saved with JobId 0 and ClientJobId 42. The Get and Load calls take the
		// returned local id, while GetJobInfoExt and DeleteJobInfo go by 42.
		long id = jobs.SaveJobInfo(0, 42, new Job { JobName = "nightly", ScheduleConfig = true });
		Assert.True(id > 0);
		Assert.Equal("nightly", jobs.GetJobInfo((int)id).JobName);
		Assert.Equal("nightly", jobs.GetJobInfoExt(42).JobName);
		Assert.Equal(id, jobs.LoadJobShortInfo(id).Id);
		var listed = Assert.Single(jobs.ListJobInfo());
		// JobCredentialsId is 0 here because Instance was not set; the update below shows that
		// Instance is read back as JobCredentialsId.
		Assert.Equal((id, 42L, 0), (listed.JobId, listed.ClientJobId, listed.JobCredentialsId));

		// A second save with the same ClientJobId updates the row instead of adding one.
		jobs.SaveJobInfo(0, 42, new Job { JobName = "renamed", ScheduleConfig = false, Instance = 3 });
		var row = jobs.GetJobs(id);
		// ScheduleConfig false is read back as IsScheduled, and Instance 3 as JobCredentialsId 3.
		Assert.Equal(("renamed", false, 3), (row.JobName, row.IsScheduled, row.JobCredentialsId));
		// After the update the row no longer appears in ListJobInfo, though GetJobs still finds it
		// by id.
		Assert.Empty(jobs.ListJobInfo());

		// A JobId with no row saves to the row found by ClientJobId.
		jobs.SaveJobInfo(id + 1, 42, new Job { JobName = "moved" });
		Assert.Equal("moved", jobs.GetJobInfo((int)id).JobName);

		// Deleting by ClientJobId also removes the job's backup objects.
		new BackupDatabaseHandler().SaveBackupObjects(1, "master", 1, 1, true, 1, "master.7z", 42);
		// The backup object was saved with ClientJobId 42 as its last argument, which ties it to
		// this job, so deleting by 42 removes it too.
		jobs.DeleteJobInfo(42);
		Assert.Null(jobs.GetJobInfo((int)id));
		Assert.Equal(0L, Scalar("select count(*) from [BackupObjects]"));
	}

	[Fact]
	public void CredentialsAreSavedListedReadAndDeleted()
	{
		FreshDatabase();
		var store = new ClientContentDatabaseHandler();
		// The password is encrypted the way the config app sends it, and the ciphertext is kept to
		// compare with the raw row.
		string stored = "pa55".EncryptString(true, true);
		var saved = store.SaveJobCredentials(new JobCredentialsInfo { Server = "127.0.0.1,1433", UserName = "sa", Password = stored });
		Assert.True(saved.CredentialsId > 0);
		// The credentials column holds JSON, and its Password field is the same ciphertext that
		// was saved.
		Assert.Equal(stored, (string)JObject.Parse((string)Scalar("select [JobCredentials] from [JobCredentials]"))["Password"]);

		var item = Assert.Single(store.GetJobCredentialsShortItems());
		// The short item's name is the Server value.
		Assert.Equal((saved.CredentialsId, "127.0.0.1,1433"), (item.Id, item.Name));
		var back = store.GetJobCredentials(saved.CredentialsId);
		// GetJobCredentials returns the password decrypted, while the row keeps it encrypted.
		Assert.Equal(("sa", "pa55"), (back.UserName, back.Password));

		store.DeleteJobCredentials(saved.CredentialsId);
		Assert.Empty(store.GetJobCredentialsShortItems());
	}

	[Fact]
	public void DestinationIsSavedReadAndDeleted()
	{
		FreshDatabase();
		var destinations = new DestinationDatabaseHandler();
		// DestinationSettings is a JSON string that is stored as given.
		int id = destinations.SaveDestination(new DestinationDataInfo { DestinationName = "ftp", DestinationType = 2, DestinationSettings = "{\"Host\":\"127.0.0.1\"}" }).DestinationId;
		Assert.True(id > 0);

		// The name is the upsert key: saving it again updates the same row.
		Assert.Equal(id, destinations.SaveDestination(new DestinationDataInfo { DestinationName = "ftp", DestinationType = 1, DestinationSettings = "{}" }).DestinationId);
		// A failed update (no settings) throws instead of returning the object as if saved.
		Assert.Throws<SQLiteException>(() => destinations.SaveDestination(new DestinationDataInfo { DestinationName = "ftp", DestinationType = 3 }));
		// Lookup by name sees type 1 and settings "{}" from the second save, so the failed third
		// save left the row as it was.
		var byName = destinations.GetDestinationInfo("ftp");
		Assert.Equal((id, (short)1, "{}"), (byName.DestinationId, byName.DestinationType, byName.DestinationSettings));
		// The long overload looks a destination up by id, the string overload by name.
		Assert.Equal("ftp", destinations.GetDestinationInfo((long)id).DestinationName);
		Assert.Equal("ftp", destinations.GetDestinationShortInfo(id).DestinationName);

		destinations.DeleteDestination(id);
		Assert.Null(destinations.GetDestinationInfo("ftp"));
		// Both lookups return null once the row is gone.
		Assert.Null(destinations.GetDestinationShortInfo(id));
	}

	[Fact]
	public void ConcurrentFirstConnectionsCreateTheDatabaseOnce()
	{
		// Ten rounds, each on a missing file. The Barrier releases all eight threads together, so
		// their first connections race to create the database; the test passes when no creation
		// throws.
		for (int round = 0; round < 10; round++)
		{
			FreshDatabase();
			var start = new Barrier(8);
			// LongRunning gives each task its own thread, so all eight reach the barrier at once
			// instead of waiting for pool threads that the barrier would block on.
			Task.WaitAll(Enumerable.Range(0, 8).Select(_ => Task.Factory.StartNew(() =>
			{
				start.SignalAndWait();
				new ContextDatabaseHandler().CreateDbConnection().Dispose();
			}, TaskCreationOptions.LongRunning)).ToArray());
		}
	}

	[Fact]
	public void BackupLogsAndObjectsAreSavedAndListed()
	{
		FreshDatabase();
		var backups = new BackupDatabaseHandler();
		// Each call returns a generated key for its log row, so two calls for backup 7 give two
		// distinct rows.
		string first = backups.SaveBackupLogs(7, "started", 2, "Backup");
		string second = backups.SaveBackupLogs(7, "failed", 4, "Backup");
		var logs = backups.ListBackupLogs();
		Assert.Equal(2, logs.Count);
		Assert.Contains(logs, l => l.BackupKey == first && l.Messages == "started" && l.Severity == 2 && l.BackupId == 7);
		// DeleteBackupLog returns the key of the log it removed.
		Assert.Equal(first, backups.DeleteBackupLog(7, first));
		Assert.Equal(second, Assert.Single(backups.ListBackupLogs()).BackupKey);

		// The same object on the same destination is updated with the newer backup, not added twice.
		int objectId = backups.SaveBackupObjects(7, "master", 1, 3, true, 2, "master.7z", 42);
		Assert.True(objectId > 0);
		// Same object name, arguments and client job, so the existing row's id comes back and the
		// row now holds the newer BackupId 8.
		Assert.Equal(objectId, backups.SaveBackupObjects(8, "master", 1, 3, true, 2, "master.7z", 42));
		Assert.Equal(8L, Scalar("select [BackupId] from [BackupObjects]"));
		Assert.Equal(1L, Scalar("select count(*) from [BackupObjects]"));
	}
}
