/*
 * Carries one job's settings as a flat data contract: client and instance identifiers, database
 * and destination lists, schedule, mail, compression and encryption options, and script text, all
 * held as simple values with no logic.
 */
using System.Runtime.Serialization;

namespace WelviNia.Defs.Job
{
    /// <summary>
    /// Every property carries DataMember, so the data contract serializer writes and reads all of
    /// them; a property added without the attribute is left out of the serialized form.
    /// </summary>
    [DataContract]
    public class Job
    {
        [DataMember]
        public int Client { get; set; }
        [DataMember]
        public string ClientName { get; set; }
        /// <summary>
        /// Nullable, so a job may carry no instance, while Client falls back to 0 when unset.
        /// </summary>
        [DataMember]
        public int? Instance { get; set; }
        [DataMember]
        public string InstanceName { get; set; }
        [DataMember]
        public string JobName { get; set; }
        [DataMember]
        public string Databases { get; set; }
        [DataMember]
        public string Destinations { get; set; }
        [DataMember]
        public bool ScheduleConfig { get; set; }
        /// <summary>
        /// Repeat times, start, formats, levels, priority and addresses are strings that nothing
        /// here parses or checks, so the code reading a Job must interpret each format.
        /// </summary>
        [DataMember]
        public string RepeatDayHour { get; set; }
        [DataMember]
        public string RepeatHour { get; set; }
        [DataMember]
        public bool DifferentialConfig { get; set; }
        [DataMember]
        public bool TransactionLogConfig { get; set; }
        [DataMember]
        public string RepeatDayHourDifferential { get; set; }
        [DataMember]
        public string RepeatDayHourTransaction { get; set; }
        [DataMember]
        public string BackupStart { get; set; }
        [DataMember]
        public string ScheduleType { get; set; }
        [DataMember]
        public bool MailConfig { get; set; }
        [DataMember]
        public string SuccessEmail { get; set; }
        [DataMember]
        public string FailureEmail { get; set; }
        [DataMember]
        public bool CompressionConfig { get; set; }
        [DataMember]
        public string ArchiveFormat { get; set; }
        [DataMember]
        public string CompressionLevel { get; set; }
        [DataMember]
        public string Priority { get; set; }
        [DataMember]
        public bool EncryptionConfig { get; set; }
        [DataMember]
        public string EPassword { get; set; }
        [DataMember]
        public string ECPassword { get; set; }
        [DataMember]
        public string Sources { get; set; }
        [DataMember]
        public string ClientKey { get; set; }
        /// <summary>
        /// An int here, whereas JobInfo.JobType in this namespace is a string.
        /// </summary>
        [DataMember]
        public int JobType { get; set; }
        [DataMember]
        public string MaintenanceScripts { get; set; }
    }
}
