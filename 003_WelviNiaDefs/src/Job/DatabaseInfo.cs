using WelviNia.Provider.SqlServer;
using System.Data.Common;
using System.Data;
using Microsoft.Data.SqlClient;

namespace WelviNia.Defs.Job;

/// <summary>
/// Veritabanı bilgilerini temsil eder.
/// </summary>
public class DatabaseInfo
{
    /// <summary>
    /// Sonuç veritabanın çalışır halde olduğunu bildirir.
    /// </summary>
    public const string OnlineStatus = "ONLINE";
    /// <summary>
    /// Sonuç veritabanının çevrim dışı olduğunu bildirir.
    /// </summary>
    public const string OfflineStatus = "OFFLINE";
    /// <summary>
    /// Sonuç veritabanının geri yükleme altında olduğunu bildirir.
    /// </summary>
    public const string RestoringStatus = "RESTORING";
    /// <summary>
    /// Sonuç veritabanının kurtarma altında olduğunu bildirir.
    /// </summary>
    public const string RecoveringStatus = "RECOVERING";
    /// <summary>
    /// Sonuç veritabanının hatalı olma şüphesinde olduğunu bildirir.
    /// </summary>
    public const string SuspectStatus = "SUSPECT";
    /// <summary>
    /// Sonuç veritabanının eriişime kapalı olduğunu bildirir.
    /// </summary>
    public const string EmergencyStatus = "EMERGENCY";
    /// <summary>
    ///		Veritabanı adı.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    ///		Veritabanı durumu.
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    ///		Yeni bir DatabaseInfo oluşturur.
    /// </summary>
    /// <param name="name">Veritabanı Adı.</param>
    /// <param name="status">Veritabanı durumu.</param>
    public DatabaseInfo(string name, string status)
    {
        Name = name;
        Status = status;
    }

    /// <summary>
    ///		master, model, msdb or tempdb.
    /// </summary>
    public bool IsSystem { get; set; }

    public DatabaseInfo(string name, string status, bool isSystem) : this(name, status)
    {
        IsSystem = isSystem;
    }

    /// <summary>
    /// Belirtilen bağlantı bilgilerine göre veritabanı durumunu tek seferlik bağlantı açarak verir.
    /// </summary>
    /// <param name="connectionInfo">Bağlantı bilgileri.</param>
    /// <param name="databaseName">Veritabanı adı.</param>
    /// <returns>Veritabanı durum bilgisi.</returns>
    public static DatabaseInfo GetDatabaseInfo(JobCredentialsInfo connectionInfo, string databaseName)
    {
        DatabaseInfo result;
        // The helper is asked for a connection of its own, which is disposed when the call ends.
        using (SqlConnection connection = SqlServerHelper.CreateSqlConnection(connectionInfo, string.Empty, true))
        {
            result = GetDatabaseInfo(connection, databaseName);
        }
        return result;
    }

    /// <summary>
    /// Belirtilen Sql bölgesindeki bağlantıya göre veritabanı durumunu verir.
    /// </summary>
    /// <param name="connection">Bağlantı bölgesi.</param>
    /// <param name="databaseName">Veritabanı adı.</param>
    /// <returns>Veritabanı durum bilgisi.</returns>
    public static DatabaseInfo GetDatabaseInfo(SqlConnection connection, string databaseName)
    {
        // Returns null when no row comes back or either column is DBNull, for example for an
        // unknown database name.
        DatabaseInfo result;
        bool closeConnArea = false;
        using (SqlCommand command =
               SqlServerHelper.CreateCommand(connection,
                   "SELECT @Database as name, DATABASEPROPERTYEX(@Database, 'Status') as status", 43200))
        {
            command.Parameters.Add("@Database", SqlDbType.NVarChar).Value = databaseName;
            // Only a connection this method opened is closed again; an open one is left as it was.
            if (connection.State == ConnectionState.Closed)
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                closeConnArea = true;
            }

            try
            {
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    int nameOrdinal = reader.GetOrdinal("name");
                    int statusOrdinal = reader.GetOrdinal("status");
                    if (reader.IsDBNull(nameOrdinal) || reader.IsDBNull(statusOrdinal))
                    {
                        return null;
                    }

                    result = new DatabaseInfo(reader.GetString(nameOrdinal), reader.GetString(statusOrdinal));
                }
            }
            finally
            {
                if (closeConnArea)
                {
                    connection.Close();
                }
            }
        }

        return result;
    }

}
