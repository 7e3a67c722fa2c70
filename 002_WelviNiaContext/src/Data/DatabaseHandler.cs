/*
 * Base for the SQLite-backed handlers. It builds the database path under the settings folder and
 * creates the file from a bundled script the first time a connection is requested. It hands out
 * unopened connections that switch foreign keys on whenever they open. UseTransaction either
 * reuses a caller's TransactionHandler or starts a new one. ClearDatabase and UpdateDatabase run
 * bundled SQL scripts from Resources against the same file; ClearDatabase wraps its script in
 * Before and After events and follows it with VACUUM.
 */
using WelviNia.Context.Properties;
using WelviNia.Provider.Business;
using WelviNia.Tools;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace WelviNia.Context.Data
{
    public class DatabaseHandler
    {
        /// <summary>
        /// Passed to the connection string builder as Version.
        /// </summary>
        private const int DbmsVersion = 3;

        internal const string VacuumCommandText = "vacuum";

        /// <summary>
        /// Volatile so the double-checked read in DatabasePath sees a fully written path.
        /// </summary>
        private volatile string _databasePath;

        /// <summary>
        /// Static, so every instance serializes file creation and connection setup on one lock,
        /// while _syncRoot below is per instance.
        /// </summary>
        private static readonly object _connectionLock = new object();

        public const string DatabaseFolder = "Db";

        private object _syncRoot = new object();

        #region Properties 
        
        /// <summary>
        /// When left null, the connection string keeps the provider's default pooling.
        /// </summary>
        protected bool? Pooling { get; set; }

        #endregion 

        #region Events 

        public event EventHandler<EventArgs> AfterClearDatabase;
        public event EventHandler<EventArgs> BeforeClearDatabase;

        #endregion

        /// <summary>
        /// Does nothing when the file does not exist. A failure in the clear script is logged, and
        /// the method still goes on to VACUUM and AfterClearDatabase. A VACUUM failure propagates
        /// and skips AfterClearDatabase.
        /// </summary>
        public void ClearDatabase()
        {
            if (File.Exists(DatabasePath))
            {
                RaiseBeforeClearDatabase();

                using (var connection = CreateDbConnection())
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = Resources.ClearRoutinesDatabase;

                        using (var dbTransaction = UseTransaction(connection, false))
                        {
                            try
                            {
                                command.ExecuteNonQuery();

                                TransactionHandler.Commit(dbTransaction);
                            }
                            catch (Exception exc)
                            {
                                ExceptionExt.LogError("", "ClearDatabase", exc);
                            }
                        }
                    }

                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = VacuumCommandText;

                        // VACUUM runs only after the clear transaction is disposed, since SQLite
                        // rejects VACUUM inside an open transaction.
                        using (var dbTransaction = TransactionHandler.BeginFakeTransaction(this, connection, false))
                        {
                            command.ExecuteNonQuery();

                            TransactionHandler.Commit(dbTransaction);
                        }
                    }
                }

                RaiseAfterClearDatabase();
            }
        }

        private void RaiseAfterClearDatabase()
        {
            AfterClearDatabase?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseBeforeClearDatabase()
        {
            BeforeClearDatabase?.Invoke(this, EventArgs.Empty);
        }

        protected string DoGetCreateDatabaseCommandText()
        {
            return Resources.ContextDatabase;
        }

        /// <summary>
        /// Example: settings path S and file name F give S/Db/F, computed once per instance.
        /// </summary>
        protected string DatabasePath
        {
            get
            {
                if (_databasePath is null)
                {
                    lock (_syncRoot)
                    {
                        if (_databasePath is null)
                        {
                            string? settingsPath = EnvironmentInfoBase.GetSettingsPath();

                            string? databaseFileName = ProductInfo.DatabaseFileName;

                            _databasePath = Path.Combine(settingsPath, DatabaseFolder, databaseFileName);
                        }
                    }
                }

                return _databasePath;
            }
        }

        /// <summary>
        /// The file-creation check runs under one lock shared by all instances, as each handler
        /// builds its own instance.
        /// </summary>
        public DbConnection CreateDbConnection()
        {
            return CreateDbConnectionEx();
        }

        protected bool RecreateDbOnCloseConnection { get; set; }

        /// <summary>
        /// When a current transaction is given, isReadOnly is ignored: that transaction's Begin is
        /// called again and the same object is returned, so nested helpers run inside the caller's
        /// transaction.
        /// </summary>
        public TransactionHandler UseTransaction(DbConnection connection, bool isReadOnly = true, TransactionHandler? currentTransaction = null)
        {
            TransactionHandler transaction;

            if (currentTransaction is not null)
            {
                currentTransaction.Begin();

                transaction = currentTransaction;
            }
            else
            {
                transaction = TransactionHandler.BeginTransaction(this, connection, isReadOnly);
            }

            return transaction;
        }

        private DbConnection CreateDbConnectionEx()
        {
            DbConnection connection;

            string databasePath = DatabasePath;

            string connectionString = CreateConnectionString();

            lock (_connectionLock)
            {
                if (!File.Exists(databasePath))
                {
                    string databaseFolderPath = Path.GetDirectoryName(databasePath);

                    if (!Directory.Exists(databaseFolderPath))
                    {
                        Directory.CreateDirectory(databaseFolderPath);
                    }

                    // The create script runs on its own connection, which is opened and closed
                    // before the returned connection exists.
                    CreateDatabase(connectionString);
                }

                connection = SQLiteFactory.Instance.CreateConnection();

                // The same cached empty handler each call; SQLiteLog keeps one copy of it.
                SQLiteFactory.Instance.Log += (sender, args) => { };

                connection.ConnectionString = connectionString;

                connection.StateChange += ConnectionOnStateChange;
            }

            return connection;
        }

        public string UpdateDatabase()
        {
            string query = "dol";

            using (var connection = CreateDbConnection())
            {
                connection.ConnectionString = CreateConnectionString();

                connection.Open();

                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        query = Resources.UpdateRoutines;

                        command.CommandText = Resources.UpdateRoutines;

                        command.CommandType = CommandType.Text;

                        command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }

            return query;
        }

        /// <summary>
        /// Uses a bare factory connection without the StateChange handler, so the create script
        /// runs with SQLite's default foreign-key setting.
        /// </summary>
        private void CreateDatabase(string connectionString)
        {
            using (var connection = SQLiteFactory.Instance.CreateConnection())
            {
                connection.ConnectionString = connectionString;

                connection.Open();

                try
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = DoGetCreateDatabaseCommandText();

                        command.CommandType = CommandType.Text;

                        command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        private string CreateConnectionString()
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();

            builder.DataSource = DatabasePath;

            builder.Version = DbmsVersion;

            builder.DefaultTimeout = 30;

            builder.BusyTimeout = 30;

            // With no Pooling value, the builder's default pooling setting stays in place.
            if (Pooling.HasValue)
            {
                builder.Pooling = Pooling.Value;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// SQLite keeps foreign_keys per connection, so it is set on every Closed to Open
        /// transition, including when the same connection object is reopened.
        /// </summary>
        private void ConnectionOnStateChange(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Open && e.OriginalState == ConnectionState.Closed)
            {
                SetForeignKeyPragma(sender as DbConnection, true);
            }
        }

        protected void SetForeignKeyPragma(DbConnection connection, bool value)
        {
            SetPragma(connection, "foreign_keys", value ? "ON" : "OFF");
        }

        protected void SetPragma(DbConnection connection, string name, string value)
        {
            using DbCommand command = connection.CreateCommand();

            command.CommandText = String.IsNullOrEmpty(value) ? String.Format("PRAGMA {0};", name) : String.Format("PRAGMA {0}={1};", name, value);

            command.ExecuteNonQuery();
        }
    }
}
