using static WelviNia.Defs.Job.Core.Enums;
using WelviNia.Provider.SqlServer;
using System.Data.Common;
using System.Data;
using Microsoft.Data.SqlClient;

namespace WelviNia.Defs.Job;

/// <summary>
/// Sql veritabanları, sunucu ya da yedek dosyasındaki dosya bilgilerini tutan sınıf.
/// </summary>
class DbFileInfo
{
    /// <summary>
    /// Veritabanı adı.
    /// </summary>
    public string DatabseName { get; private set; }
    /// <summary>
    /// Mantıksal dosya adı.
    /// </summary>
    public string Name { get; private set; }
    /// <summary>
    /// Fiziksel dosya adresi.
    /// </summary>
    public string Path { get; private set; }
    /// <summary>
    /// Dosyanın türü.
    /// </summary>
    public DbFileType Type { get; private set; }

    /// <summary>
    /// Yeni bir yeni bir DbFileInfo nesnesi oluşturur.
    /// </summary>
    /// <param name="databaseName">Veritabanı adı.</param>
    /// <param name="name">Mantıksal dosya adı.</param>
    /// <param name="path">Fiziksel dosya adresi.</param>
    /// <param name="type">Dosyanın türü.</param>
    public DbFileInfo(string databaseName, string name, string path, DbFileType type)
    {
        DatabseName = databaseName;
        Name = name;
        Path = path;
        Type = type;
    }

    /// <summary>
    /// elerinde sunucunun olmadığı bir şekilde  Veritabanı Dosyası bilgilerini oluşturur.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="path"></param>
    /// <param name="type"></param>
    public DbFileInfo(string name, string path, DbFileType type)
    {
        Name = name;
        Path = path;
        Type = type;
    }

    /// <summary>
    /// Belirtilen veritabanı için Dosya bilgileri çekmeye yarayacak sql komutunu oluşturur.
    /// </summary>
    /// <param name="connection">Komutun oluşturacağı bağlantı.</param>
    /// <param name="databaseName">Veritabanı adı.</param>
    /// <returns>Veritabanı dosya bilgilerini doldurmaya yarayacak sql komutu.</returns>
    private static SqlCommand CreateSqlCommandForDb(SqlConnection connection, string databaseName)
    {
        SqlCommand command;
        // Versions after 8 read sys.database_files, which needs the target database to be the
        // current one. Version 8 and earlier read sysaltfiles from master. Either way the
        // connection's current database is changed and left changed.
        if (SqlServerHelper.GetSqlServerVersion(connection).Major > 8)
        {
            connection.ChangeDatabase(databaseName);
            command = SqlServerHelper.CreateCommand(connection,
                @"select q1.[name], q1.[physical_name], case when q1.[type] = 1 then 'LOG' else 'DATA' end as [file_type] from sys.database_files q1", 180);
        }
        else
        {
            connection.ChangeDatabase(SqlEnvironment.MasterDatabaseName);
            // In the old catalog, filegroup 0 marks the log file.
            command = SqlServerHelper.CreateCommand(connection,
                @"select q2.[name], q2.[filename] as [physical_name], case when q2.[groupid] = 0 then 'LOG' else 'DATA' end as [file_type] from dbo.sysdatabases q1 inner join dbo.sysaltfiles q2 on q1.dbid = q2.dbid where q1.name = @DatabaseName", 180);
            command.Parameters.Add("@DatabaseName", SqlDbType.VarChar).Value = databaseName;
        }
        return command;
    }
    /// <summary>
    /// Belirtilen sunucu için tüm veritabanları için Dosya bilgileri çekmeye yarayacak sql komutunu oluşturur.
    /// </summary>
    /// <param name="connection">Komutun oluşturacağı bağlantı.</param>
    /// <returns>Veritabanı dosya bilgilerini doldurmaya yarayacak sql komutu.</returns>
    private static SqlCommand CreateSqlCommandForServer(SqlConnection connection)
    {
        // Gives one row per file of every database on the server, with the same columns for both
        // catalog shapes.
        var version = SqlServerHelper.GetSqlServerVersion(connection);
        return SqlServerHelper.CreateCommand(connection,
            version.Major <= 8
                ? "select db_name(q1.[dbid]) as database_name, q1.[name], q1.[filename] as [physical_name], case when q1.[groupid] = 0 then 'LOG' else 'DATA' end as [file_type] from sysaltfiles q1"
                : "select db_name(q1.[database_id]) as database_name, q1.[name], q1.[physical_name], case when q1.[type] = 1 then 'LOG' else 'DATA' end as [file_type] from sys.master_files q1", 180);
    }
    /// <summary>
    /// Belirtilen yedek dosyası içindeki Dosya bilgilerini verir.
    /// </summary>
    /// <param name="connection">Bilgileri çekmek için kullanılacak bağlantı.</param>
    /// <param name="backupFile">Okunacak yedek dosyası.</param>
    /// <returns>Dosya bilgileri.</returns>
    public static DbFileInfo[] GetOfBackupFile(SqlConnection connection, FileInfo backupFile)
    {
        List<DbFileInfo> result = new List<DbFileInfo>();
        using (SqlCommand command =
               SqlServerHelper.CreateCommand(connection, "RESTORE FILELISTONLY FROM DISK = @BackupFilePath", 43200))
        {
            command.Parameters.Add("@BackupFilePath", SqlDbType.NVarChar).Value = backupFile.FullName;
            using (SqlDataReader reader = command.ExecuteReader())
            {
                int logicalNameIndex = reader.GetOrdinal("LogicalName");
                int physicalNameOrdinal = reader.GetOrdinal("PhysicalName");
                int typeOrdinal = reader.GetOrdinal("Type");
                while (reader.Read())
                {
                    string name = reader.GetString(logicalNameIndex);
                    string physicalName = reader.GetString(physicalNameOrdinal);
                    string value = reader.GetString(typeOrdinal);
                    DbFileInfo item = new DbFileInfo(name, physicalName,
                       value == "L" ? DbFileType.Log : DbFileType.Data);
                    result.Add(item);
                }
            }
        }
        // Files read from a backup carry no database name.
        return result.ToArray();
    }
    /// <summary>
    /// Belirtilen veritabanı için dosya bilgilerini verir.
    /// </summary>
    /// <param name="connection">Kullanılacak bağlantı.</param>
    /// <param name="databaseName">Veri tabanı Adı.</param>
    /// <returns>Veritabanın dosya bilgileri.</returns>
    public static DbFileInfo[] GetOfDatabase(SqlConnection connection,  string databaseName)
    {
        List<DbFileInfo> result = new List<DbFileInfo>();
        // A name that is not on the server gives an empty array and no query is run.
        if (SqlServerHelper.GetDatabases(connection).Contains(databaseName))
        {
            using SqlCommand command = CreateSqlCommandForDb(connection, databaseName);
            using SqlDataReader reader = command.ExecuteReader();
            int nameOrdinal = reader.GetOrdinal("name");
            int physicalNameOrdinal = reader.GetOrdinal("physical_name");
            int typeOrdinal = reader.GetOrdinal("file_type");
            while (reader.Read())
            {
                string name = reader.GetString(nameOrdinal);
                string physicalName = reader.GetString(physicalNameOrdinal);
                string value = reader.GetString(typeOrdinal);
                DbFileInfo item = new DbFileInfo(databaseName, name, physicalName,
                    value is "LOG" ? DbFileType.Log : DbFileType.Data);
                result.Add(item);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Belirtilen bağlantı sunucunun tüm veritabanlarının dosyalarını verir.
    /// </summary>
    /// <param name="connection">Kullanılacak SQL sunucu bağlantısı.</param>
    /// <returns>Dosya bilgileri.</returns>
    public static DbFileInfo[] GetOfServer(SqlConnection connection)
    {
        List<DbFileInfo> result = new List<DbFileInfo>();
        using SqlCommand command = CreateSqlCommandForServer(connection);
        using SqlDataReader reader = command.ExecuteReader();
        int databaseNameOrdinal = reader.GetOrdinal("database_name");
        int nameOrdinal = reader.GetOrdinal("name");
        int physicalNameOrdinal = reader.GetOrdinal("physical_name");
        int typeOrdinal = reader.GetOrdinal("file_type");
        while (reader.Read())
        {
            string dtName = reader.GetString(databaseNameOrdinal);
            string name = reader.GetString(nameOrdinal);
            string physicalName = reader.GetString(physicalNameOrdinal);
            string value = reader.GetString(typeOrdinal);
            DbFileInfo item = new DbFileInfo(dtName, name, physicalName,
                value == "LOG" ? DbFileType.Log : DbFileType.Data);
            result.Add(item);
        }

        return result.ToArray();
    }
}
