/*
 * Builds the ordered list of backups needed to restore one backed-up object up to a chosen backup.
 * It looks up the object and its chosen backup through BackupsContentHandler, then adds the
 * earlier backups that the chosen one depends on. A differential backup gets its full backup
 * first; a log backup gets a full, a differential and the logs between them first. Items stay as
 * raw JsonElement values.
 */
using WelviNia.Service.Backups;
using WelviNia.Service.JobService;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WelviNia.Service.Job
{
    public class RestoreUtility
    {

        public List<JsonElement> GetBackupsForRestore(long ObjectId,string ClientKey)
        {
            // This fixed early date is the lower time bound for the full-backup searches below.
            var date = Convert.ToDateTime("1/1/1753");

           var item= JsonSerializer.Deserialize<BackupObjectInfo>(BackupsContentHandler.GetBackupObject(ObjectId, ClientKey), JsonSerializerOptions.Web);
            var ObjectName = item?.ObjectName ?? "";

            var Backups = new List<JsonElement>();
            var BackupId = item?.BackupId ?? 0;
            var JobId = item?.JobId ?? 0;
            // A missing object or a BackupId of 0 returns an empty list.
            if (BackupId > 0)
            {
				var Current_RestoreFrom_ElementString = BackupsContentHandler.GetBackup(BackupId, JobId);

				var current_RestoreFrom_Element = JsonSerializer.Deserialize<BackupInfo>(Current_RestoreFrom_ElementString, JsonSerializerOptions.Web);
				// Types other than Differential, Full and Log add nothing, so the list stays
				// empty.
				if (current_RestoreFrom_Element.SqlBackupType == (int)BackupType.Differential)
                {
                    // Searches for a full backup up to the differential's StartTime and uses only
                    // element [0]. If none is found, the list holds only the chosen backup.
                    var full = BackupsContentHandler.FindBackupItem(ClientKey, date, current_RestoreFrom_Element.StartTime, JobId, (int)BackupType.Full, 1, ObjectName);
                    if (full.ValueKind == JsonValueKind.Array && full.GetArrayLength() > 0)
                    {
						Backups.Add(full[0]);
					}
                   Backups.Add(Current_RestoreFrom_ElementString);
                }
                else if (current_RestoreFrom_Element.SqlBackupType == (int)BackupType.Full)
                {
                    Backups.Add(Current_RestoreFrom_ElementString);
                }
                else if (current_RestoreFrom_Element.SqlBackupType == (int)BackupType.Log)
                {
                    var _Full = BackupsContentHandler.FindBackupItem(ClientKey, date, current_RestoreFrom_Element.StartTime, JobId, (int)BackupType.Full, 1, ObjectName);
                    JsonElement? FullBackup = null;
                    var date2 = date;
                    if (_Full.ValueKind == JsonValueKind.Array && _Full.GetArrayLength() > 0)
                    {
						FullBackup = _Full[0];
						// Each search starts where the previous one ended. For example, a full
						// backup ending at 01:00 and a differential ending at 05:00 mean logs are
						// searched from 05:00 up to the chosen log's StartTime.
						date2 = JsonSerializer.Deserialize<BackupInfo>(FullBackup.Value, JsonSerializerOptions.Web).EndTime;
                    }

                    var _Diff = BackupsContentHandler.FindBackupItem(ClientKey, date2, current_RestoreFrom_Element.StartTime, JobId, (int)BackupType.Differential, 1, ObjectName);
                    var date3 = date2;
                    if (_Diff.ValueKind == JsonValueKind.Array && _Diff.GetArrayLength() > 0)
                    {
                        date3 = JsonSerializer.Deserialize<BackupInfo>(_Diff[0], JsonSerializerOptions.Web).EndTime;
                    }

                    // All log backups in the window are requested (limit int.MaxValue), not just
                    // the first.
                    var _Logs = BackupsContentHandler.FindBackupItem(ClientKey, date3, current_RestoreFrom_Element.StartTime, JobId, (int)BackupType.Log, int.MaxValue, ObjectName);

                    // The list is built in restore order: full, differential, intervening logs,
                    // and finally the chosen log.
                    if (FullBackup.HasValue)
                    {
                        Backups.Add(FullBackup.Value);
                    }

                    if (_Diff.ValueKind == JsonValueKind.Array && _Diff.GetArrayLength() > 0)
                    {
                        Backups.Add(_Diff[0]);
                    }

                    if (_Logs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var l in _Logs.EnumerateArray())
                        {
                            Backups.Add(l);
                        }
                    }
                     Backups.Add(Current_RestoreFrom_ElementString);
                    
                }

            }

            return Backups;
        }
    }
    internal class BackupObjectInfo
    {
        public string ObjectName { get; set; }
        public long BackupId { get; set; }
        public long JobId { get; set; }
    }

	internal class BackupInfo
	{
        public int SqlBackupType { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
	}
}
