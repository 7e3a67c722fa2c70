/*
 * Plain data holders with settable properties and no behaviour of their own. ObjList, ZipList and
 * RestoreList share the restore path and SQL backup type fields. ObjList and ZipList also share
 * the checkpoint value and the archive and compressed sizes. BakList and ZipList both pair a
 * container name and an integer error with the object name and type.
 */
using System.Collections.Generic;
using WelviNia.Defs.Job;

namespace WelviNia.Service.Job
{
    /// <summary>
    /// Per-object record that adds a success flag, a destination type and id, and SFiles to the
    /// fields it shares with ZipList.
    /// </summary>
    internal class ObjList
    {
        public string? ObjectName { get; set; }
        public string? SFiles { get; set; }
        public int ObjectType { get; set; }
        public bool IsSuccess { get; set; }
        public int DestinationType { get; set; }
        public long DestinationId { get; set; }
        public string? RestorePath { get; set; }
        public int SqlBackupType { get; set; }
        /// <summary>
        /// Held as decimal rather than long, so a value wider than 64 bits fits without overflow.
        /// </summary>
        public decimal LastCheckpointLsn { get; set; }
        public long ArchiveSize { get; set; }
        public long CompressedSize { get; set; }
    }

    internal class BakList
    {
        public string? container { get; set; }
        public int error { get; set; }
        public string? ObjectName { get; set; }
        public int ObjectType { get; set; }
    }

    internal class ZipList
    {
        public string? container { get; set; }
        public int error { get; set; }
        public string? ObjectName { get; set; }
        public int ObjectType { get; set; }
        public string? RestorePath { get; set; }
        public int SqlBackupType { get; set; }
        public decimal LastCheckpointLsn { get; set; }
        public long ArchiveSize { get; set; }
        public long CompressedSize { get; set; }
    }

    /// <summary>
    /// The only class here that refers to another type: Objects is a list of BackupPoint from
    /// WelviNia.Defs.Job and stays null until it is set.
    /// </summary>
    internal class RestoreList
    {
        public string? FullFileName { get; set; }
        public string? ObjectName { get; set; }
        public string? ArchiveName { get; set; }
        public string? RestorePath { get; set; }
        public int ArchiveType { get; set; }
        public int SqlBackupType { get; set; }
        public string? FinalArchiveName { get; set; }
        public long ObjectId { get; set; }
        public string? ClientKey { get; set; }
        public string? Message { get; set; }
        public List<BackupPoint>? Objects { get; set; }
    }
}
