/*
 * Plain trio of backup, job and client job ids, with no serialization attributes.
 */
namespace WelviNia.Defs.Backup
{
    public class BackupRunItem
    {
        public long BackupId { get; set; }
        public long JobId { get; set; }
        public int ClientJobId { get; set; }
    }
}
