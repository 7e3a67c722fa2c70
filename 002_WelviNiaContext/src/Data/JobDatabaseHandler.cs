/*
 * Stores jobs in the SQLite Job table, where each row keeps a few plain columns next to the whole
 * Job serialized as JSON in JobInfo. Each public method opens a connection from a new
 * ContextDatabaseHandler and calls a private or internal overload. That overload runs its commands
 * under a TransactionHandler from UseTransaction and commits at the end. Reads come back as a
 * deserialized Job, as a JobShortInfo with name, schedule flag and local id, or as Jobs records
 * with every column. SaveJobInfo calls the lookups by JobId and then by ClientJobId to choose
 * between insert and update, and DeleteJobInfo also removes the job's BackupObjects rows.
 */
using WelviNia.Context.Model;
using WelviNia.Defs.DataContext;
using WelviNia.Defs.Job;
using WelviNia.Destination.Core;
using WelviNia.Provider;
using WelviNia.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace WelviNia.Context.Data
{
    public class JobDatabaseHandler
    {
        /// <summary>
        /// Every read of this property creates a new ContextDatabaseHandler.
        /// </summary>
        public ContextDatabaseHandler DatabaseHandler=> new();


        
        public Job GetJobInfo(int jobId)
        {
            using (var connection = this.DatabaseHandler.CreateDbConnection())
            {
                return GetJobInfo(jobId, connection);
            }
        }

        
        /// <summary>
        /// Returns the deserialized JobInfo JSON of the row with this JobId, or null when no row
        /// matches. There is no catch here, so a failing query or bad JSON reaches the caller and
        /// Commit is skipped.
        /// </summary>
        private Job GetJobInfo(int jobId, DbConnection connection, TransactionHandler transaction = null)
        {
            string query = $"select [JobInfo]  from [Job] where [{JobModel.JobId}] = @{JobModel.JobId}";
            Job result = null;
            using (var localTransaction = this.DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Parameters.Add(new SQLiteParameter($"@{JobModel.JobId}", DbType.Int32) { Value = jobId });
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // A NULL JobInfo column is passed to the deserializer as an empty
                            // string, because GetString would throw on NULL.
                            result = JsonConvert.DeserializeObject<Job>(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
                        }
                    }
                }
                TransactionHandler.Commit(localTransaction);
            }
            return result;
        }


        public Job GetJobInfoExt(long ClientJobId)
        {
            using (var connection = this.DatabaseHandler.CreateDbConnection())
            {
                return GetJobInfoExt(ClientJobId, connection);
            }
        }

        /// <summary>
        /// Works like GetJobInfo but matches on ClientJobId. SaveJobInfo uses it to find a row by
        /// that id when no row has the given JobId.
        /// </summary>
        private Job GetJobInfoExt(long ClientJobId, DbConnection connection, TransactionHandler transaction = null)
        {
            string query = $"select [JobInfo]  from [Job] where [{JobModel.ClientJobId}] = @{JobModel.ClientJobId}";
            Job result = null;
            using (var localTransaction = this.DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    command.Parameters.Add(new SQLiteParameter($"@{JobModel.ClientJobId}", DbType.UInt64) { Value = ClientJobId });
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            result = JsonConvert.DeserializeObject<Job>(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
                        }
                    }
                }
                TransactionHandler.Commit(localTransaction);
            }
            return result;
        }

        public Defs.Messasges.Data.Job.JobShortInfo LoadJobShortInfo(long jobId, bool isGlobalId = false)
        {
            using (var connection = this.DatabaseHandler.CreateDbConnection())
            {
                return LoadJobShortInfo(jobId, connection,null,isGlobalId);
            }
        }

        /// <summary>
        /// isGlobalId looks the job up by the server's ClientJobId rather than the local JobId.
        /// </summary>
        private Defs.Messasges.Data.Job.JobShortInfo LoadJobShortInfo(long jobId, DbConnection connection, TransactionHandler transaction = null, bool isGlobalId = false)
        {

            // Whichever column is matched, the result's Id is the row's local JobId. Example:
            // isGlobalId true with 42 finds the row whose ClientJobId is 42 and returns, say, Id 5
            // with that row's name and IsScheduled flag.
            var id = (isGlobalId) ? JobModel.ClientJobId : JobModel.JobId;
            string query = $"select [JobName], [IsScheduled], [JobId] from [Job] where [{id}] = @{id}";
            Defs.Messasges.Data.Job.JobShortInfo result = null;

            using (var localTransaction = this.DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    // The value is bound as UInt64 whichever column is chosen.
                    command.Parameters.Add(new SQLiteParameter($"@{id}", DbType.UInt64) { Value = jobId });
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            var name = reader.GetString(0);
                            var isScheduled = reader.GetBoolean(1);
                            var localJobId = reader.GetInt32(2);

                            result = new Defs.Messasges.Data.Job.JobShortInfo
                            {
                                Id = localJobId,
                                Name = name,
                                IsScheduled = isScheduled,

                            };
                        }

                    }
                }
                TransactionHandler.Commit(localTransaction);
            }
            return result;
        }

        public List<Jobs> ListJobInfo()
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                return ListJobInfo(connection);
            }
        }

        private List<Jobs> ListJobInfo(DbConnection connection, TransactionHandler transaction = null)
        {
            // The column order here fixes the ordinals 0 to 7 that are read below.
            string query = "select  IsScheduled,JobCredentialsId,JobId, JobName, LastModifiedAt, LastRunAt, [JobInfo] ,ClientJobId from [Job] where IsScheduled=1";

            var result = new List<Jobs>();

            using (var localTransaction = this.DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                using (var command = connection.CreateCommand())
                {

                    command.CommandText = query;

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            // Each row becomes one Jobs record. A NULL LastModifiedAt or LastRunAt
                            // becomes default(DateTime).
                            result.Add(new Jobs
                            {
                                IsScheduled = reader.GetBoolean(0),
                                JobCredentialsId = reader.GetInt32(1),
                                JobId = reader.GetInt64(2),
                                JobName = reader.GetString(3),
                                LastModifiedAt = (reader.IsDBNull(4)) ? new DateTime() : reader.GetDateTime(4),
                                LastRunAt = (reader.IsDBNull(5)) ? new DateTime() : reader.GetDateTime(5),
                                JobInfo = JsonConvert.DeserializeObject<Job>(reader.GetString(6)),
                                ClientJobId = reader.GetInt64(7),

                            });
                        }
                    }
                }
                TransactionHandler.Commit(localTransaction);
            }

            return result;
        }


        public Jobs GetJobs(long ClientJobId)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                return GetJobs(ClientJobId, connection);
            }
        }

        /// <summary>
        /// Matches the argument against the JobModel.JobId column. With no match, the empty Jobs
        /// created at the start is returned rather than null. With several matches, the last row
        /// read wins.
        /// </summary>
        private Jobs GetJobs(long JobId, DbConnection connection, TransactionHandler transaction = null)
        {
            string query = $"select  IsScheduled,JobCredentialsId,JobId, JobName, LastModifiedAt, LastRunAt, [JobInfo] ,ClientJobId from [Job] where [{JobModel.JobId}] = @{JobModel.JobId}";

            var result = new Jobs();

            using (var localTransaction = this.DatabaseHandler.UseTransaction(connection, true, transaction))
            {
                using (var command = connection.CreateCommand())
                {

                    command.CommandText = query;
                    command.Parameters.Add(new SQLiteParameter("@JobId", DbType.UInt64) { Value = JobId });
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result = new Jobs
                            {
                                IsScheduled = reader.GetBoolean(0),
                                JobCredentialsId = reader.GetInt32(1),
                                JobId = reader.GetInt64(2),
                                JobName = reader.GetString(3),
                                LastModifiedAt = (reader.IsDBNull(4)) ? new DateTime() : reader.GetDateTime(4),
                                LastRunAt = (reader.IsDBNull(5)) ? new DateTime() : reader.GetDateTime(5),
                                JobInfo = JsonConvert.DeserializeObject<Job>(reader.GetString(6)),
                                ClientJobId = reader.GetInt64(7),

                            };
                        }
                    }
                }
                TransactionHandler.Commit(localTransaction);
            }

            return result;
        }
        public void UpdateJobLastModifiedAt(long jobId)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                UpdateJobLastModifiedAt(jobId, connection);
            }
        }
        /// <summary>
        /// Sets LastRunAt of the row with this JobId to the current UTC time. LastModifiedAt is not
        /// touched.
        /// </summary>
        internal void UpdateJobLastModifiedAt(long jobId, DbConnection connection, TransactionHandler transaction = null)
        {

            var updateQuery = $"update [Job] set [{JobModel.LastRunAt}] = @{JobModel.LastRunAt}  where [{JobModel.JobId}] = @{JobModel.JobId}";

            using var localTransaction = this.DatabaseHandler.UseTransaction(connection, false, transaction);
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = string.Format(updateQuery , JobModel.JobId , JobModel.LastRunAt);
                    
                    command.Parameters.AddRange(new SQLiteParameter[]
                    {
                    new SQLiteParameter("@" + JobModel.JobId, DbType.Int32) { Value = jobId },
                    new SQLiteParameter("@" + JobModel.LastRunAt, DbType.DateTime) { Value = DateTime.UtcNow}
                    });

                    command.ExecuteNonQuery();
                }
                TransactionHandler.Commit(localTransaction);
            }
            catch (Exception)
            {
            }
        }

      
        /// <summary>
        /// Runs the upsert on a new connection with no outer TransactionHandler.
        /// </summary>
        public long SaveJobInfo(long jobId, long ClientJobId, Job destinationData)
        {
            long result = 0;
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                result = SaveJobInfo(jobId, ClientJobId, destinationData, connection);
            }
            return result;
        }
        /// <summary>
        /// Upsert for a job. A positive jobId is checked first, then a positive ClientJobId. The
        /// update is keyed on JobId when a row has jobId, and on ClientJobId otherwise. Returns the
        /// new rowid on insert, jobId on an update by JobId, or 0 on one by ClientJobId.
        /// </summary>
        internal long SaveJobInfo(long jobId, long ClientJobId, Job info, DbConnection connection, TransactionHandler transaction = null)
        {

            long result = jobId;
            bool exists = false;

            if (jobId > 0)
            {
                // Calls the public lookup, which opens its own connection. exists becomes true
                // only when a row with this JobId is found.
                var _temp = LoadJobShortInfo(jobId);
                
                exists = (_temp != null && _temp.Id == jobId);

            }

            if (!exists && ClientJobId > 0)
            {
                // No row has jobId, so the save goes on as one without it: keyed on ClientJobId,
                // and the caller reads the row's JobId.
                jobId = result = 0;
                // This lookup also runs on a separate connection. A non-null Job means a row with
                // this ClientJobId was found.
                var _temp2 = GetJobInfoExt(ClientJobId);
                exists = (_temp2 != null) ? true : false;

            }
            // The insert also writes LastRunAt and ends with last_insert_rowid(), so the reader
            // returns the new JobId. The update leaves LastRunAt as it was.
            var insertQuery = $"insert into [Job] " +
                $"([JobName], [JobInfo], [IsScheduled], [JobCredentialsId], [LastModifiedAt], [ClientJobId], [LastRunAt]) " +
                $"values(@JobName, @JobInfo, @IsScheduled, @JobCredentialsId, @LastModifiedAt, @ClientJobId, @LastRunAt); select last_insert_rowid(); ";
                    
            // @WHEREKEY is a text marker that is replaced by the WHERE clause below. It is not a
            // bound parameter.
            var updateQuery = $"update [Job] " +
                $"set [JobName] = @JobName, [JobInfo] = @JobInfo, [IsScheduled] = @IsScheduled, [JobCredentialsId] = @JobCredentialsId, [LastModifiedAt] = @LastModifiedAt, [ClientJobId] = @ClientJobId @WHEREKEY";

            using var localTransaction = this.DatabaseHandler.UseTransaction(connection, false, transaction);
            try
            {
                using (var command = connection.CreateCommand())
                {
                    if (!exists)
                    {
                        command.CommandText = insertQuery;
                    }
                    else
                    {
                        // A positive jobId at this point means the first lookup found the row.
                        // Example: jobId 0 and ClientJobId 42, with a row for 42, gives where
                        // [ClientJobId] = @ClientJobId.
                        var wherekey = (jobId > 0) ? "where [JobId] = @JobId" : "where [ClientJobId] = @ClientJobId";
                        command.CommandText = updateQuery.Replace("@WHEREKEY", wherekey);
                    }
                    // All parameters are bound whichever statement runs. IsScheduled takes
                    // info.ScheduleConfig, JobCredentialsId takes info.Instance, and JobInfo holds
                    // the whole Job as JSON, which the readers above deserialize.
                    command.Parameters.AddRange(new SQLiteParameter[]
                    {
                    new SQLiteParameter("@JobId", DbType.Int32) { Value = jobId },
                    new SQLiteParameter("@JobName", DbType.String) { Value = info.JobName },
                    new SQLiteParameter("@JobInfo", DbType.String) { Value = JsonConvert.SerializeObject(info)},
                    new SQLiteParameter("@IsScheduled", DbType.Boolean) { Value = info.ScheduleConfig},
                    new SQLiteParameter("@JobCredentialsId", DbType.Int64) { Value = info.Instance},
                    new SQLiteParameter("@LastModifiedAt", DbType.DateTime) { Value = DateTime.UtcNow },
                    new SQLiteParameter("@LastRunAt", DbType.DateTime) { Value = DateTime.UtcNow},
                    new SQLiteParameter("@ClientJobId", DbType.Int64) { Value = ClientJobId}
                    });

                    using var reader = command.ExecuteReader();

                    // Only the insert's trailing select yields a row, so reader.Read() is false
                    // after an update. Example: a new row given rowid 9 makes result 9.
                    if (reader.Read())
                    {
                        result =(int) reader.GetInt64(0);
                    }
                }
                TransactionHandler.Commit(localTransaction);
            }
            catch (Exception ex)
            {
                ExceptionExt.LogError("", nameof(SaveJobInfo), ex);
                throw;
            }

            return result;
        }





        /// <summary>
        /// Returns the jobId it was given, even if the delete removed nothing; a failed delete throws.
        /// </summary>
        public int DeleteJobInfo(int jobId)
        {
            int result = 0;
            using (var connection = this.DatabaseHandler.CreateDbConnection())
            {
                result=jobId;
                DeleteJobInfo(jobId, connection);
            }
            return result;
        }

        /// <summary>
        /// The one value is matched against ClientJobId in Job and against JobId in BackupObjects.
        /// Both deletes run under one TransactionHandler, and Commit follows only when both
        /// succeed.
        /// </summary>
        private void DeleteJobInfo(long jobId, DbConnection connection, TransactionHandler transaction = null)
        {
            
            using var localTransaction = this.DatabaseHandler.UseTransaction(connection, false, transaction);

            try

            {
                //1-Job

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = string.Format("delete from [Job] where [ClientJobId] = @ClientJobId");
                    command.Parameters.Add(new SQLiteParameter("@ClientJobId", DbType.Int64) { Value = jobId });

                    command.ExecuteNonQuery();

                    //2-BackupObjects
                 
                    command.CommandText = "delete from [BackupObjects] where [JobId] = @JobId";
                    command.Parameters.Add(new SQLiteParameter("@JobId", DbType.Int64) { Value = jobId });

                    command.ExecuteNonQuery();
                }

                TransactionHandler.Commit(localTransaction);
            }
            catch (Exception ex)
            {
                ExceptionExt.LogError("", nameof(DeleteJobInfo), ex);
                throw;
            }
        }



    }
}
