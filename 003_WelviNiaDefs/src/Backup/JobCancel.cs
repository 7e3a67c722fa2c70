/*
 * Cancel notice for a backup: the client key, a message and the backup id, each a DataContract
 * member.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace WelviNia.Defs.Backup
{
    [DataContract]
    public class JobCancel
    {
        [DataMember]
        public String ClientKey { get; set; }

        [DataMember]
        public String Message { get; set; }

        [DataMember]
        public long BackupId { get; set; }
    }
}
