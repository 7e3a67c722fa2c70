namespace WelviNia.Defs.Job.Core
{
    public class Enums
    {
        /// <summary>
        /// Stored as a byte, so every value must stay within 0 to 255.
        /// </summary>
        public enum JobType : byte
        {
            Unknown = 0,
            Backup = 1,
            Maintenance = 2
        }
        /// <summary>
        /// Numbering differs from JobBackupType (Full is 1 here but 0 there), so convert by name
        /// rather than by casting the number.
        /// </summary>
        public enum SqlBackupType : byte
        {
            None = 0,
            Full = 1,
            Diff = 2,
            LogTran = 3,
            FullCopy = 4,
            LogTranCopy = 5,
            Folder = 6,
            /// <summary>A SQL Server job as a whole; plan "2" refuses it.</summary>
            MSSQL = 7,
            FULL = Full,
            Log = LogTran,
            /// <summary>Folder archives: no SQL backup is taken.</summary>
            Skip = Folder,
        }

        /// <summary>
        /// Uses -1 for None, so unlike the byte-based enums it cannot be stored in a byte.
        /// </summary>
        public enum JobBackupType
        {
            None = -1,
            Full = 0,
            FullCopy = 1,
            Diff = 2,
            LogTran = 3,
            LogTranCopy = 4,
        }

        public enum RunMode : byte
        {
            Manually = 0,
            Schedule = 1,
            /// <summary>A run started from the server with its BackupId: progress logs are written.</summary>
            Run = Manually,
            /// <summary>Runs that come with BackupId 0 take RunJob's Debug branches, which create the backup record.</summary>
            Debug = Schedule,
            Scheduler = Schedule,
            Backup = Schedule
        }

        /// <summary>Same numbers as Defs.Backup.Severity (Critical is its Error).</summary>
        public enum BackupLogSeverty
        {
            Info = 2,
            Warning = 3,
            Critical = 4
        }

        internal enum DbFileType
        {
            Data = 0,
            Log = 1,
        }

        public enum SqlServerType
        {
            Local = 0,
            Remote = 1,
            Azure = 2
        }

        public enum ArchiveMethod
        {
            MZip,
            M7Zip
        }

        public enum BackupResult
        {
            /// <summary>
            /// Normal Success
            /// </summary>
            Success,

            /// <summary>
            /// An error occured during backup
            /// </summary>
            Failed
        }
    }
}
