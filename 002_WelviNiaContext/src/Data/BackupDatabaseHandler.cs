/*
 * Stores and reads backup records in two SQLite tables. BackupObjects rows are upserted by
 * destination, object type, name and destination type. BackupLogs rows are inserted under a new
 * GUID key, listed newest first and deleted by id and key. Each public method creates its own
 * connection and hands it to an internal or private overload, which runs inside a transaction from
 * UseTransaction: a new one, or the caller's when one is passed. The object lookup rethrows its
 * errors; everything else is logged and turned into a default result (0, an empty string or the
 * rows read so far).
 */
using WelviNia.Tools;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using WelviNia.Defs.Backup;

namespace WelviNia.Context.Data
{
    public class BackupDatabaseHandler
    {
        /// <summary>
        /// Each read builds a new ContextDatabaseHandler, so every UseTransaction and
        /// CreateDbConnection call below goes through a separate instance.
        /// </summary>
        public ContextDatabaseHandler DatabaseHandler => new();

        #region BackupObjects 

        /// <summary>
        /// Returns the id of the row matching destination, object type, name and destination type,
        /// or null when none matches; a failed query is logged and rethrown.
        /// </summary>
        private long? GetObjectBackupResultId(long DestinationId, int objectType, string objectName, int destinationType, DbConnection connection, TransactionHandler transaction = null)
        {
            var id = default(long?);

            // Opens a read-only transaction of its own, or begins the caller's transaction again
            // when one is passed.
            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Column names are filled in by string.Format and only the four values
                        // travel as parameters. All four must match, so the same object name under
                        // another destination or type is a different row.
                        command.CommandText = string.Format(@"select [{0}] from [BackupObjects] where [{1}] = {2} and [{3}] = {4} and [{5}] = {6} and [{7}] = {8}", "BackupObjectId", "DestinationId", string.Format("@{0}", "DestinationId"), "ObjectType", string.Format("@{0}", "ObjectType"), "ObjectName", string.Format("@{0}", "ObjectName"), "DestinationType", string.Format("@{0}", "DestinationType"));

                        command.Parameters.AddRange(new SQLiteParameter[]
                        {
                            new SQLiteParameter("@DestinationId", DbType.UInt64)
                            { Value = DestinationId },
                            new SQLiteParameter("@ObjectType", DbType.Int32)
                            { Value = objectType },
                            new SQLiteParameter("@ObjectName", DbType.String)
                            { Value = objectName },
                            new SQLiteParameter("@DestinationType", DbType.Int32)
                            { Value = destinationType }
                        });

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            // The ordinal is taken before Read, so it also works on an empty
                            // result. Only the first returned row is read.
                            int ordinal = reader.GetOrdinal("BackupObjectId");
                            if (reader.Read())
                            {
                                id = reader.GetInt64(ordinal);
                            }
                            else
                            {
                                id = null;
                            }
                        }
                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    // Rethrown, so the caller does not take a failed lookup for "not found" and insert.
                    ExceptionExt.LogError("", "GetObjectBackupResultId", exc);
                    throw;
                }

                return id;
            }
        }

        /// <summary>
        /// Creates a connection for one upsert and disposes it afterwards; returns the row id, or 0
        /// if the save failed before an id was known.
        /// </summary>
        public int SaveBackupObjects(long BackupId, string ObjectName, int ObjectType, long DestinationId, bool IsSuccess, int DestinationType, string SFiles, long JobId)
        {
            int id = 0;

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                id = SaveBackupObject(BackupId, ObjectName, ObjectType, DestinationId, IsSuccess, DestinationType, SFiles, JobId, connection);
            }

            return id;
        }

        /// <summary>
        /// Upserts one BackupObjects row: looks up an existing id for the four-part key, then
        /// either inserts all nine columns or updates only BackupId and BackupTime on the found
        /// row. Example: a second save of the same object with IsSuccess false keeps the stored
        /// IsSuccess, SFiles and JobId from the first insert, and moves BackupId and BackupTime to
        /// the new values.
        /// </summary>
        internal int SaveBackupObject(long BackupId, string ObjectName, int ObjectType, long DestinationId, bool IsSuccess, int DestinationType, string SFiles, long JobId, DbConnection connection, TransactionHandler transaction = null)
        {
            int id = 0;

            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    // A failing lookup rethrows into the catch below, so the method logs it and
                    // returns 0 instead of inserting.
                    long? backupObjectId = GetObjectBackupResultId(DestinationId, ObjectType, ObjectName, DestinationType, connection, transaction);

                    using (DbCommand command = connection.CreateCommand())
                    {
                        // Format index map: 0 BackupObjectId, 1 BackupId, 2 ObjectName, 3
                        // ObjectType, 4 DestinationId, 5 IsSuccess, 6 DestinationType, 7 SFiles, 8
                        // BackupTime, 9 JobId. The insert uses 1 to 9; the update sets 1 and 8 on
                        // the row matching 0.
                        command.CommandText = string.Format(!backupObjectId.HasValue ? @"insert into [BackupObjects] ([{1}], [{2}], [{3}], [{4}], [{5}], [{6}], [{7}], [{8}], [{9}]) values(@{1}, @{2}, @{3}, @{4}, @{5}, @{6}, @{7}, @{8}, @{9}); select last_insert_rowid();"
                                                                       : @"update [BackupObjects] set [{1}] = @{1}, [{8}] = @{8} where [{0}] = @{0}",
                        "BackupObjectId",
                        "BackupId",
                        "ObjectName",
                        "ObjectType",
                        "DestinationId",
                        "IsSuccess",
                        "DestinationType",
                        "SFiles",
                        "BackupTime",
                        "JobId");

                        // The same ten parameters are added for both statements. On insert,
                        // @BackupObjectId carries a null the SQL never references. BackupTime is
                        // always the current UTC time.
                        command.Parameters.AddRange(new SQLiteParameter[]
                        {
                            new SQLiteParameter("@BackupObjectId", DbType.Int64)
                            { Value = backupObjectId },
                            new SQLiteParameter("@BackupId", DbType.Int64)
                            { Value = BackupId },
                            new SQLiteParameter("@JobId", DbType.Int64)
                            { Value = JobId },
                            new SQLiteParameter("@ObjectName", DbType.String)
                            { Value = ObjectName },
                            new SQLiteParameter("@ObjectType", DbType.Int32)
                            { Value = ObjectType },
                            new SQLiteParameter("@DestinationId", DbType.Int32)
                            { Value = DestinationId },
                            new SQLiteParameter("@IsSuccess", DbType.Boolean)
                            { Value = IsSuccess },
                            new SQLiteParameter("@DestinationType", DbType.Int32)
                            { Value = DestinationType },
                            new SQLiteParameter("@SFiles", DbType.String)
                            { Value = SFiles },
                            new SQLiteParameter("@BackupTime", DbType.DateTime)
                            { Value = DateTime.UtcNow }
                        });

                        // Only the insert returns a row, via last_insert_rowid; after an update id
                        // is the updated row's.
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                id = (int)reader.GetInt64(0);
                            }
                            else
                            {
                                id = (int)backupObjectId.Value;
                            }
                        }
                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    // Errors are logged and not rethrown; id keeps whatever was set before the
                    // failure, which is 0 if the statement did not finish.
                    ExceptionExt.LogError("", "SaveBackupObject", exc);
                }

                return id;
            }
        }

        #endregion

        #region BackupLogs 

        public string SaveBackupLogs(long BackupId, string Messages, int Severity, string ActionType)
        {
            string backupKey = "";

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                backupKey = SaveBackupLogs(BackupId, Messages, Severity, ActionType, connection);
            }

            return backupKey;
        }

        /// <summary>
        /// Inserts one log row with a fresh GUID string as BackupKey and the current UTC time, then
        /// selects that key back in the same command. Returns the GUID when the row was written,
        /// and an empty string when the select finds nothing or anything fails (the failure is
        /// logged).
        /// </summary>
        internal string SaveBackupLogs(long BackupId, string Messages, int Severity, string ActionType, DbConnection connection, TransactionHandler transaction = null)
        {
            string backupKey = "";

            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    string saveBackupKey = Guid.NewGuid().ToString();

                    using (var command = connection.CreateCommand())
                    {
                        // Two statements share one command text; the row the reader sees comes
                        // from the trailing select, keyed on the value just inserted.
                        command.CommandText = string.Format(@"insert into [BackupLogs] ([{0}], [{1}], [{2}], [{3}], [{4}], [{5}]) values(@{0}, @{1}, @{2}, @{3}, @{4}, @{5});" +
                                                                    "select  [{4}] from [BackupLogs] where  [{4}] = @{4} ;",
                        "BackupId",
                        "Messages",
                        "Severity",
                        "ActionType",
                        "BackupKey",
                        "Time");

                        command.Parameters.AddRange(new SQLiteParameter[]
                        {
                            new SQLiteParameter("@BackupId", DbType.Int64)
                            { Value = BackupId },
                            new SQLiteParameter("@Messages", DbType.String)
                            { Value = Messages },
                            new SQLiteParameter("@Severity", DbType.Int32)
                            { Value = Severity },
                            new SQLiteParameter("@ActionType", DbType.String)
                            { Value = ActionType },
                            new SQLiteParameter("@BackupKey", DbType.String)
                            { Value = saveBackupKey },
                            new SQLiteParameter("@Time", DbType.DateTime)
                            { Value = DateTime.UtcNow }
                        });

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                backupKey = reader.GetString(0);
                            }
                        }
                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    ExceptionExt.LogError("", "SaveBackupLogs", exc);
                }
                return backupKey;
            }
        }

        public List<BackupLogs> ListBackupLogs()
        {
            List<BackupLogs> list;

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                list = ListBackupLogs(connection);
            }

            return list;
        }

        /// <summary>
        /// Reads every BackupLogs row, newest Time first; datetime(Time) makes the ordering use the
        /// parsed timestamp rather than the raw stored value.
        /// </summary>
        private List<BackupLogs> ListBackupLogs(DbConnection connection, TransactionHandler transaction = null)
        {
            string cmdText = "select  * from [BackupLogs]  " +
                                    "order by datetime(Time) DESC";

            List<BackupLogs> list = new List<BackupLogs>();

            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = cmdText;

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by position, so this relies on the column order
                                // BackupId, Messages, Severity, ActionType, BackupKey, Time. A
                                // NULL in any of them makes the typed getter throw, which ends the
                                // loop.
                                list.Add(new BackupLogs
                                {
                                    BackupId = reader.GetInt64(0),
                                    Messages = reader.GetString(1),
                                    Severity = reader.GetInt32(2),
                                    ActionType = reader.GetString(3),
                                    BackupKey = reader.GetString(4),
                                    Time = reader.GetDateTime(5)
                                });
                            }
                        }
                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    // On failure the rows read before the error are still returned.
                    ExceptionExt.LogError("", "ListBackupLogs", exc);
                }

                return list;
            }
        }

        public string DeleteBackupLog(long BackupId, string BackupKey)
        {
            string id = "";

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                id = DeleteBackupLog(BackupId, BackupKey, connection);
            }

            return id;
        }

        /// <summary>
        /// Deletes the log rows matching both BackupId and BackupKey. Returns the key passed in, or
        /// an empty string if the delete or commit throws. A key that matches no row still comes
        /// back unchanged, because the affected-row count is not checked.
        /// </summary>
        private string DeleteBackupLog(long BackupId, string BackupKey, DbConnection connection, TransactionHandler transaction = null)
        {
            string id = BackupKey;

            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = string.Format(@"delete from [BackupLogs] where [{0}] = @{0} and [{1}] = @{1}", "BackupId", "BackupKey");
                        command.Parameters.Add(new SQLiteParameter("@BackupId", DbType.Int64)
                        { Value = BackupId });
                        command.Parameters.Add(new SQLiteParameter("@BackupKey", DbType.String)
                        { Value = BackupKey });

                        command.ExecuteNonQuery();
                    }
                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    id = "";
                    ExceptionExt.LogError("", "DeleteBackupLog", exc);
                }

                return id;
            }
        }

        #endregion
    }
}
