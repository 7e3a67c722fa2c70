/*
 * Wraps the backup endpoints of the WelviNia web API as static, blocking calls: each method
 * creates its own client through ApiClientFactory, waits for the request and disposes the client
 * on return. Backups, their objects, log lines, checkpoints and storage status go out as anonymous
 * objects or inside the URL. Replies come back as ids, flags, or raw JsonElement trees that
 * callers read themselves. A log write first stores the entry locally through
 * BackupDatabaseHandler, then posts it, and removes the local copy only after the server answers
 * with a positive id. No method here catches exceptions, so API failures reach the caller.
 */
using System;
using System.Globalization;
using System.Text.Json;
using WelviNia.Context.Data;
using WelviNia.Web.Client;

namespace WelviNia.Service.Backups;

public class BackupsContentHandler
{
    private static WelviNiaApiClient CreateApi() => ApiClientFactory.Create();

    /// <summary>
    /// With WriteSwitch false, nothing is stored or sent and the method returns 0.
    /// </summary>
    public static long SaveBackupLog(bool WriteSwitch,long BackupId, string ClientKey, string Message, int Severity, string ActionType)
    {
        long x = 0;

        if (WriteSwitch)
        {
            // The local copy is written before the request, so if the post throws or returns 0 or
            // less, the entry stays in the local store under nGuid.
            var nGuid = new BackupDatabaseHandler().SaveBackupLogs(BackupId, Message, Severity ,ActionType);

            using var api = CreateApi();
            x = api.PostAsync<long>("api/backups/log", new
            {
                BackupId,
                ClientKey,
                Message,
                Severity,
                ActionType
            }).GetAwaiter().GetResult();

            // A positive result is taken as the server's record id, and only then is the local
            // copy deleted: a reply of 1532 removes it, while a reply of 0 keeps it.
            if (x > 0)
            {
                new BackupDatabaseHandler().DeleteBackupLog(BackupId, nGuid);
            }
        }

        return x;
    }

    /// <summary>
    /// Does the same post and cleanup as SaveBackupLog for an entry that is already held locally:
    /// the caller passes its key as SaveBackupLogsGuid, and no new local copy is written.
    /// </summary>
    public static long SaveBackupLogExt(long BackupId, string ClientKey, string Message, int Severity, string ActionType,
        string SaveBackupLogsGuid)
    {
        using var api = CreateApi();
        var x = api.PostAsync<long>("api/backups/log", new
        {
            BackupId,
            ClientKey,
            Message,
            Severity,
            ActionType
        }).GetAwaiter().GetResult();

        if (x > 0)
        {
            new BackupDatabaseHandler().DeleteBackupLog(BackupId, SaveBackupLogsGuid);
        }

        return x;
    }

    /// <summary>
    /// Changes the message of the existing log record RecId; when WriteSwitch is false it returns 0
    /// and sends no request.
    /// </summary>
    public static long UpdateBackupLog(bool WriteSwitch,long RecId, long BackupId, string ClientKey, string Message)
    {
        long x = 0;

        if (WriteSwitch)
        {
            using var api = CreateApi();
            x = api.PutAsync<long>($"api/backups/log/{RecId}", new
            {
                BackupId,
                ClientKey,
                Message
            }).GetAwaiter().GetResult();
        }

        return x;
    }

    public static bool GetBackupIsInProgress(string ClientKey, long JobId)
    {
        using var api = CreateApi();
        return api.GetAsync<bool>($"api/backups/{JobId}/running/{ClientKey}").GetAwaiter().GetResult();
    }

    public static long SaveBackup(string ClientKey, long JobId, int ClientJobId, int SqlBackupType)
    {
        using var api = CreateApi();
        return api.PostAsync<long>("api/backups", new
        {
            ClientKey,
            JobId,
            ClientJobId,
            SqlBackupType
        }).GetAwaiter().GetResult();
    }

    public static long UpdateBackupForce(
        long BackupId,
        string ClientKey)
    {
        using var api = CreateApi();
        // The request has no body; the backup id and the client key travel only in the path.
        return api.PutAsync<long>($"api/backups/{BackupId}/force/{ClientKey}", null).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Every field is sent on each call, so optional arguments the caller leaves out reach the
    /// server as false, 0 or null rather than being omitted.
    /// </summary>
    public static long UpdateBackup(
        long BackupId,
        long JobId,
        int ClientJobId,
        string ClientKey,
        int SqlBackupType,
        bool IsRunning = false,
        long CompressedSize = 0,
        long ArchiveSize = 0,
        int IsPartialFailed = 0,
        int FolderFail = 0,
        int DatabaseObjectCount = 0,
        int FolderObjectCount = 0,
        DateTimeOffset? LastRunAt = null)
    {
        using var api = CreateApi();
        return api.PutAsync<long>($"api/backups/{BackupId}", new
        {
            JobId,
            ClientJobId,
            ClientKey,
            SqlBackupType,
            IsRunning,
            CompressedSize,
            ArchiveSize,
            IsPartialFailed,
            FolderFail,
            DatabaseObjectCount,
            FolderObjectCount,
            LastRunAt
        }).GetAwaiter().GetResult();
    }

    public static long SaveBackupObjects(
        long BackupId,
        long JobId,
        string ClientKey,
        string ObjectName,
        int ObjectType,
        long DestinationId,
        bool IsSuccess,
        int DestinationType,
        string SFiles,
        string RestorePath,
        int SqlBackupType,
        decimal LastCheckpointLsn,
        long CompressedSize,
        long ArchiveSize)
    {
        using var api = CreateApi();
        return api.PostAsync<long>("api/backups/objects", new
        {
            BackupId,
            JobId,
            ClientKey,
            ObjectName,
            ObjectType,
            DestinationId,
            IsSuccess,
            DestinationType,
            SFiles,
            RestorePath,
            SqlBackupType,
            LastCheckpointLsn,
            CompressedSize,
            ArchiveSize
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reports progress for one backup object; the percentage is passed through as given, with no
    /// range check here.
    /// </summary>
    public static long UpdateBackupObjectsProgressPercentage(
        long ObjectId,
        string ClientKey,
        int ProgressPercentage,
        string LatestProcess)
    {
        using var api = CreateApi();
        return api.PutAsync<long>($"api/backups/objects/{ObjectId}/progress", new
        {
            ClientKey,
            ProgressPercentage,
            LatestProcess
        }).GetAwaiter().GetResult();
    }

    public static JsonElement GetBackupObject(long ObjectId, string ClientKey)
    {
        using var api = CreateApi();
        return api.GetAsync<JsonElement>($"api/backups/objects/{ObjectId}?clientKey={ClientKey}").GetAwaiter().GetResult();
    }

    public static JsonElement GetBackupObjects(long BackupId, string ClientKey)
    {
        using var api = CreateApi();
        return api.GetAsync<JsonElement>($"api/backups/objects?backupId={BackupId}&clientKey={ClientKey}").GetAwaiter().GetResult();
    }

    public static decimal GetBackupObjectCheckPoint(string ClientKey, long JobId, string objectName)
    {
        using var api = CreateApi();
        // The object name is escaped because it forms a path segment: "sales/db 1" becomes
        // "sales%2Fdb%201" and stays one segment.
        return api.GetAsync<decimal>($"api/backups/checkpoint/{ClientKey}/{JobId}/{Uri.EscapeDataString(objectName)}").GetAwaiter().GetResult();
    }

    public static JsonElement GetBackup(long BackupId,long JobId)
    {
        using var api = CreateApi();
        return api.GetAsync<JsonElement>($"api/backups/{BackupId}?jobId={JobId}").GetAwaiter().GetResult();
    }

    public static JsonElement GetBackups(long JobId, string ClientKey, bool IsRunning)
    {
        using var api = CreateApi();
        // IsRunning is formatted by bool.ToString, so the query carries "True" or "False".
        return api.GetAsync<JsonElement>($"api/backups?jobId={JobId}&clientKey={ClientKey}&isRunning={IsRunning}").GetAwaiter().GetResult();
    }

    public static JsonElement FindBackupItem(
        string ClientKey,
        DateTime leftDate,
        DateTime rightDate,
        long jobId,
        int backupType,
        int limit,
        string objectName)
    {
        using var api = CreateApi();
        // The search filter, with its date range and result limit, goes in a POST body, and the
        // reply is returned unparsed.
        return api.PostAsync<JsonElement>("api/backups/find", new
        {
            ClientKey,
            leftDate,
            rightDate,
            jobId,
            backupType,
            limit,
            objectName
        }).GetAwaiter().GetResult();
    }

    public static JsonElement GetBackupObjectsForDelete(
        long JobId,
        string ClientKey,
        DateTime BackupTime,
        long DestinationId,
        int DestinationType)
    {
        using var api = CreateApi();
            // The "o" format sends the time in round-trip ISO 8601 form, including the Kind
            // information; escaped, so an offset's "+" is not read as a space.
            return api.GetAsync<JsonElement>(
            $"api/backups/objects/stale/{JobId}/{ClientKey}?backupTime={Uri.EscapeDataString(BackupTime.ToString("o"))}&destinationId={DestinationId}&destinationType={DestinationType}")
            .GetAwaiter().GetResult();
    }

    public static long DeleteBackupObjects(long ObjectId,string ClientKey)
    {
        using var api = CreateApi();
        return api.DeleteAsync<long>($"api/backups/objects/{ObjectId}?clientKey={ClientKey}").GetAwaiter().GetResult();
    }

    public static string GetBSAccount(string UserId)
    {
        using var api = CreateApi();
        // A null reply becomes an empty string, here and in GetWelviNiaStorageStatus, so neither
        // method returns null.
        return api.GetAsync<string>("api/backups/storage/account/" + UserId).GetAwaiter().GetResult() ?? "";
    }

    public static string GetWelviNiaStorageStatus(string UserId)
    {
        using var api = CreateApi();
        return api.GetAsync<string>("api/backups/storage/status/" + UserId).GetAwaiter().GetResult() ?? "";
    }

    public static void ReminderStorageStatus(string ClientKey, string Status, long JobId)
    {
        using var api = CreateApi();
        // The reply is read as object and thrown away; a failed request shows up only as an
        // exception.
        api.PostAsync<object>("api/backups/storage/reminder", new
        {
            ClientKey,
            Status,
            JobId
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns null for an empty or null reply and for text that DateTime cannot parse. With
    /// RoundtripKind, a value ending in "Z" comes back with Kind Utc, a value with an offset is
    /// converted to local time, and a value with neither is Unspecified.
    /// </summary>
    public static DateTime? GetLastSuccessTime(long jobId, string clientKey)
    {
        using var api = CreateApi();
        var result = api.GetAsync<string>($"api/backups/last-success/{jobId}").GetAwaiter().GetResult() ?? "";
        if (string.IsNullOrEmpty(result)) return null;
        if (DateTime.TryParse(result, null, DateTimeStyles.RoundtripKind, out var dt)) return dt;
        return null;
    }
}
