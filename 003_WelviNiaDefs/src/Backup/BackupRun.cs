/*
 * Names one backup run by its server job id (long), the client-side job number (int) and the
 * backup id; it carries no behaviour.
 */
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Job;
using WelviNia.Defs.Job.Core;
using WelviNia.Defs.Job.Maintenance;
using WelviNia.Defs.Local;
using WelviNia.Tools;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace WelviNia.Defs.Backup
{
    public class BackupRun
    {
        [DataMember]
        public long JobId { get; set; }
        [DataMember]
        public int ClientJobId { get; set; }
        [DataMember]
        public long BackupId { get; set; }
    }
}
