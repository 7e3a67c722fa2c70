/*
 * Keeps job credentials in the SQLite JobCredentials table, one row per entry with an id, a Name
 * and a JSON text column holding a serialized JobCredentialsInfo. Each public method creates a
 * connection from a fresh ContextDatabaseHandler and passes it to a private overload that runs in
 * a transaction from UseTransaction. Saving inserts when CredentialsId is 0 and updates otherwise.
 * Reading by id or taking the first row deserializes the JSON, copies the row id into
 * CredentialsId and decrypts Password with CryptographyExt. Query failures are logged and not
 * rethrown, leaving an empty, default or partly filled result.
 */
using WelviNia.Defs.Job;
using WelviNia.Tools.Encryption;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Newtonsoft.Json;
using WelviNia.Tools;

namespace WelviNia.Context.Data
{
    public class ClientContentDatabaseHandler
    {
        /// <summary>
        /// Returns a new ContextDatabaseHandler on every get, so no handler state carries over
        /// between calls.
        /// </summary>
        public ContextDatabaseHandler DatabaseHandler
        {
            get { return new ContextDatabaseHandler(); }
        }

        #region JobCredentials 

        public void DeleteJobCredentials(long id)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                DeleteJobCredentials(id, connection);
            }
        }

        /// <summary>
        /// Deletes the row with this id. An unknown id deletes nothing, and failures are only
        /// logged, so the caller gets no signal either way.
        /// </summary>
        private void DeleteJobCredentials(long id, DbConnection connection, TransactionHandler transaction = null)
        {
            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = string.Format(@"delete from [JobCredentials] where [{0}] = @{0}", "JobCredentialsId");
                        command.Parameters.Add(new SQLiteParameter("@JobCredentialsId", DbType.Int64)
                        { Value = id });

                        command.ExecuteNonQuery();
                    }
                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    ExceptionExt.LogError("", "DeleteJobCredentials", exc);
                }
            }
        }

        public JobCredentialsShortInfo[] GetJobCredentialsShortItems()
        {
            JobCredentialsShortInfo[] items;

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                items = GetJobCredentialsShortItems(connection);
            }

            return items;
        }

        /// <summary>
        /// Returns the id, name and IntegratedSecurity flag of each row, ordered by name. Of the
        /// deserialized JSON, only IntegratedSecurity is kept.
        /// </summary>
        private JobCredentialsShortInfo[] GetJobCredentialsShortItems(DbConnection connection, TransactionHandler transaction = null)
        {
            List<JobCredentialsShortInfo> items = new List<JobCredentialsShortInfo>();

            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = string.Format(@"select [{0}], [{1}], [{2}] from [JobCredentials] order by [{1}]", "JobCredentialsId", "Name", "JobCredentials");
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            int idOrdinal = reader.GetOrdinal("JobCredentialsId");
                            int nameOrdinal = reader.GetOrdinal("Name");
                            int jobCredentialsOrdinal = reader.GetOrdinal("JobCredentials");
                            while (reader.Read())
                            {
                                // A row whose JSON cannot be deserialized throws here and ends the
                                // loop; the catch logs it and the items gathered before it are
                                // returned.
                                items.Add(new JobCredentialsShortInfo
                                {
                                    Id = reader.GetInt32(idOrdinal),
                                    Name = reader.GetString(nameOrdinal),
                                    IsIntegratedSecurity = JsonConvert.DeserializeObject<JobCredentialsInfo>(reader.GetString(jobCredentialsOrdinal)).IntegratedSecurity
                                });
                            }
                        }
                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    ExceptionExt.LogError("", "GetJobCredentialsShortItems", exc);
                }
            }

            return items.ToArray();
        }

        public JobCredentialsInfo SaveJobCredentials(JobCredentialsInfo info)
        {
            JobCredentialsInfo iInfo;

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                iInfo = SaveJobCredentials(info, connection);
            }
            return iInfo;
        }

        public JobCredentialsInfo GetJobCredentialsStorage()
        {
            JobCredentialsInfo info;

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                info = GetJobCredentialsStorage(connection);
            }

            return info;
        }

        /// <summary>
        /// Loads whichever row SQLite returns first, since LIMIT 1 has no order by. With an empty
        /// table the result is a default JobCredentialsInfo with CredentialsId left unset.
        /// </summary>
        private JobCredentialsInfo GetJobCredentialsStorage(DbConnection connection, TransactionHandler transaction = null)
        {
            JobCredentialsInfo info = new JobCredentialsInfo();

            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = String.Format(@"select  * from  [JobCredentials] LIMIT 1");
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The select * result is read by position: column 2 is the JSON
                                // text and column 0 the id, matching the JobCredentialsId, Name,
                                // JobCredentials order named in the short-list query.
                                info = JsonConvert.DeserializeObject<JobCredentialsInfo>(reader.GetString(2));

                                info.CredentialsId = reader.GetInt32(0);
                            }
                        }

                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    ExceptionExt.LogError("", "GetJobCredentials", exc);
                }

                // Decryption runs after the try, so its exceptions reach the caller. It also runs
                // on the default Password when no row was found.
                info.Password = CryptographyExt.DecryptString(info.Password, true);

                return info;
            }
        }

        public JobCredentialsInfo GetJobCredentials(int JobCredentialsId)
        {
            JobCredentialsInfo info;

            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                info = GetJobCredentials(JobCredentialsId, connection);
            }

            return info;
        }

        /// <summary>
        /// Same read as GetJobCredentialsStorage, but for one id. An unknown id yields a default
        /// JobCredentialsInfo whose Password still goes through decryption.
        /// </summary>
        private JobCredentialsInfo GetJobCredentials(int JobCredentialsId, DbConnection connection, TransactionHandler transaction = null)
        {
            JobCredentialsInfo info = new JobCredentialsInfo();

            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = String.Format(@"select * from  [JobCredentials]  where [JobCredentialsId] = @JobCredentialsId");

                        command.Parameters.Add(new SQLiteParameter("@JobCredentialsId", DbType.Int32)
                        { Value = JobCredentialsId });

                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                info = JsonConvert.DeserializeObject<JobCredentialsInfo>(reader.GetString(2));

                                info.CredentialsId = reader.GetInt32(0);
                            }
                        }

                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    ExceptionExt.LogError("", "GetJobCredentials", exc);
                }

                info.Password = CryptographyExt.DecryptString(info.Password, true);

                return info;
            }
        }

        /// <summary>
        /// Upserts one credentials row and returns the same info instance. A CredentialsId of 0
        /// means new: the insert's last_insert_rowid is written back into info.CredentialsId. Any
        /// other value updates that row and leaves the id as it is, even when no row has that id.
        /// </summary>
        private JobCredentialsInfo SaveJobCredentials(JobCredentialsInfo info, DbConnection connection, TransactionHandler transaction = null)
        {
            using (var dbTransaction = DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        if (info.CredentialsId == 0)
                        {
                            command.CommandText = String.Format(@"insert into [JobCredentials] ( [Name],  [JobCredentials]) values( @Name,  @JobCredentials); SELECT last_insert_rowid();");
                        }
                        else
                        {
                            command.CommandText = string.Format(@"update [JobCredentials] set [Name] = @Name, [JobCredentials] = @JobCredentials  where [JobCredentialsId] = @JobCredentialsId");
                            command.Parameters.Add(new SQLiteParameter("@JobCredentialsId", DbType.Int32)
                            { Value = info.CredentialsId });
                        }

                        // The Name column gets the Server value, so the short list is labelled and
                        // ordered by server.
                        command.Parameters.Add(new SQLiteParameter("@Name", DbType.String)
                        { Value = info.Server });

                        // The JSON stores exactly these five fields, and not CredentialsId, which
                        // lives in its own column. Password is written as given, while both
                        // readers decrypt it after loading, so the value stored here is the one
                        // they pass to DecryptString.
                        var sorted = new Dictionary<string, object>
                        {
                            { "Server", info.Server },
                            { "UserName", info.UserName },
                            { "Password", info.Password },
                            { "Domain", info.Domain },
                            { "IntegratedSecurity", info.IntegratedSecurity }
                        };

                        command.Parameters.Add(new SQLiteParameter("@JobCredentials", DbType.String)
                        { Value = JsonConvert.SerializeObject(sorted) });

                        // Only the insert batch returns a row. The update yields none, so Read is
                        // false and the id stays unchanged.
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                info.CredentialsId = reader.GetInt32(0);
                            }
                        }
                    }

                    TransactionHandler.Commit(dbTransaction);
                }
                catch (Exception exc)
                {
                    // On failure the info is still returned; after a failed insert its
                    // CredentialsId is still 0.
                    ExceptionExt.LogError("", "SaveJobCredentials", exc);
                }

                return info;
            }
        }

        #endregion
    }
}
