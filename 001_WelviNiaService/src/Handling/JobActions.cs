using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using WelviNia.Context.Data;
using WelviNia.Defs.Backup;
using WelviNia.Defs.Job;
using WelviNia.Defs.Messasges.Data.Common;
using WelviNia.Defs.Native;
using WelviNia.Messages.Client.Core;
using WelviNia.Service.Context;
using WelviNia.Service.Job;
using static WelviNia.Defs.Job.Core.Enums;

namespace WelviNia.Service.Handling
{
    /// <summary>
    /// The running backups and the licence status that runs are started with, and the handlers of the
    /// job messages. Payload ids follow JobBusiness.RunJob: BackupRun/BackupDownload JobId is the server's
    /// id, ClientJobId this agent's [Job].JobId; in JobsExt.Jobs JobId is this agent's, ClientJobId the
    /// server's. The long work runs in JobBusiness's own background workers.
    /// </summary>
    internal static class JobActions
    {
        public static List<RunningJob> RunningJobs { get; } = [];

        /// <summary>
        /// The licence status handed to RunJob; null until the API grants one.
        /// </summary>
        public static string License { get; set; }

        /// <summary>
        /// Stores the job, rebuilds its triggers and reports the next run; Message carries the local JobId.
        /// </summary>
        public static object SaveJob(IMessage message, ServiceContext context)
        {
            var jobs = JsonConvert.DeserializeObject<JobsExt>(message.Data).Jobs;
            // SaveJobInfo is given the local id and returns it. When it returns 0, the row is
            // looked up by the server's ClientJobId instead.
            jobs.JobId = new JobDatabaseHandler().SaveJobInfo(jobs.JobId, jobs.ClientJobId, jobs.JobInfo);
            if (jobs.JobId == 0)
            {
                // ?? 0 keeps the id at 0 when no row is found, and that makes IsSuccess false
                // below.
                jobs.JobId = new JobDatabaseHandler().LoadJobShortInfo(jobs.ClientJobId, true)?.Id ?? 0;
            }
            // The scheduler receives the job with the resolved local JobId.
            var nextRun = new Scheduler.TaskScheduler(context).UpdateJob(jobs);
            if (jobs.JobInfo.ScheduleConfig)
            {
                // Only scheduled jobs report their next run, in UTC and round-trip "o" format,
                // under the server's job id. ComputerInfo must be set here.
                JobContentHandler.UpdateJobLastRunAtByClientKey(jobs.ClientJobId, nextRun.UtcDateTime.ToString("o"),
                                                                context.ComputerInfo.ClientKey);
            }

            // IsSuccess is true only when a positive local id was resolved.
            return new DataActionResult
            {
                MessageType = message.MessageType,
                IsSuccess = jobs.JobId > 0,
                Message = jobs.JobId.ToString()
            };
        }

        public static object DeleteJob(IMessage message, ServiceContext context)
        {
            var jobs = JsonConvert.DeserializeObject<JobsExt>(message.Data).Jobs;
            // The scheduler is keyed by the local JobId and the database row by ClientJobId.
            new Scheduler.TaskScheduler(context).DeleteJob((int)jobs.JobId);
            new JobDatabaseHandler().DeleteJobInfo((int)jobs.ClientJobId);
            return Succeeded(message);
        }

        public static object RunJob(IMessage message, ServiceContext context)
        {
            var run = JsonConvert.DeserializeObject<BackupRun>(message.Data);
            // GetJob throws when the job is not stored here; MessageActionHub turns that into a
            // failed result.
            var (jobInfo, credentials) = GetJob(run.ClientJobId);
            // Impersonation happens only with integrated security; a using on null does nothing.
            // Impersonation ends when RunJob returns.
            using (credentials.IntegratedSecurity ? new WindowsImpersonationContextFacade(credentials) : null)
            {
                // A message-started run is always Full. License is null until the API grants one.
                new JobBusiness().RunJob(RunMode.Run, jobInfo, credentials, run.ClientJobId, run.JobId, run.BackupId,
                                         SqlBackupType.Full, null, License);
            }

            return Succeeded(message);
        }

        public static object CancelJob(IMessage message, ServiceContext context)
        {
            var cancel = JsonConvert.DeserializeObject<JobCancel>(message.Data);
            new JobBusiness().CancelJob(cancel.BackupId, cancel.ClientKey, cancel.Message);
            return Succeeded(message);
        }

        public static object BackupRestore(IMessage message, ServiceContext context)
        {
            var download = JsonConvert.DeserializeObject<BackupDownload>(message.Data);
            var (jobInfo, credentials) = GetJob(download.ClientJobId);
            using (credentials.IntegratedSecurity ? new WindowsImpersonationContextFacade(credentials) : null)
            {
                new JobBusiness().BackupRestore(jobInfo, credentials, download.ClientJobId, download.JobId,
                                                download.BackupId, download.BackupObjects);
            }

            return Succeeded(message);
        }

        public static object BackupDownload(IMessage message, ServiceContext context)
        {
            var download = JsonConvert.DeserializeObject<BackupDownload>(message.Data);
            var (jobInfo, credentials) = GetJob(download.ClientJobId);
            using (credentials.IntegratedSecurity ? new WindowsImpersonationContextFacade(credentials) : null)
            {
                new JobBusiness().BackupDownlod(jobInfo, credentials, download.ClientJobId, download.JobId,
                                                download.BackupId, download.BackupObjects);
            }

            return Succeeded(message);
        }

        public static object BackupDownloadStorage(IMessage message, ServiceContext context)
        {
            var storage = JsonConvert.DeserializeObject<BackupDownloadStorage>(message.Data);
            // No job lookup or impersonation is done; the storage object is addressed by ObjectId
            // and ClientKey.
            new JobBusiness().BackupDownlodStorage(storage.ObjectId, storage.UserId, storage.ClientKey,
                                                   storage.BackupObjects);
            return Succeeded(message);
        }

        public static object BackupDeleteStorage(IMessage message, ServiceContext context)
        {
            var storage = JsonConvert.DeserializeObject<BackupDownloadStorage>(message.Data);
            new JobBusiness().BackupDeleteStorage(storage.ObjectId, storage.UserId, storage.ClientKey,
                                                  storage.BackupObjects);
            return Succeeded(message);
        }

        /// <summary>
        /// A success reply carries no Message.
        /// </summary>
        private static DataActionResult Succeeded(IMessage message) =>
            new() { MessageType = message.MessageType, IsSuccess = true };

        /// <summary>
        /// The job by this agent's id and its credentials (Instance, else 0), as the scheduled run looks them up.
        /// </summary>
        private static (Defs.Job.Job, JobCredentialsInfo) GetJob(int clientJobId)
        {
            var jobInfo = new JobDatabaseHandler().GetJobInfo(clientJobId)
                          ?? throw new InvalidOperationException($"Job {clientJobId} is not stored on this agent");
            // A job without an Instance asks for the credentials with id 0.
            return (jobInfo, new ClientContentDatabaseHandler().GetJobCredentials(jobInfo.Instance ?? 0));
        }
    }

    internal class RunningJob
    {
        public int ClientJobId { get; set; }
        public long BackupId { get; set; }
        public string ClientKey { get; set; }
        public long JobId { get; set; }
        public string JobName { get; set; }
        public DateTimeOffset? LastRunAt { get; set; }
    }
}
