using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using static WelviNia.Defs.Job.Core.Enums;

namespace WelviNia.Provider.SqlServer
{
    // Named by the usings of DatabaseInfo, DbFileInfo, DbLocationsInfo and SqlEnvironment. The helper itself is in
    // WelviNia.Defs.Job, because JobBusiness and EnvironmentPaths use it without importing this namespace.
}

namespace WelviNia.Defs.Job
{
    /// <summary>
    /// SQL Server calls shared by the job code: connections and commands from job credentials, server facts
    /// (version, databases, properties, instance registry values, LSN), BACKUP, RESTORE VERIFYONLY and the restore
    /// of a backup chain. Values travel as parameters; BACKUP and RESTORE take the database name as a variable too.
    /// </summary>
    public static class SqlServerHelper
    {
        /// <summary>
        /// A new, closed connection built from the credentials.
        /// </summary>
        public static SqlConnection CreateSqlConnection(JobCredentialsInfo connectionInfo, string initialDatabase, bool asynchronousProcessing)
        {
            return new SqlConnection(JobCredentialsInfo.CreateConnectionString(connectionInfo, initialDatabase, asynchronousProcessing));
        }

        public static SqlCommand CreateCommand(SqlConnection connection, string commandText, int timeout)
        {
            return new SqlCommand(commandText, connection) { CommandTimeout = timeout };
        }

        /// <summary>
        /// A command on a connection of its own, not yet opened; the caller opens and closes command.Connection.
        /// </summary>
        public static SqlCommand CreateSqlCommand(JobCredentialsInfo connectionInfo, string commandText, string initialDatabase, int timeout)
        {
            return CreateCommand(CreateSqlConnection(connectionInfo, initialDatabase, true), commandText, timeout);
        }

        /// <summary>
        /// Opens the connection when it is not open; it is left open for the caller.
        /// </summary>
        private static void Open(SqlConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
        }

        public static Version GetSqlServerVersion(SqlConnection connection)
        {
            Open(connection);
            using var command = CreateCommand(connection, "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion'))", 180);
            return new Version(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture));
        }

        public static IEnumerable<string> GetDatabases(SqlConnection connection)
        {
            Open(connection);
            var result = new List<string>();
            using var command = CreateCommand(connection, "SELECT name FROM sys.databases", 180);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                result.Add(reader.GetString(0));
            return result;
        }

        /// <summary>
        /// DATABASEPROPERTYEX as text; null when the server gives NULL (unknown database or property).
        /// </summary>
        public static string GetDatabasePropertyEx(SqlConnection connection, string database, string property)
        {
            Open(connection);
            using var command = CreateCommand(connection, "SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(@Database, @Property))", 180);
            command.Parameters.Add("@Database", SqlDbType.NVarChar, 128).Value = database;
            command.Parameters.Add("@Property", SqlDbType.NVarChar, 128).Value = property;
            var value = command.ExecuteScalar();
            return value is null or DBNull ? null : (string)value;
        }

        /// <summary>
        /// Reads a value of the instance's registry key (subKey "MSSQLServer" or "Setup") through the server with
        /// xp_instance_regread, which maps the key to the instance; defaultValue when the value is absent.
        /// </summary>
        public static string GetServerRegValue(SqlConnection connection, string valueName, string defaultValue, string subKey)
        {
            Open(connection);
            using var command = CreateCommand(connection, "EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', @Key, @ValueName", 180);
            command.Parameters.Add("@Key", SqlDbType.NVarChar, 256).Value = @"Software\Microsoft\MSSQLServer\" + subKey;
            command.Parameters.Add("@ValueName", SqlDbType.NVarChar, 256).Value = valueName;
            using var reader = command.ExecuteReader();
            return reader.Read() && !reader.IsDBNull(1) ? Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) : defaultValue;
        }

        public static string GetServerRegValue(JobCredentialsInfo connectionInfo, string valueName, string defaultValue, string subKey)
        {
            using var connection = CreateSqlConnection(connectionInfo, string.Empty, true);
            return GetServerRegValue(connection, valueName, defaultValue, subKey);
        }

        /// <summary>
        /// The LSN where the database's next log backup starts. It moves when a backup starts a new chain point
        /// (full or log, not copy-only), so an unchanged value means no other backup came in between. 0 when the
        /// database has no log chain.
        /// </summary>
        public static decimal DatabaseLSN(JobCredentialsInfo connectionInfo, string database)
        {
            using var connection = CreateSqlConnection(connectionInfo, string.Empty, true);
            Open(connection);
            using var command = CreateCommand(connection, "SELECT ISNULL(last_log_backup_lsn, 0) FROM sys.database_recovery_status WHERE database_id = DB_ID(@Database)", 180);
            command.Parameters.Add("@Database", SqlDbType.NVarChar, 128).Value = database;
            return Convert.ToDecimal(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Type part of a backup file name, for example "_FULL" or "_TRAN_LOG"; empty for kinds without a name.
        /// </summary>
        public static string GetBackupSuffix(SqlBackupType backupType)
        {
            string varName = new DbSqlBackupType(backupType).VarName;
            return string.IsNullOrEmpty(varName) ? string.Empty : "_" + varName;
        }

        /// <summary>
        /// Date part of a backup file name, for example "_20240131_235959".
        /// </summary>
        public static string GetFileSuffix(DateTime date)
        {
            return date.ToString("_yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// BACKUP DATABASE or BACKUP LOG of the database to the file (overwritten), on a connection of its own that
        /// is not yet opened. The command has the 12 hour timeout.
        /// </summary>
        public static SqlCommand CreateBackupCommand(SqlBackupType backupType, string database, string backupFile, JobCredentialsInfo connectionInfo)
        {
            string text = backupType switch
            {
                SqlBackupType.Full => "BACKUP DATABASE @Database TO DISK = @BackupFile WITH INIT",
                SqlBackupType.FullCopy => "BACKUP DATABASE @Database TO DISK = @BackupFile WITH COPY_ONLY, INIT",
                SqlBackupType.Diff => "BACKUP DATABASE @Database TO DISK = @BackupFile WITH DIFFERENTIAL, INIT",
                SqlBackupType.LogTran => "BACKUP LOG @Database TO DISK = @BackupFile WITH INIT",
                SqlBackupType.LogTranCopy => "BACKUP LOG @Database TO DISK = @BackupFile WITH COPY_ONLY, INIT",
                _ => throw new ArgumentOutOfRangeException(nameof(backupType), backupType, "No SQL Server backup for this type.")
            };
            var command = CreateSqlCommand(connectionInfo, text, string.Empty, 43200);
            command.Parameters.Add("@Database", SqlDbType.NVarChar, 128).Value = database;
            command.Parameters.Add("@BackupFile", SqlDbType.NVarChar, 4000).Value = backupFile;
            return command;
        }

        /// <summary>
        /// Runs the command asynchronously and waits for it to finish; errors are thrown.
        /// </summary>
        public static int ExecuteCommandNonQueryAsyncAndWait(SqlCommand command)
        {
            return command.ExecuteNonQueryAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// RESTORE VERIFYONLY of the backup file; throws SqlException when the file is not a valid backup.
        /// </summary>
        public static void VerifyDatabaseBak(JobCredentialsInfo connectionInfo, string backupFile)
        {
            using var command = CreateSqlCommand(connectionInfo, "RESTORE VERIFYONLY FROM DISK = @BackupFile", string.Empty, 43200);
            using var connection = command.Connection;
            command.Parameters.Add("@BackupFile", SqlDbType.NVarChar, 4000).Value = backupFile;
            connection.Open();
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Restores the database from a chain: the full backup (its files moved to the server's default data and
        /// log folders, REPLACE when replace is set), then differentials, then logs in their given order, all with
        /// NORECOVERY, and finally RECOVERY. checkCancel, when given, is asked before each step.
        /// </summary>
        public static void RestoreDatabase(JobCredentialsInfo connectionInfo, string database, bool replace, BackupPoint[] points, Func<bool> checkCancel)
        {
            var chain = points.Where(p => p.BackupType.ObjectType is >= 1 and <= 3).OrderBy(p => p.BackupType.ObjectType).ToArray();
            if (chain.Length == 0 || chain[0].BackupType.ObjectType != 1)
                throw new ArgumentException("A restore chain starts with a full backup.", nameof(points));

            using var connection = CreateSqlConnection(connectionInfo, SqlEnvironment.MasterDatabaseName, true);
            Open(connection);
            foreach (var point in chain)
            {
                if (checkCancel != null && checkCancel.Invoke())
                    throw new OperationCanceledException();
                using var command = CreateCommand(connection, null, 43200);
                command.Parameters.Add("@Database", SqlDbType.NVarChar, 128).Value = database;
                command.Parameters.Add("@BackupFile", SqlDbType.NVarChar, 4000).Value = point.BackupFile.FullName;
                var with = new List<string>();
                if (point == chain[0])
                {
                    var locations = DbLocationsInfo.GetLocations(connection, true);
                    var files = DbFileInfo.GetOfBackupFile(connection, point.BackupFile);
                    int dataIndex = 0, logIndex = 0;
                    for (int i = 0; i < files.Length; i++)
                    {
                        // database.mdf, database_1.ndf ... and database_log.ldf, database_log1.ldf ...
                        bool log = files[i].Type == DbFileType.Log;
                        string target = log
                            ? locations.LogPath + database + "_log" + (logIndex == 0 ? "" : logIndex) + ".ldf"
                            : locations.DataPath + database + (dataIndex == 0 ? ".mdf" : "_" + dataIndex + ".ndf");
                        if (log) logIndex++; else dataIndex++;
                        with.Add($"MOVE @Logical{i} TO @Physical{i}");
                        command.Parameters.Add($"@Logical{i}", SqlDbType.NVarChar, 128).Value = files[i].Name;
                        command.Parameters.Add($"@Physical{i}", SqlDbType.NVarChar, 4000).Value = target;
                    }
                    if (replace)
                        with.Add("REPLACE");
                }
                with.Add("NORECOVERY");
                command.CommandText = (point.BackupType.ObjectType == 3 ? "RESTORE LOG" : "RESTORE DATABASE")
                                      + " @Database FROM DISK = @BackupFile WITH " + string.Join(", ", with);
                command.ExecuteNonQuery();
            }

            using var recover = CreateCommand(connection, "RESTORE DATABASE @Database WITH RECOVERY", 43200);
            recover.Parameters.Add("@Database", SqlDbType.NVarChar, 128).Value = database;
            recover.ExecuteNonQuery();
        }
    }
}
