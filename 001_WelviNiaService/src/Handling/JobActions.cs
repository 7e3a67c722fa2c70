using System;
using System.Collections.Generic;

namespace WelviNia.Service.Handling
{
    /// <summary>
    /// The running backups and the licence status that runs are started with.
    /// </summary>
    internal static class JobActions
    {
        public static List<RunningJob> RunningJobs { get; } = [];

        /// <summary>
        /// The licence status handed to RunJob; null until the API grants one.
        /// </summary>
        public static string License { get; set; }
    }

    internal class RunningJob
    {
        public int ClientJobId { get; set; }
        public long BackupId { get; set; }
        public string ClientKey { get; set; }
        public long JobId { get; set; }
        public string JobName { get; set; }
        public DateTimeOffset? LastRunAt { get; set; }
    }
}
