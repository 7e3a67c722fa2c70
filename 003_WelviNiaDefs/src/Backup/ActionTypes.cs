/*
 * Holds string constants that name backup stages and status events. These include engine start,
 * init and completion steps, disk-space and license conditions, and run lifecycle states. Each
 * value equals the constant's name with the ParameterKey prefix removed. Because they are const,
 * the strings are copied into every referencing assembly at compile time, so changing a value
 * means rebuilding those assemblies.
 */
using System;

namespace WelviNia.Defs.Backup
{
    public class ActionTypes
    {
        public const String ParameterKeyWelviNiaStorageLowDiskSpace = "WelviNiaStorageLowDiskSpace";
        public const String ParameterKeyWelviNiaStorageFullDiskSpace = "WelviNiaStorageFullDiskSpace";
        public const String ParameterKeyWelviNiaStorageLicenseExceed = "WelviNiaStorageLicenseExceed";

        public const String ParameterKeyInvalidLicense = "InvalidLicense";
        public const String ParameterKeyInitializing = "Initializing";
        public const String ParameterKeyStarted = "Started";
        public const String ParameterKeyAlreadyRunning = "AlreadyRunning";
        public const String ParameterKeyMaintenanceStarted = "MaintenanceStarted";

        public const String ParameterKeyInternalError = "InternalError";

        /// <summary>
        /// Free-space readings for the backup and temp drives, kept apart from the storage low and
        /// full disk-space conditions above.
        /// </summary>
        public const String ParameterKeyBackupDriveFreeSpace = "BackupDriveFreeSpace";
        public const String ParameterKeyTempDriveFreeSpace = "TempDriveFreeSpace";

        /// <summary>
        /// Each engine has a base key plus Init and Comp variants, e.g. ArchiveEngineSQL,
        /// ArchiveEngineSQLInit, ArchiveEngineSQLComp; the folder archive and database engines
        /// follow the same pattern.
        /// </summary>
        public const String ParameterKeyArchiveEngineSQL = "ArchiveEngineSQL";
        public const String ParameterKeyArchiveEngineSQLInit = "ArchiveEngineSQLInit";
        public const String ParameterKeyArchiveEngineSQLComp = "ArchiveEngineSQLComp";
        public const String ParameterKeyArchiveEngineFolder = "ArchiveEngineFolder";
        public const String ParameterKeyArchiveEngineFolderInit = "ArchiveEngineFolderInit";
        public const String ParameterKeyArchiveEngineFolderComp = "ArchiveEngineFolderComp";

        public const String ParameterKeyDatabaseEngine = "DatabaseEngine";
        public const String ParameterKeyDatabaseEngineInit = "DatabaseEngineInit";
        public const String ParameterKeyDatabaseEngineComp = "DatabaseEngineComp";

        public const String ParameterKeyFtpEngine = "FtpEngine";

        public const String ParameterKeyOldBackupFileClean = "OldBackupFileClean";

        public const String ParameterKeyFileSystemSend = "FileSystemSend";
        public const String ParameterKeyFileSystemClean = "FileSystemClean";

        public const String ParameterKeyFinished = "Finished";
        public const String ParameterKeyStoped = "Stoped";
        public const String ParameterKeyServiceStoped = "ServiceStoped";

        public const String ParameterKeyMailSended = "MailSended";
    }
}
