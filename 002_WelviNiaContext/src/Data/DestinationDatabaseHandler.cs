/*
 * Reads, saves and deletes rows of the SQLite Destination table through ADO.NET commands whose
 * column names come from DestinationEntityModel and whose values are bound as parameters. Each
 * public method opens a connection from a new ContextDatabaseHandler and hands it to a private or
 * internal overload of the same name. That overload wraps its work in a TransactionHandler from
 * UseTransaction and calls Commit only after the work succeeds. Lookups return null when no row
 * matches. SaveDestination first looks the name up to choose between update and insert, and
 * DeleteDestination reads the row before removing it so it can raise a Deleted change event
 * through the handler's Handler.
 */
using WelviNia.Defs.DataContext;
using WelviNia.Defs.Messasges.Data.Destination;
using WelviNia.Destination.Core;
using WelviNia.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Text;

namespace WelviNia.Context.Data
{
  public class DestinationDatabaseHandler
    {
        /// <summary>
        /// The property is expression-bodied, so every read of it builds a new
        /// ContextDatabaseHandler and nothing is kept between calls.
        /// </summary>
        public ContextDatabaseHandler DatabaseHandler => new();
      
        /// <summary>
        /// findOfGlobalid makes the match use the DestinationGlobalId column instead of
        /// DestinationId. The connection is disposed as soon as the private overload returns.
        /// </summary>
        public DestinationShortDataInfo GetDestinationShortInfo(int destinationId, bool findOfGlobalid = false)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                return GetDestinationShortInfo(destinationId, connection, findOfGlobalid);
            }
        }

        /// <summary>
        /// Does an exact-name lookup on a connection of its own and returns the id and name, or
        /// null when no row has that name.
        /// </summary>
        public DestinationShortDataInfo GetDestinationShortInfoExt(string destinationName)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                return GetDestinationShortInfoExt(destinationName, connection);
            }
        }

        /// <summary>
        /// Looks up a destination by exact name. Returns null when no row matches. An exception is
        /// logged and rethrown.
        /// </summary>
        private DestinationShortDataInfo GetDestinationShortInfoExt(string destinationName, DbConnection connection)
        {
            DestinationShortDataInfo result = new DestinationShortDataInfo();
            // The using declaration disposes the handler when the method ends, whether after
            // Commit or after an exception.
            using var transaction = this.DatabaseHandler.UseTransaction(connection);

            try
            {
                using var command = connection.CreateCommand();

                // Format slots: {0} is the name column used in the WHERE clause and as the
                // parameter name, while {1} and {2} are the id and name columns that are selected.
                command.CommandText = string.Format("select [{1}], [{2}] from [Destination] where [{0}] = @{0}", DestinationEntityModel.DestinationName, DestinationEntityModel.DestinationId, DestinationEntityModel.DestinationName);
                command.Parameters.Add(new SQLiteParameter("@" + DestinationEntityModel.DestinationName)
                {
                    Value = destinationName
                });

                using var reader = command.ExecuteReader();

                // Only the first row is read, so if several rows share the name, the rest are
                // ignored.
                if (reader.Read())
                {
                    int id = reader.GetOrdinal(DestinationEntityModel.DestinationId);
                    int name = reader.GetOrdinal(DestinationEntityModel.DestinationName);
                    int destinationId = reader.GetInt32(id);
                    string localDestinationName = reader.GetString(name);
                    result = new DestinationShortDataInfo { DestinationId = destinationId, DestinationName = localDestinationName };

                }
                else
                {
                    result = null;
                }

                TransactionHandler.Commit(transaction);

            }
            catch (Exception ex)
            {
                // Rethrown, so SaveDestination does not take a failed lookup for a new name.
                ExceptionExt.LogError("", nameof(GetDestinationShortInfoExt), ex);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns null when no row matches. An exception is logged but not rethrown, and the empty
        /// instance made at the start is then returned rather than null.
        /// </summary>
        private DestinationShortDataInfo GetDestinationShortInfo(int destinationId, DbConnection connection, bool findOfGlobalid = false)
        {
            // Only the WHERE column changes, and the selected columns stay the same, so the result
            // always carries the local DestinationId. Example: findOfGlobalid true with 7 matches
            // the row whose DestinationGlobalId column holds 7 and returns that row's own
            // DestinationId and name.
            string id = findOfGlobalid ? DestinationEntityModel.DestinationGlobalId : DestinationEntityModel.DestinationId;
            DestinationShortDataInfo result = new DestinationShortDataInfo();

            using var transaction = this.DatabaseHandler.UseTransaction(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = string.Format("select [{1}], [{2}] from [Destination] where [{0}] = @{0}", id, DestinationEntityModel.DestinationId, DestinationEntityModel.DestinationName);
                // The parameter name follows the chosen column, so it matches the @{0} placeholder
                // built into the query.
                command.Parameters.Add(new SQLiteParameter("@" + id, DbType.Int32)
                {
                    Value = destinationId
                });

                using var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    int idOrdinal = reader.GetOrdinal(DestinationEntityModel.DestinationId);
                    int name = reader.GetOrdinal(DestinationEntityModel.DestinationName);
                    int localDestinationId = reader.GetInt32(idOrdinal);
                    string destinationName = reader.GetString(name);
                    result = new DestinationShortDataInfo { DestinationId = localDestinationId, DestinationName = destinationName };
                }
                else
                {
                    result = null;
                }

                TransactionHandler.Commit(transaction);

            }
            catch (Exception ex)
            {
                ExceptionExt.LogError("", nameof(GetDestinationShortInfo), ex);
            }

            return result;

        }

        /// <summary>
        /// Reads the type and name of one destination. DeleteDestination uses it to capture them
        /// before the row is removed. The caller's TransactionHandler is passed on to
        /// UseTransaction, so this read runs under the delete's handler. Returns null when no row
        /// matches. An exception is logged, and the empty instance from the start is then returned.
        /// </summary>
        private ConfigurationShortInfo LoadConfigurationShortInfo(long destinationId, DbConnection connection, TransactionHandler transaction)
        {
            ConfigurationShortInfo result = new ConfigurationShortInfo();

            using var localTransaction = DatabaseHandler.UseTransaction(connection, true, transaction);
            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = string.Format(
                    "select [{1}], [{2}], [{0}] from [Destination] where [{0}] = @{0}",
                    DestinationEntityModel.DestinationId,
                    DestinationEntityModel.DestinationType,
                    DestinationEntityModel.DestinationName
                );
                command.Parameters.Add(new SQLiteParameter("@DestinationId", DbType.Int32)
                {
                    Value = destinationId
                });

                using var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    int dtypeIndex = reader.GetOrdinal(DestinationEntityModel.DestinationType);
                    int nameIndex = reader.GetOrdinal(DestinationEntityModel.DestinationName);
                    int idIndex = reader.GetOrdinal(DestinationEntityModel.DestinationId);

                    short dtype = reader.GetInt16(dtypeIndex);
                    string name = reader.GetString(nameIndex);
                    int id = reader.GetInt32(idIndex);
                    // Id is set from the destinationId argument.
                    result = new ConfigurationShortInfo
                    {
                        Id = destinationId,
                        DestinationType = dtype,
                        Name = name
                    };
                }
                else
                {
                    result = null;
                }

                TransactionHandler.Commit(localTransaction);
            }
            catch (Exception ex)
            {
                ExceptionExt.LogError("", nameof(GetDestinationShortInfo), ex);
            }

            return result;
        }


        /// <summary>
        /// Runs the delete on a new connection with no outer TransactionHandler.
        /// </summary>
        public void DeleteDestination(long destinationId)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                DeleteDestination(destinationId, connection);
            }
        }

        /// <summary>
        /// Deletes one Destination row by id. A failure is logged and rethrown.
        /// </summary>
        private void DeleteDestination(long destinationId, DbConnection connection, TransactionHandler transaction = null)
        {
            ConfigurationShortInfo destinationInfo = new ConfigurationShortInfo();
            using var command = connection.CreateCommand();

            command.CommandText = string.Format("delete from [Destination] where [{0}] = @{0}", DestinationEntityModel.DestinationId);
            command.Parameters.Add(new SQLiteParameter("@" + DestinationEntityModel.DestinationId)
            {
                Value = destinationId
            });

            using (var localTransaction = this.DatabaseHandler.UseTransaction(connection, false, transaction))
            {
                try
                {
                    // The read must come before ExecuteNonQuery, because once the row is deleted
                    // its name and type are gone and the event would have nothing to carry.
                    destinationInfo = LoadConfigurationShortInfo(destinationId, connection, localTransaction);
                    command.ExecuteNonQuery();
                    // Commit runs only after both the read and the delete succeed.
                    TransactionHandler.Commit(localTransaction);
                }
                catch(Exception ex)
                {
                    ExceptionExt.LogError("", nameof(DeleteDestination), ex);
                    throw;
                }
            }
            // This runs after the transaction's using block has ended, so the event follows the
            // commit and the disposal of the handler.
            var handler= DatabaseHandler.Handler;
            // If the row never existed, destinationInfo is null and no event is raised. A failed
            // delete is rethrown above, so no event follows it.
            if (handler != null && destinationInfo != null)
            {
                handler.RaiseDestinationChanged(destinationInfo, EntityAction.Deleted);
            }
        }

        /// <summary>
        /// Looks a destination up by exact name and returns its id, name, settings text and type,
        /// or null when no row matches.
        /// </summary>
        public DestinationDataInfo GetDestinationInfo(string destinationName)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                return GetDestinationInfo(destinationName, connection);
            }
        }

        /// <summary>
        /// An exception is logged, not rethrown, and the empty DestinationDataInfo created at the
        /// start is then returned.
        /// </summary>
        private DestinationDataInfo GetDestinationInfo(string destinationName, DbConnection connection)
        {
            DestinationDataInfo result = new DestinationDataInfo();
            using var transaction = this.DatabaseHandler.UseTransaction(connection);

            try
            {
                using var command = connection.CreateCommand();

                // {1} is both a selected column and the WHERE column and parameter name.
                command.CommandText = string.Format("select [{0}], [{1}],[{2}] ,[{3}]  from [Destination] where [{1}] = @{1}",
                  DestinationEntityModel.DestinationId,
                    DestinationEntityModel.DestinationName,    
                    DestinationEntityModel.DestinationSettings,
                    DestinationEntityModel.DestinationType
          );
                command.Parameters.Add(new SQLiteParameter("@" + DestinationEntityModel.DestinationName, DbType.String) { Value = destinationName });

                using var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    int id = reader.GetOrdinal(DestinationEntityModel.DestinationId);
                    int name = reader.GetOrdinal(DestinationEntityModel.DestinationName);
                    int destinationSettings = reader.GetOrdinal(DestinationEntityModel.DestinationSettings);
                    int destinationType = reader.GetOrdinal(DestinationEntityModel.DestinationType);
                    int destinationId = reader.GetInt32(id);
                    string destinationName2 = reader.GetString(name);
                    string destinationSettings2 = reader.GetString(destinationSettings);
                    // DestinationType is read as Int16, the same width SaveDestination binds it
                    // with.
                    short destinationType2 = reader.GetInt16(destinationType);


                    result = new DestinationDataInfo { DestinationId = destinationId, DestinationName = destinationName2, DestinationSettings = destinationSettings2, DestinationType = destinationType2 };
                   
                }
                else
                {
                    result = null;
                }

                TransactionHandler.Commit(transaction);

            }
            catch (Exception ex)
            {
                ExceptionExt.LogError("", nameof(GetDestinationInfo), ex);
            }

            return result;
        }

        public DestinationDataInfo GetDestinationInfo(long destinationId)
        {
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                return GetDestinationInfo(destinationId, connection);
            }
        }

        /// <summary>
        /// Works like the name lookup but matches on DestinationId. The id is bound as Int64 and
        /// read back as Int32.
        /// </summary>
        private DestinationDataInfo GetDestinationInfo(long destinationId, DbConnection connection)
        {

            DestinationDataInfo result = new DestinationDataInfo();
            using var transaction = this.DatabaseHandler.UseTransaction(connection);

            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = string.Format("select [{0}], [{1}],[{2}] ,[{3}]  from [Destination] where [{0}] = @{0}",
                    DestinationEntityModel.DestinationId,
                    DestinationEntityModel.DestinationName,
                    DestinationEntityModel.DestinationSettings,
                    DestinationEntityModel.DestinationType
          );
                command.Parameters.Add(new SQLiteParameter("@" + DestinationEntityModel.DestinationId, DbType.Int64) { Value = destinationId });

                using var reader = command.ExecuteReader();

                if (reader.Read())
                {
                    int id = reader.GetOrdinal(DestinationEntityModel.DestinationId);
                    int name = reader.GetOrdinal(DestinationEntityModel.DestinationName);
                    int destinationSettings = reader.GetOrdinal(DestinationEntityModel.DestinationSettings);
                    int destinationType = reader.GetOrdinal(DestinationEntityModel.DestinationType);
                    int destinationId2 = reader.GetInt32(id);
                    string destinationName2 = reader.GetString(name);
                    string destinationSettings2 = reader.GetString(destinationSettings);
                    short destinationType2 = reader.GetInt16(destinationType);


                    result = new DestinationDataInfo { DestinationId = destinationId2, DestinationName = destinationName2, DestinationSettings = destinationSettings2, DestinationType = destinationType2 };

                }
                else
                {
                    result = null;
                }

                TransactionHandler.Commit(transaction);

            }
            catch (Exception ex)
            {
                ExceptionExt.LogError("", nameof(GetDestinationInfo), ex);
            }

            return result;
        }

        /// <summary>
        /// Opens a connection for the save and disposes it afterwards. The name lookup inside the
        /// save opens one more.
        /// </summary>
        public DestinationDataInfo SaveDestination(DestinationDataInfo destinationData)
        {
            DestinationDataInfo result = new DestinationDataInfo();
            using (var connection = DatabaseHandler.CreateDbConnection())
            {
                result = SaveDestination(destinationData, connection);
            }
            return result;
        }
        /// <summary>
        /// Upserts by name. If a row has the same DestinationName, it is updated in place and its
        /// DestinationId is copied into info. Otherwise a new row is inserted and
        /// info.DestinationId is set to the new rowid.
        /// </summary>
        internal DestinationDataInfo SaveDestination(DestinationDataInfo info, DbConnection connection, TransactionHandler transaction = null)
        {
            var update = false;
            // This lookup runs on its own connection and transaction before this method's
            // transaction begins, so the choice between insert and update is made outside it.
            var checkinfo = GetDestinationShortInfoExt(info.DestinationName);
            if (checkinfo != null)
            {
                // Both the SQL match and this C# string comparison must hold for an update. A
                // non-null checkinfo whose name differs from info's leaves update false, which
                // leads to an insert.
                update = (checkinfo.DestinationName == info.DestinationName) ? true : false;
                if (update)
                {
                    info.DestinationId = checkinfo.DestinationId;
                }
            }
            // The insert fills slots {1} to {4} and ends with last_insert_rowid(), so the reader
            // yields the new id. The update sets the same four columns and uses {0},
            // DestinationId, only in its WHERE clause.
            var insertQuery = "insert into [Destination] ([{1}], [{2}], [{3}], [{4}]) values(@{1}, @{2}, @{3}, @{4}); select last_insert_rowid(); ";
            var updateQuery = "update [Destination] set [{1}] = @{1}, [{2}] = @{2}, [{3}] = @{3}, [{4}] = @{4}  where [{0}] = @{0}";

            using var transactionHolder = this.DatabaseHandler.UseTransaction(connection, false, transaction);
            try
            {
                using var command = connection.CreateCommand();

                command.CommandText = string.Format
                    (
                        update ? updateQuery : insertQuery,
                        DestinationEntityModel.DestinationId,
                        DestinationEntityModel.DestinationType,
                        DestinationEntityModel.DestinationName,
                        DestinationEntityModel.DestinationSettings,
                        DestinationEntityModel.LastModifiedAt
                    );
                // All five parameters are bound for either statement. The insert never refers to
                // @DestinationId, so that value matters only for an update. LastModifiedAt is
                // always stamped with the current UTC time.
                command.Parameters.AddRange(new SQLiteParameter[]
                {
                    new SQLiteParameter("@" + DestinationEntityModel.DestinationId, DbType.Int32) { Value = info.DestinationId },
                    new SQLiteParameter("@" + DestinationEntityModel.DestinationType, DbType.Int16) { Value = info.DestinationType },
                    new SQLiteParameter("@" + DestinationEntityModel.DestinationName, DbType.String) { Value = info.DestinationName },
                    new SQLiteParameter("@" + DestinationEntityModel.DestinationSettings, DbType.String) { Value = info.DestinationSettings },
                    new SQLiteParameter("@" + DestinationEntityModel.LastModifiedAt, DbType.DateTime) { Value = DateTime.UtcNow},
                });

                using var reader = command.ExecuteReader();

                // Only the insert returns a row. Example: a new name inserted as rowid 12 sets
                // info.DestinationId to 12. An update returns no row, so the id taken from
                // checkinfo stays.
                if (reader.Read())
                {
                    info.DestinationId = (int)reader.GetInt64(0);
                }
                TransactionHandler.Commit(transactionHolder);
            }
            catch (Exception ex)
            {
                ExceptionExt.LogError("", nameof(SaveDestination), ex);
                throw;
            }

            // The same instance that was passed in is returned, with its DestinationId set. A
            // failed insert or update is logged and rethrown.
            return info;
        }



    }
}
