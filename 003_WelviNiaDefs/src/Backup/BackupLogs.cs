/*
 * One log entry for a backup: the backup id and key, message text, a numeric severity, the action
 * type string and a timestamp.
 */
using System;

using System.Runtime.Serialization;

namespace WelviNia.Defs.Backup
{
    public class BackupLogs
    {
        [DataMember]
        public long BackupId { get; set; }

        [DataMember]
        public string Messages { get; set; }

        [DataMember]
        public int Severity { get; set; }

        [DataMember]
        public string ActionType { get; set; }

        [DataMember]
        public string BackupKey { get; set; }

        [DataMember]
        public DateTime Time { get; set; }
    }
}
