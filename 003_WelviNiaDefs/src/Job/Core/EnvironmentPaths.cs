/*
 * Works out which folders backups and temporary files use. UserWorkingFolders.GetTempFolder picks
 * Windows\Temp when it exists on Windows versions above major 5, and otherwise the user temp path.
 * It wraps the result in TempFolderInfo, whose GetTempPath adds a per-user subfolder when the path
 * lies under the Windows folder. GetWorkingFolders builds a WorkingFolders pair from that temp
 * path, a SQL Server backup directory or the computer's working directory. WorkingFolders falls
 * back to the same temp lookup when either field is empty.
 */
using System;
using System.IO;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Communication;
using WelviNia.Defs.Local;
using WelviNia.Tools;
using WelviNia.Provider.Business;

namespace WelviNia.Defs.Job.Core
{
    public class TempFolderInfo
    {
        /// <summary>
        /// Both properties are computed once in the constructor from the path and are read-only
        /// from outside.
        /// </summary>
        public bool IsSystem { get; private set; }
        public string DPath { get; private set; }

        public TempFolderInfo(string path)
        {
            DPath = path;
            IsSystem = EvaluateIsSystem(path);
        }

        /// <summary>
        /// A path counts as system when it lies under the Windows folder, compared
        /// case-insensitively after trimming trailing separators; null or empty is never system, nor
        /// is any path where there is no Windows folder.
        /// </summary>
        private static bool EvaluateIsSystem(string path)
        {
            if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
            {
                var winRoot = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                var pathInf = new DirectoryInfo(path);
                if (pathInf.FullName.TrimEnd(Path.DirectorySeparatorChar).StartsWith(winRoot.FullName.TrimEnd(Path.DirectorySeparatorChar), StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        public string GetTempPath()
        {
            // For a system path the user name is appended, e.g. C:\Windows\Temp with user svc
            // becomes C:\Windows\Temp\svc; other paths are returned unchanged.
            return IsSystem ? Path.Combine(DPath, Environment.UserName) : DPath;
        }

        public override string ToString()
        {
            return DPath ?? string.Empty;
        }
    }

    public class UserWorkingFolders
    {
        public string BackupFolder { get; private set; }
        public string TempFolder { get; private set; }

        /// <summary>
        /// computerInfo must not be null, and TempFolder is resolved immediately through
        /// GetTempFolder.
        /// </summary>
        public UserWorkingFolders(ComputerInfo computerInfo)
        {
            BackupFolder = computerInfo.WorkingDir;
            TempFolder = GetTempFolder().GetTempPath();
        }

        public static TempFolderInfo GetTempFolder()
        {
            if (Environment.OSVersion.Version.Major > 5)   //for Vista and greater we check temp folder
            {
                string result;
                try
                {
                    // SpecialFolderOption.Create asks for the folder to be created if missing. An
                    // empty result, a missing Temp subfolder or PlatformNotSupportedException each
                    // fall back to Path.GetTempPath().
                    result = Environment.GetFolderPath(Environment.SpecialFolder.Windows, Environment.SpecialFolderOption.Create);
                    if (!string.IsNullOrEmpty(result))
                    {
                        result = Path.Combine(result, TempEnvironmentVariableName);
                        if (!Directory.Exists(result))
                            result = Path.GetTempPath();
                    }
                    else
                        result = Path.GetTempPath();
                }
                catch (PlatformNotSupportedException)
                {
                    result = Path.GetTempPath();
                }
                return new TempFolderInfo(result);
            }
            return new TempFolderInfo(Path.GetTempPath());
        }


        public const String TempEnvironmentVariableName = "Temp";
        public const String TmpEnvironmentVariableName = "Tmp";

        /// <summary>
        /// Get common valid paths for backup files or temporary files
        /// </summary>
        public static WorkingFolders GetWorkingFolders(JobCredentialsInfo jobCredentialsInfo, string ComputerWorkDir)
        {
            WorkingFolders wf;
            // Replace is case-sensitive and hits every "SYSTEM" in the path. Under the SYSTEM
            // account, C:\Windows\Temp\SYSTEM becomes C:\Windows\Temp\<ProductName>\backup, while
            // a path containing "System" is left alone.
            var tempFolder = GetTempFolder().GetTempPath().Replace("SYSTEM", Path.Combine(ProductInfo.ProductName, "backup"));
            var backupFolder = "";

            // When the credential set has a user name, the backup folder is the "BackupDirectory"
            // value for "MSSQLServer" from SqlServerHelper.GetServerRegValue; otherwise the
            // adjusted temp path doubles as the backup folder.
            if (jobCredentialsInfo != null && !string.IsNullOrEmpty(jobCredentialsInfo.UserName))
            {
                backupFolder = SqlServerHelper.GetServerRegValue(jobCredentialsInfo, "BackupDirectory", string.Empty, "MSSQLServer");
            }
            else
            {
                backupFolder = tempFolder;
            }
            // Overwrite the backup folder by user working folder config!
            if (!string.IsNullOrEmpty(ComputerWorkDir))
                tempFolder = backupFolder = ComputerWorkDir;

            wf = default(WorkingFolders);
            try
            {
                wf = new WorkingFolders()
                {
                    BackupFolder = backupFolder,
                    TempFolder = tempFolder
                };
            }
            catch (Exception ex)
            {
                "".LogError("GetWorkingFolders", ex);
            }
            return wf;
        }
    }

    /// <summary>
    /// default(WorkingFolders) leaves both fields null; the getters below treat null or empty as
    /// not set and fall back.
    /// </summary>
    public struct WorkingFolders
    {
        public string BackupFolder;
        public string TempFolder;

        /// <summary>
        /// Uses one path for both backup and temporary work.
        /// </summary>
        public WorkingFolders(string commonPath)
        {
            BackupFolder = commonPath;
            TempFolder = commonPath;
        }

        /// <summary>
        /// Get backup folder by priority, generally path for work with backup file
        /// </summary>
        public string GetBackupFolder()
        {
            var backupFolder = BackupFolder;
            if (string.IsNullOrEmpty(backupFolder))
            {
                // If the fallback lookup throws, the exception goes to LogError and the original
                // null or empty value is returned.
                try
                {
                    backupFolder = UserWorkingFolders.GetTempFolder().GetTempPath();
                }
                catch (Exception ex)
                {
                    "".LogError("GetBackupFolder", ex);
                }
            }
            return backupFolder;
        }

        /// <summary>
        /// Get temporary work path by priority
        /// </summary>
        public string GetTempFolder()
        {
            var tempFolder = TempFolder;
            if (string.IsNullOrEmpty(tempFolder))
            {
                try
                {
                    tempFolder = UserWorkingFolders.GetTempFolder().GetTempPath();
                }
                catch (Exception ex)
                {
                    "".LogError("GetTempFolder", ex);
                }
            }
            return tempFolder;
        }
    }

}
