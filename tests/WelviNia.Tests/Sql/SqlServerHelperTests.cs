using Microsoft.Data.SqlClient;
using WelviNia.Defs.Job;
using WelviNia.Tests.Fixtures;
using Xunit;
using static WelviNia.Defs.Job.Core.Enums;

namespace WelviNia.Tests.Sql;

public class SqlServerHelperTests
{
	[Fact]
	public void BackupVerifiesAndRestoresTheDatabase()
	{
		using var sql = new SqlServerStandIn();
		var creds = sql.Credentials();
		var file = sql.CreateDatabase("Sales", "orders 1,2,3");
		var folder = SqlServerHelper.GetServerRegValue(creds, "BackupDirectory", "", "MSSQLServer");
		var bak = Path.Combine(folder, "sales" + SqlServerHelper.GetFileSuffix(DateTime.UtcNow) + SqlServerHelper.GetBackupSuffix(SqlBackupType.Full) + ".bak");
		var lsn = SqlServerHelper.DatabaseLSN(creds, "Sales");

		using (var comm = SqlServerHelper.CreateBackupCommand(SqlBackupType.Full, "Sales", bak, creds))
		{
			comm.Connection.Open();
			SqlServerHelper.ExecuteCommandNonQueryAsyncAndWait(comm);
		}
		SqlServerHelper.VerifyDatabaseBak(creds, bak);
		Assert.NotEqual(lsn, SqlServerHelper.DatabaseLSN(creds, "Sales"));

		var damaged = File.ReadAllBytes(bak);
		damaged[^1] ^= 1;
		File.WriteAllBytes(bak + ".bad", damaged);
		Assert.Throws<SqlException>(() => SqlServerHelper.VerifyDatabaseBak(creds, bak + ".bad"));

		File.WriteAllText(file, "lost");
		SqlServerHelper.RestoreDatabase(creds, "Sales", true,
			[new BackupPoint { BackupFile = new FileInfo(bak), BackupType = new DbSqlBackupType(SqlBackupType.Full) }], null);
		Assert.EndsWith("orders 1,2,3", File.ReadAllText(file));
		Assert.Equal(DatabaseInfo.OnlineStatus, DatabaseInfo.GetDatabaseInfo(creds, "Sales").Status);
	}

	[Fact]
	public void WrongPasswordFailsTheLogin()
	{
		using var sql = new SqlServerStandIn();
		var e = Assert.Throws<SqlException>(() => SqlEnvironment.GetDatabases(sql.Credentials("wrong")));
		Assert.Equal(18456, e.Number);
	}
}
