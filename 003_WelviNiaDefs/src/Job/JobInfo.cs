/*
 * Models a job description as a tree of plain classes with no serialization attributes. JobInfo at
 * the root points to database, folder, compression, credential, mail and script sections, each
 * split into smaller holders. Flags, timeouts, ports and levels are all strings, and list-like
 * members are typed object, so the code that fills or reads the tree decides their formats and
 * runtime types. Nested sections start null and must be checked level by level.
 */
namespace WelviNia.Defs.Job
{
    public class JobInfo
    {
        public string JobType { get; set; }
        public string LocalStorageMethod { get; set; }
        public string OutputFormat { get; set; }
        public string IsBackupToSubFolders { get; set; }
        /// <summary>
        /// Database and folder sections are separate properties, and nothing here requires either
        /// one to be set.
        /// </summary>
        public Databasebackupinfo DatabaseBackupInfo { get; set; }
        public Folderbackupinfo FolderBackupInfo { get; set; }
        public Compressioninfo CompressionInfo { get; set; }
        public Jobcredentials JobCredentials { get; set; }
        public Emailinfo EmailInfo { get; set; }
        public Jobscripts JobScripts { get; set; }
    }

    public class Databasebackupinfo
    {
        public Connectioninfo ConnectionInfo { get; set; }
        public string AllNonSystemDatabases { get; set; }
        public Databasebackupconditions DatabaseBackupConditions { get; set; }
        /// <summary>
        /// A string, unlike the int? Timeout on JobCredentialsInfo, so it must be parsed before
        /// use.
        /// </summary>
        public string DbTimeout { get; set; }
        public Backupoptions BackupOptions { get; set; }
        public Databases Databases { get; set; }
        /// <summary>
        /// Typed object, so any value fits and readers must test its runtime type; the same holds
        /// for every object member in this file.
        /// </summary>
        public object ExcludeDatabases { get; set; }
    }

    /// <summary>
    /// Separate from JobCredentialsInfo; IntegratedSecurity is text here rather than bool.
    /// </summary>
    public class Connectioninfo
    {
        public string Server { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string IntegratedSecurity { get; set; }
    }

    public class Databasebackupconditions
    {
        public string RecoveryModelNotSupportedBackupCommand { get; set; }
        public Databasestatebackupaction DatabaseStateBackupAction { get; set; }
    }

    public class Databasestatebackupaction
    {
        public string BackupCommand { get; set; }
        public object DatabaseStates { get; set; }
    }

    /// <summary>
    /// Each option is a string flag, not a bool.
    /// </summary>
    public class Backupoptions
    {
        public string EnableCheckSum { get; set; }
        public string VerifyAfterBackup { get; set; }
        public string CopyOnly { get; set; }
    }

    /// <summary>
    /// Holds one Database string, not a collection.
    /// </summary>
    public class Databases
    {
        public string Database { get; set; }
    }

    public class Folderbackupinfo
    {
        public object IncludeMasks { get; set; }
        public object ExcludeMasks { get; set; }
        public object Folders { get; set; }
        public object BackupTypes { get; set; }
    }

    /// <summary>
    /// Has its own Password and encryption settings, apart from the passwords in Connectioninfo and
    /// Jobcredentials.
    /// </summary>
    public class Compressioninfo
    {
        public string Password { get; set; }
        public string CompressionLevel { get; set; }
        public string EncryptionMethod { get; set; }
        public string EncryptionStrength { get; set; }
        public string IsEncryptionEnabled { get; set; }
        public string Method { get; set; }
        public string Engine { get; set; }
        public string Priority { get; set; }
        public string CommandLineOptions { get; set; }
    }

    /// <summary>
    /// Pairs Domain with user name and password, where Connectioninfo has Server and
    /// IntegratedSecurity instead.
    /// </summary>
    public class Jobcredentials
    {
        public string Domain { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Enabled is text; success backup kinds are typed while failure kinds are a plain object.
    /// </summary>
    public class Emailinfo
    {
        public string Enabled { get; set; }
        public Emailadvancedsettings EmailAdvancedSettings { get; set; }
        public Successmail SuccessMail { get; set; }
        public Failuremail FailureMail { get; set; }
        public Failuremailcondition FailureMailCondition { get; set; }
        public Successbackuptypes SuccessBackupTypes { get; set; }
        public object FailureBackupTypes { get; set; }
    }

    public class Emailadvancedsettings
    {
        public string EmailType { get; set; }
        public string PortMailServer { get; set; }
        public string IsActiveAuth { get; set; }
        public string EnableSsl { get; set; }
    }

    /// <summary>
    /// Successmail and Failuremail have the same shape but stay distinct types, so one cannot be
    /// assigned where the other is expected.
    /// </summary>
    public class Successmail
    {
        public string AddressTo { get; set; }
    }

    public class Failuremail
    {
        public string AddressTo { get; set; }
    }

    public class Failuremailcondition
    {
        public string Enabled { get; set; }
    }

    /// <summary>
    /// The string sits two wrappers deep, at SuccessBackupTypes.BackupType.BackupType, and either
    /// level can be null.
    /// </summary>
    public class Successbackuptypes
    {
        public Backuptype BackupType { get; set; }
    }

    public class Backuptype
    {
        public string BackupType { get; set; }
    }

    public class Jobscripts
    {
        public object ScriptsBefore { get; set; }
        public object ScriptsAfter { get; set; }
    }
}
