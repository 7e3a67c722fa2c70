namespace WelviNia.Defs.Job
{
    /// <summary>
    /// Job types as the int JobInfo.JobType holds them (the scheduler names a trigger "BackupType=Full"
    /// for JobType 0).
    /// </summary>
    public static class BackupType
    {
        public const int Full = 0;
    }
}

namespace WelviNia.Service.JobService
{
    /// <summary>
    /// Backup kinds as the server stores them, the numbers of Enums.SqlBackupType that RunJob sends.
    /// </summary>
    public enum BackupType
    {
        Full = 1,
        Differential = 2,
        Log = 3
    }
}
