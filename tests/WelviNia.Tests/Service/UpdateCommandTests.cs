/*
 * Runs the service's entry point with --update on a new settings folder, which is named by the
 * SettingsPathVariable environment variable, and then inspects the SQLite database it creates. The
 * first run must create the file with five tables. After one table is dropped, a second run must
 * add it back.
 */
using System.Data.SQLite;
using WelviNia.Provider.Business;
using Xunit;

namespace WelviNia.Tests.Service;

/// <summary>--update, through Main as a user runs it, on a settings folder of its own.</summary>
[Collection("SettingsFolder")]
public class UpdateCommandTests
{
	[Fact]
	public void UpdateCreatesAMissingDatabaseAndAddsMissingTables()
	{
		var before = Environment.GetEnvironmentVariable(EnvironmentInfoBase.SettingsPathVariable);
		var dir = Path.Combine(Path.GetTempPath(), "welvinia-update-" + Guid.NewGuid().ToString("N"));
		var main = typeof(WelviNia.Service.WelviNiaService).Assembly.EntryPoint!;
		try
		{
			Environment.SetEnvironmentVariable(EnvironmentInfoBase.SettingsPathVariable, dir);
			// Main receives a string array, so the array is passed to Invoke as the single
			// argument.
			main.Invoke(null, [new[] { "--update" }]);
			var db = "Data Source=" + Path.Combine(dir, "Db", ProductInfo.DatabaseFileName);
			// Tables whose names start with sqlite are SQLite's own and are left out of the count.
			Assert.Equal(5L, Scalar(db, "select count(*) from sqlite_master where type = 'table' and name not like 'sqlite%'"));

			Scalar(db, "drop table [JobCredentials]");
			main.Invoke(null, [new[] { "--update" }]);
			Assert.Equal(1L, Scalar(db, "select count(*) from sqlite_master where name = 'JobCredentials'"));
		}
		finally
		{
			// The variable is restored and the pools are cleared, so later tests see the old
			// folder and no pooled connection keeps the database file open while the folder is
			// deleted.
			Environment.SetEnvironmentVariable(EnvironmentInfoBase.SettingsPathVariable, before);
			SQLiteConnection.ClearAllPools();
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
		}
	}

	private static object? Scalar(string connectionString, string sql)
	{
		using var c = new SQLiteConnection(connectionString);
		c.Open();
		using var cmd = new SQLiteCommand(sql, c);
		return cmd.ExecuteScalar();
	}
}
