using WelviNia.Provider.SqlServer;
using WelviNia.Tools;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace WelviNia.Defs.Job;

class DbLocationsInfo
{
    /// <summary>
    /// Veritabanı yedek dosyası dizini.
    /// </summary>
    public string BackupPath { get; }

    /// <summary>
    /// Veritabanı verisi dizini.
    /// </summary>
    public string DataPath { get; }

    /// <summary>
    /// Veritabanı log dizini.
    /// </summary>
    public string LogPath { get; }

    /// <summary>
    /// Hesaplanmış değerlerle yeni bir nesne oluşturur.
    /// </summary>
    /// <param name="dataPath">Veritabanı verisi dizini.</param>
    /// <param name="logPath">Veritabanı log dizini.</param>
    /// <param name="backupPath">Veritabanı yedek dosyası dizini.</param>
    public DbLocationsInfo(string dataPath, string logPath, string backupPath)
    {
        // Every path is stored ending in a separator, so a file name can be appended directly.
        DataPath = GetFixedPath(dataPath);
        LogPath = GetFixedPath(logPath);
        BackupPath = GetFixedPath(backupPath);
    }

    /// <summary>
    /// Belirtilen dosya dizinini dizin yoksa oluşturur.
    /// </summary>
    /// <param name="path">Oluşturulacak veya dizin adı.</param>
    private static void CreateFolderIfNotExists(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        catch (Exception e)
        {
            // Failing to create a folder is only logged; the path is still returned.
            ExceptionExt.LogError("", "DbLocationsInfo", e);
        }
    }
    /// <summary>
    /// Adds a trailing separator unless one is already there. For example "D:\Data" becomes
    /// "D:\Data\". Null and empty values are returned as they are.
    /// </summary>
    private static string GetFixedPath(string path)
    {
        string result;
        if (!string.IsNullOrEmpty(path))
        {
            char c = path.Last();
            if (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)
            {
                result = path;
            }
            else
            {
                result = path + Path.DirectorySeparatorChar;
            }
        }
        else
        {
            result = path;
        }
        return result;
    }
    /// <summary>
    /// Belirtilen SQL bağlantısına (Sql Server) göre konumlandırma bilgilerini verir.
    /// </summary>
    /// <param name="connection">Konumları bulmak için kullanılacak olan SQL bağlantısı.</param>
    /// <param name="createIfNotExists">Konum bilgilerine denk gelen dizinler mevcut değilse oluşturalım mı?.</param>
    /// <returns>Konum bilgileri. Bu bilgilerde veritabanı verisinin dizini, veritabanı logunun dizini, veritabanı
    /// yedek dosyalarının dizini bilgileri tutulur.</returns>
    public static DbLocationsInfo GetLocations(SqlConnection connection, bool createIfNotExists)
    {
        // The backup folder has no fallback and may remain null.
        string backupPath =
            SqlServerHelper.GetServerRegValue(connection, "BackupDirectory", null, "MSSQLServer");
        string logPath = SqlServerHelper.GetServerRegValue(connection, "DefaultLog", null, "MSSQLServer");
        if (string.IsNullOrEmpty(logPath))
        {
            // When no default is set, the log and data folders fall back to the Data folder under
            // the setup data root. For example "C:\SQL" becomes "C:\SQL\Data".
            logPath = SqlServerHelper.GetServerRegValue(connection, "SQLDataRoot", null, "Setup");
            if (!string.IsNullOrEmpty(logPath))
            {
                logPath = Path.Combine(logPath, "Data");
            }
        }
        string dataPath = SqlServerHelper.GetServerRegValue(connection, "DefaultData", null, "MSSQLServer");
        if (string.IsNullOrEmpty(dataPath))
        {
            dataPath = SqlServerHelper.GetServerRegValue(connection, "SQLDataRoot", null, "Setup");
            if (!string.IsNullOrEmpty(dataPath))
            {
                dataPath = Path.Combine(dataPath, "Data");
            }
        }

        if (createIfNotExists)
        {
            // Runs before the paths are normalised. A null or empty path causes Exists to return
            // false and CreateDirectory to throw, and that error is only logged.
            CreateFolderIfNotExists(dataPath);
            CreateFolderIfNotExists(logPath);
            CreateFolderIfNotExists(backupPath);
        }
        DbLocationsInfo result = new DbLocationsInfo(dataPath, logPath, backupPath);
        return result;
    }

}
