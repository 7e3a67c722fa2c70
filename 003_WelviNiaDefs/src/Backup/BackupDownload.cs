/*
 * Data shapes for backup downloads. The request carries job and backup identifiers with the
 * objects to fetch, and the storage variant is keyed by object, user and client key. Both hold
 * lists of the same per-object record.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace WelviNia.Defs.Backup
{
    public class BackupDownloadStorage
    {
        [DataMember]
        public long ObjectId { get; set; }
        public List<BackupObjects> BackupObjects { get; set; }

        [DataMember]
        public string UserId { get; set; }

        [DataMember]
        public string ClientKey { get; set; }
    }

    public class BackupDownload
    {
        [DataMember]
        public long JobId { get; set; }
        [DataMember]
        public int ClientJobId { get; set; }
        [DataMember]
        public long BackupId { get; set; }
        [DataMember]
        public List<BackupObjects> BackupObjects { get; set; }
    }

    /// <summary>
    /// Per-object record. Apart from ObjectId, every value-type field is nullable, so a value left
    /// out stays null instead of becoming 0, false or DateTime.MinValue, and readers must check
    /// HasValue.
    /// </summary>
    public class BackupObjects
    {
        public long ObjectId { get; set; }
        public Int64? BackupId { get; set; }
        public long? JobId { get; set; }
        public string ObjectName { get; set; }
        public int? ObjectType { get; set; }
        public Int64? DestinationId { get; set; }
        public bool? IsSuccess { get; set; }
        public int? DestinationType { get; set; }
        public string SFiles { get; set; }
        public string ClientKey { get; set; }
        public DateTime? BackupTime { get; set; }

        public int? ProgressPercentage { get; set; }

        public string LatestProcess { get; set; }

        public string RestorePath { get; set; }
        public int? SqlBackupType { get; set; }
    }
}
