/*
 * Pairs a stored job's ids, name, schedule flag, credentials id and timestamps with its Job
 * settings; JobsExt wraps one such record.
 */
using System;
using System.Runtime.Serialization;

namespace WelviNia.Defs.Job
{
    [DataContract]
    public class Jobs
    {
        [DataMember]
        public long JobId { get; set; }
        [DataMember]
        public long ClientJobId { get; set; }
        [DataMember]
        public string JobName { get; set; }
        [DataMember]
        public Job JobInfo { get; set; }
        [DataMember]
        public bool IsScheduled { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue rather than null.
        /// </summary>
        [DataMember]
        public DateTime LastRunAt { get; set; }
        [DataMember]
        public int JobCredentialsId { get; set; }
        [DataMember]
        public DateTime LastModifiedAt { get; set; }
    }

    [DataContract]
    public class JobsExt
    {
        [DataMember]
        public Jobs Jobs { get; set; }
    }
}
