using System.Net.NetworkInformation;
using WelviNia.Tools;
using WelviNia.Provider.SqlServer;
using System.Data.Common;
using System.Threading;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace WelviNia.Defs.Job;

/// <summary>
/// Sql sunucu ile ilgili ortak metotları ve nesneleri içerir.
/// </summary>
public static class SqlEnvironment
{
    /// <summary>
    /// Sunucunun varsayılan örnek adı.
    /// </summary>
    public const string DefaultInstanceName = "MSSQLSERVER";
    /// <summary>
    /// Sunucunun varsayılan örnek takma adı.
    /// </summary>
    public const string DefaultInstanceAlias = ".";
    /// <summary>
    /// Yerel sunucu yolu için oluşturulacak biçim.
    /// </summary>
    public const string LocalInstanceFormat1 = @".\{0}";
    /// <summary>
    /// Veritabanı özelliği için SQL sunucu durum özelliğinin adı.
    /// </summary>
    public const string StatusDatabasePropertyName = "STATUS";
    /// <summary>
    /// Yönetici veritabanı adı.
    /// </summary>
    public const string MasterDatabaseName = "master";
    /// <summary>
    /// Model veritabanı adı.
    /// </summary>
    public const string ModelDatabaseName = "model";
    /// <summary>
    /// Mesaj veritabanı adı.
    /// </summary>
    public const string MsDbdatabaseName = "msdb";
    /// <summary>
    /// Geçici veritabanı adı.
    /// SQL 2005 için belirlenmiştir.
    /// </summary>
    /// <remarks>
    /// Microsoft SQL Server Survival Guide Second Edition (Ebook) Kindle Edition - Brian Knight (Author)
    /// System Data You Must Protect (SQL 2005)
    /// "master"
    /// Contains information about all SQL Server users, logins, and system settings.
    /// Without a current copy of this database, no database can be restored.
    /// "msdb"
    /// Contains all job history, backup tables, and scheduled tasks. Without a backup version of this database,
    /// all backup and operational history will be lost and could never be recovered.
    /// "model"
    /// Contains information about database creation settings. You will rarely alter these settings, but if you did,
    /// you could recreate these settings quickly with a backup copy available.
    /// 
    /// Operational Databases You Should Considering Using SIMPLE Recovery Mode
    /// "distribution"
    /// Contains replication settings used in SQL Server Replication. As long as you have an SSIS or DTS package
    /// describing how the database is replicated, you could recreate it in a matter of minutes.
    /// "tempdb"
    /// Contains temporary objects used by SQL Server. Since it is rebuilt within minutes if an issue occurs,
    /// there is very little value in using a FULL or BULK_LOGGED recovery model, which forces the database to
    /// synchronously write to the transaction log.
    /// Make sure the database growth rate is set high enough so that tempdb is not reinitialized too frequently.
    /// </remarks>
    public const string TempDbDatabasename = "tempdb";

    /// <summary>
    /// Geçerli çalışma olan platform değerlerine göre kayıt defteri görünüm bilgisi verir.
    /// </summary>
    /// <returns>Geçerli platforma göre kayıt defteri görünüm değeri.</returns>
    private static RegistryView GetCurrentRegistryView()
    {            
        // Picks the registry view matching the operating system, not the process, so a 32-bit
        // process on 64-bit Windows still reads the 64-bit hive.
        return Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
    }

    /// <summary>
    /// Checks that the folder can hold a written file. A folder that does not exist is created for
    /// the test, and the topmost missing part is removed again afterwards.
    /// </summary>
    public static void TestWorkingDir(string path)
    {
        string fileName;
        try
        {
            // Only a random file name is taken; no file is created for it, and the test file is
            // written under the given path.
            fileName = Path.GetFileName(Path.GetRandomFileName());
        }
        catch (Exception)
        {
            fileName = "test-file.txt";
        }
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = "test-file.txt";
        }
        DirectoryInfo directory = new DirectoryInfo(path);
        string createdDirName = null;
        if (!directory.Exists)
        {
            // Walks the path from the root down to find the first missing folder. That folder is
            // the one deleted at the end, so folders that already existed are left alone.
            string[] parts =
                directory.FullName.Split(new char[1]
                    {Path.DirectorySeparatorChar}
                );
            StringBuilder folderPath = new StringBuilder();
            foreach (string s in parts)
            {
                // Adds a separator only when the builder does not already end in one. A root such
                // as "C:" therefore becomes "C:\" and not "C:\\".
                if (folderPath.Length > 0 && folderPath[^1] != Path.DirectorySeparatorChar)
                {
                    folderPath.Append(Path.DirectorySeparatorChar);
                }
                folderPath.Append(s);
                if (Directory.Exists(folderPath.ToString()))
                    continue;
                createdDirName = folderPath.ToString();
                break;
            }
            // Creates the whole chain, including every missing parent.
            directory.Create();
        }
        
        string file = Path.Combine(path, fileName);
        File.WriteAllText(file, DateTime.UtcNow.ToString(CultureInfo.InvariantCulture));
        Directory.GetFiles(path, "test-file.txt");
        File.Delete(file);
        if (!string.IsNullOrEmpty(createdDirName))
        {
            // Recursive delete removes every folder this call created beneath the first missing
            // one.
            Directory.Delete(createdDirName, true);
        }
    }

    /// <summary>
    /// Unlike TestWorkingDir, a folder created here is kept after the test.
    /// </summary>
    public static void TestTemporaryFolder(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
        string file = Path.Combine(path, "TestFile.bak");
        string data = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
        File.WriteAllText(file, data);
        Directory.GetFiles(path, "SqlBakTestFile.bak");
        File.Delete(file);
    }

    /// <summary>
    /// Gives a map of server to database map. An empty Server means every local instance found in
    /// the registry is queried instead.
    /// </summary>
    public static Dictionary<string, Dictionary<string, NameValueCollection>> GetAllDatabases(JobCredentialsInfo jobCredentialsInfo,
        string[] properties = null, Func<bool> checkCancel = null)
    {
        $"GetAllDatabases({jobCredentialsInfo.Server} {jobCredentialsInfo.IntegratedSecurity} {jobCredentialsInfo.UserName} {(string.IsNullOrEmpty(jobCredentialsInfo.Password) ? "null" : new string('*', jobCredentialsInfo.Password.Length))} )".LogOnlyVariable();
        Dictionary<string, Dictionary<string, NameValueCollection>> result = new Dictionary<string, Dictionary<string, NameValueCollection>>();
        // Works on a copy so that setting Server in the loop does not change the caller's
        // credentials.
        JobCredentialsInfo connectionInfo = jobCredentialsInfo.Clone() as JobCredentialsInfo;
        if (!string.IsNullOrEmpty(jobCredentialsInfo.Server))
        {
            var d = GetDatabases(jobCredentialsInfo, properties, checkCancel);
            // Keyed by the copy's Server, which equals the caller's value on this branch.
            result.Add(connectionInfo.Server, d);
        }
        else
        {
            foreach (string server in GetSqlServers())
            {
                // On cancel the servers finished so far are returned, not an empty result.
                if (checkCancel != null && checkCancel.Invoke())
                    return result;
                connectionInfo.Server = server;
                Dictionary<string, NameValueCollection> d = GetDatabases(connectionInfo, properties, checkCancel);
                // GetSqlServers lists each instance once, so Add meets no duplicate key.
                result.Add(server, d);
            }
        }

        return result;
    }

    /// <summary>
    /// Yerel ağ üzerindeki Sql sunucularını listeler.
    /// </summary>
    /// <returns>Bulunan sunucuların sıralanmamış listesi.</returns>
    public static List<string> GetSqlServers()
    {
        // Reads the native view first and then, on 64-bit systems, the 32-bit view. An instance
        // listed in both views is kept once; the list is not sorted.
        List<string> result = new List<string>();
        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, GetCurrentRegistryView()))
        {
            using (RegistryKey sqlRegKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
            {
                if (sqlRegKey != null)
                {
                    var servers = GetSqlServers(sqlRegKey);
                    if (servers != null)
                        result.AddRange(servers);
                }
            }
        }
        if (Environment.Is64BitOperatingSystem)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (RegistryKey sqlRegKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                {
                    if (sqlRegKey != null)
                    {
                        var servers = GetSqlServers(sqlRegKey);
                        if (servers != null)
                            result.AddRange(servers);
                    }
                }
            }
        }
        return result.Distinct().ToList();
    }

    /// <summary>
    /// Belirtilen kayıt defteri anahtarındaki bilgilere göre sunucu listesi verir.
    /// </summary>
    /// <param name="sqlRegKey">Verilerin döneceği kayıt anahtarı.</param>
    /// <returns>Bulunan sunucular.</returns>
    private static string[] GetSqlServers(RegistryKey sqlRegKey)
    {
        // A missing value, or one that is not a multi-string, gives null. The default instance
        // maps to "."; a named one such as X maps to ".\X".
        return sqlRegKey.GetValue("InstalledInstances") is not string[] array ? null :
            array.Select(t => t == DefaultInstanceName ? "." : string.Format(LocalInstanceFormat1, t)).ToArray();
    }

    /// <summary>
    /// Returns database names other than tempdb, each mapped to null, or to its requested
    /// properties when any are given.
    /// </summary>
    public static Dictionary<string, NameValueCollection> GetDatabases(JobCredentialsInfo connectionInfo,
        string[] properties = null, Func<bool> checkCancel = null)
    {
        $"GetDatabases({connectionInfo.Server} {connectionInfo.IntegratedSecurity} {connectionInfo.UserName} {(string.IsNullOrEmpty(connectionInfo.Password) ? "null" : new string('*', connectionInfo.Password.Length))} )".LogOnlyVariable();
        Dictionary<string, NameValueCollection> result = new Dictionary<string, NameValueCollection>();
        // A cancel before the query keeps reader null, so only an empty result is returned.
        bool cancel = checkCancel != null && checkCancel.Invoke();
        using (SqlCommand command = SqlServerHelper.CreateSqlCommand(connectionInfo,
                   "SELECT name FROM sys.databases", string.Empty, 43200))
        {
            var c = command.Connection;
            // The helper may hand back an already open connection, so Open is called only when it
            // is not open.
            if (c.State != ConnectionState.Open)
            {
                c.Open();
            }
            try
            {
                SqlDataReader reader = null;
                try
                {
                    try
                    {
                        // Execute the command, building an async loop sleeping while waiting
                        var asyncResult = command.BeginExecuteReader();
                        // Polls the running query every 100 ms so that checkCancel can stop the
                        // wait. On cancel the command is left without EndExecuteReader.
                        while (!asyncResult.IsCompleted)
                        {
                            cancel = checkCancel != null && checkCancel.Invoke();
                            if (cancel)
                                break;
                            Thread.Sleep(100);
                        }

                        if (!cancel)
                            reader = command.EndExecuteReader(asyncResult);
                    }
                    catch (Exception)
                    {
                        // If sys.databases fails, the sp_databases procedure is tried on the same
                        // command. Its first column is also the database name.
                        command.CommandText = "sp_databases";
                        command.CommandType = CommandType.StoredProcedure;
                        // Execute the command, building an async loop sleeping while waiting
                        var asyncResult = command.BeginExecuteReader();
                        while (!asyncResult.IsCompleted)
                        {
                            cancel = checkCancel != null && checkCancel.Invoke();
                            if (cancel)
                                break;
                            Thread.Sleep(100);
                        }

                        if (!cancel)
                            reader = command.EndExecuteReader(asyncResult);
                    }

                    if (reader != null)
                        while (reader.Read())
                        {
                            string name = reader.GetString(0);
                            // tempdb is never listed because it cannot be backed up.
                            if (name == TempDbDatabasename)
                                continue;
                            result.Add(name, null);
                        }
                }
                finally
                {
                    reader?.Close();
                    reader?.Dispose();
                }

                // Properties are read after the reader is closed, because the same connection
                // cannot run another command while a reader is open.
                if (properties is { Length: > 0 })
                {
                    // Keys are copied first because assigning result[name] inside a loop over the
                    // live Keys would break the enumeration.
                    string[] namesClone = result.Keys.ToArray();
                    foreach (string name in namesClone)
                    {
                        var properyValues = properties.Select(x =>
                        {
                            var value = SqlServerHelper.GetDatabasePropertyEx(c, name, x);
                            return new KeyValuePair<string, string>(x, value);
                        }).ToArray();
                        var nameValue = new NameValueCollection();
                        foreach (var item in properyValues)
                        {
                            nameValue.Add(item.Key, item.Value);
                        }
                        result[name] = nameValue;
                    }
                }
            }
            finally
            {
                // The connection is always closed, even if the helper handed it over already open.
                c.Close();
            }
        }
        
        return result;
    }

    /// <summary>
    /// Sistem veritabanlarını listeler.
    /// </summary>
    /// <returns>Sistem veritabanı sıralamasın</returns>
    public static IEnumerable<string> GetSystemDatabases()
    {
        // These four names form a fixed order: master, model, msdb, tempdb.
        yield return MasterDatabaseName;
        yield return ModelDatabaseName;
        yield return MsDbdatabaseName;
        yield return TempDbDatabasename;
    }
}
