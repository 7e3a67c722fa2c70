/*
 * Runs SQL backup jobs on a Quartz scheduler. For each stored item with a Daily or Hourly
 * schedule, BackupJob.ScheduleBackupJobs registers one Quartz job keyed "JOB={id}" in group
 * "SQL_BACKUP". A Daily item gets a cron trigger; an Hourly item gets a full trigger plus optional
 * differential and log triggers, each carrying the backup type and JobId in its job data. When a
 * trigger fires, BackupJobs.Execute gives way to any higher-priority trigger of the same job due
 * in the same minute, then loads the job and its credentials and calls JobBusiness.RunJob.
 * TaskScheduler keeps the scheduler in the shared ServiceContext; UpdateJob and DeleteJob work on
 * one job through the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using WelviNia.Tools;
using WelviNia.Defs.Job;
using static WelviNia.Defs.Job.Core.Enums;
using Quartz.Spi;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz;
using System.Net.Http;
using System.Threading.Tasks;
using WelviNia.Service.Job;
using WelviNia.Context.Data;
using WelviNia.Service.Context;
using WelviNia.Defs.Native;
using System.Security;
using WelviNia.Defs.Communication;
using Microsoft.Data.SqlClient;
using WelviNia.Defs.AccountContent;
using WelviNia.Provider.Business;
using WelviNia.Web.Client;
using System.Collections;
using Microsoft.Win32;

namespace WelviNia.Service.Scheduler
{
    /// <summary>
    /// Quartz job body shared by every trigger built in this file; it reads everything it needs
    /// from the firing trigger's job data.
    /// </summary>
    public class BackupJobs : IJob
    {
        /// <summary>
        /// Static, so one value serves all executions; it is passed to RunJob and logged as "NULL"
        /// while unset.
        /// </summary>
        public static string? License { get; set; }
        /// <summary>
        /// Compares the absolute gap in UTC, so order does not matter: 10:00:00 against 10:00:59
        /// gives 59 s and true, while 10:01:00 gives exactly one minute and false.
        /// </summary>
        private static bool CompareDateTimeOffset(DateTimeOffset value1, DateTimeOffset value2)
        {
            TimeSpan t = value1.UtcDateTime - value2.UtcDateTime;
            return t.Duration() < TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Returns false when another trigger of this job with a higher priority fires in the same
        /// minute, so only the highest-priority backup runs. Example: Full (7) and Diff (6) both
        /// due at 12:00; Diff fires with scheduled 12:00:00, the search time is 12:00:02 and the
        /// window start 11:59:02; Full's next fire after 11:59:02 is 12:00:00, 2 s away and higher
        /// priority, so Diff returns false and skips.
        /// </summary>
        private static bool CheckConcurrentBackups(IJobExecutionContext context)
        {
            // Falls back to the current time when Quartz reports no scheduled time.
            var scheduledTime = context.ScheduledFireTimeUtc ?? DateTime.UtcNow;
            var searchTriggerTime = scheduledTime.AddSeconds(2);
            // Starting the search just under a minute before the scheduled time lets
            // GetFireTimeAfter, which returns a time strictly after its argument, still return a
            // fire time equal to this one.
            var lastTriggerTime = searchTriggerTime.AddMinutes(-1);
            // Blocks on the async Quartz call because Execute does its work synchronously.
            var triggers = context.Scheduler.GetTriggersOfJob(context.JobDetail.Key).Result;

            // Skipping equal priorities excludes the firing trigger, and with it any other trigger
            // that has the same priority.
            var conflicts = from trigger in triggers
                            where trigger.Priority != context.Trigger.Priority     // ignore when we are looking at the current trigger
                            let nextTriggerTime = trigger.GetFireTimeAfter(lastTriggerTime)  // next trigger time of the loop trigger
                            where nextTriggerTime != null
                            let timeDiffZero = CompareDateTimeOffset((DateTimeOffset)nextTriggerTime, searchTriggerTime)
                            // target job will run at the same time + loop trigger has higher priority
                            where (timeDiffZero && (trigger.Priority > context.Trigger.Priority))
                            select trigger;

            // An empty conflict set means this trigger is the highest-priority one due now.
            return !conflicts.Any();
        }

        /// <summary>
        /// Always returns a completed task; errors are logged and never reach Quartz, so a failed
        /// run does not stop later fires.
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                if (CheckConcurrentBackups(context))
                {
                    // Read from the trigger's own data rather than the merged map because each
                    // trigger of the job sets a different BackupType.
                    var backupTypeObj = context.Trigger.JobDataMap["BackupType"];
                    Exceptions.WriteErrorToEventLog($"Execute: BackupType={backupTypeObj}, JobId={context.MergedJobDataMap["JobId"]}, license={License ?? "NULL"}");
                    string backupTypeText = backupTypeObj?.ToString() ?? "Full";
                    // The triggers store the type as an int, so the text is a number, which
                    // Enum.TryParse accepts; a missing value becomes "Full", and if parsing fails
                    // backupType keeps the enum's default value.
                    Enum.TryParse(backupTypeText, out SqlBackupType backupType);
                    int jobId = Convert.ToInt32(context.MergedJobDataMap["JobId"]);

                    // A job removed from the database after its trigger was scheduled stops here,
                    // with a log entry and no backup.
                    var job = new JobDatabaseHandler().GetJobInfo(jobId);
                    if (job == null)
                    {
                        Exceptions.WriteErrorToEventLog($"Execute: GetJobInfo({jobId}) returned NULL - aborting");
                        return Task.CompletedTask;
                    }

                    var jobs = new JobDatabaseHandler().GetJobs((long)jobId);
                    if (jobs == null)
                    {
                        Exceptions.WriteErrorToEventLog($"Execute: GetJobs({jobId}) returned NULL - aborting");
                        return Task.CompletedTask;
                    }

                    Exceptions.WriteErrorToEventLog($"Execute: jobinfo.Instance={job.Instance}, Jobs.ClientJobId={jobs.ClientJobId}");

                    // A null Instance is looked up as 0.
                    JobCredentialsInfo credentials = new ClientContentDatabaseHandler().GetJobCredentials(job.Instance ?? 0);

                    // With integrated security the backup runs under the job's Windows
                    // credentials; otherwise the context is null, and a using block over null
                    // skips Dispose without error.
                    WindowsImpersonationContextFacade? impersonationContext = credentials.IntegratedSecurity ? new WindowsImpersonationContextFacade(credentials) : null;
                    using (impersonationContext)
                    {
                        // The job info handed to RunJob is read again here, inside the
                        // impersonation scope.
                        var jobDbHandler = new JobDatabaseHandler();
                        var jobInfo = jobDbHandler.GetJobInfo(jobId);
                        var runjob = new JobBusiness();
                        // NextFireTimeUtc is passed on so RunJob gets the time of this trigger's
                        // next fire.
                        runjob.RunJob(RunMode.Scheduler, jobInfo, credentials, jobId, jobs.ClientJobId, 0, backupType,
                            context.NextFireTimeUtc, License);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything, including failures from the concurrency check and the
                // database reads.
                Exceptions.WriteErrorToEventLog("27eventlog" + ex.ToString());
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Builds the Quartz jobs and triggers from the database at scheduler start-up.
    /// </summary>
    public class BackupJob
    {
        public static void ScheduleBackupJobs(IScheduler scheduler)
        {
            try
            {
                // If the list itself cannot be read, the outer catch logs it and nothing is
                // scheduled.
                var listProduct = new JobDatabaseHandler().ListJobInfo();

                // A failing item is logged and the items after it are still scheduled.
                foreach (var item in listProduct)
                try
                {
                    // The key "JOB={id}" in group "SQL_BACKUP" is the one DeleteJob and UpdateJob
                    // use to find this job again.
                    IJobDetail job = JobBuilder.Create<BackupJobs>()
                        .WithIdentity(string.Format("JOB={0}", item.JobId), "SQL_BACKUP")
                        .Build();

                    if (item.JobInfo.ScheduleType == "Daily")
                    {
                        DateTime dtTime = DateTime.UtcNow;
                        DateTime dtTimedaily = dtTime.Date;
                        // RepeatDayHour is a minute-of-day added to midnight, and only the hour
                        // and minute are kept: 570 gives 09:30 and the cron "0 30 9 1/1 * ? *",
                        // every day at 09:30:00; 1500 rolls past midnight and becomes 01:00.
                        dtTimedaily = dtTimedaily.AddMinutes(Convert.ToInt32(item.JobInfo.RepeatDayHour));
                        // The trigger name is "JOB={id};BackupType=Full" or "...None" with no
                        // group; UpdateJob looks up the "Full" name to find it.
                        ITrigger trigger = TriggerBuilder.Create()
                            .WithIdentity(string.Format("JOB={0};BackupType={1}", item.JobId.ToString(), item.JobInfo.JobType == 0 ? "Full" : "None"))
                            .WithCronSchedule("0 " + dtTimedaily.Minute.ToString() + " " +
                            dtTimedaily.Hour.ToString() + " 1/1 * ? *")
                            .UsingJobData("BackupType", item.JobInfo.JobType != 1 ? (int)SqlBackupType.Full : (int)SqlBackupType.None)
                            .UsingJobData("JobId", item.JobId)
                            .UsingJobData("ScheduleType", "Daily")
                            .WithPriority(7)
                            .Build();

                        // Wait blocks until Quartz has stored the job before the next item is
                        // processed.
                        scheduler.ScheduleJob(job, trigger).Wait();
                        // Reports the daily trigger's next fire time to the API.
                        SyncNextRunToApi(trigger, item);
                    }
                    if (item.JobInfo.ScheduleType == "Hourly")
                    {
                        HashSet<ITrigger> triggers = new HashSet<ITrigger>();
                        // RepeatHour is used as a count of minutes, not hours.
                        int repfull = Convert.ToInt32(item.JobInfo.RepeatHour);
                        // BackupStart holds a JSON date; the cast throws if it holds anything
                        // else, and the item is then logged and skipped. ToUniversalTime treats a
                        // date without a kind as local time.
                        DateTime dtstart = (DateTime)JsonConvert.DeserializeObject(item.JobInfo.BackupStart);
                        dtstart = dtstart.ToUniversalTime();
                        // NextWithExistingCount makes a missed fire wait for the next slot instead
                        // of running at once, so a service restart does not start a burst of
                        // backups.
                        ITrigger triggerfull = TriggerBuilder.Create()
                            .WithIdentity(string.Format("JOB={0};BackupType={1}", item.JobId.ToString(),
                            item.JobInfo.JobType == 0 ? "Full" : "None"))
                            .StartAt(dtstart)
                            .WithSimpleSchedule(x => x.WithIntervalInMinutes(repfull)
                            .RepeatForever().WithMisfireHandlingInstructionNextWithExistingCount())
                            .UsingJobData("BackupType", item.JobInfo.JobType != 1 ? (int)SqlBackupType.Full : (int)SqlBackupType.None)
                            .UsingJobData("JobId", item.JobId)
                            .UsingJobData("ScheduleType", "Hourly")
                            .WithPriority(7)
                            .Build();
                        triggers.Add(triggerfull);

                        // The diff trigger starts one interval after the full one, so the two do
                        // not both fire at the start time. Example: start 08:00, full every 240,
                        // diff every 60 gives diff at 09:00, 10:00, 11:00, 12:00; at 12:00 the
                        // full also fires and Execute makes the diff (priority 6) give way to it.
                        if (item.JobInfo.DifferentialConfig)
                        {
                            ITrigger triggerdiff;
                            int repdiff = Convert.ToInt32(item.JobInfo.RepeatDayHourDifferential);
                            triggerdiff = TriggerBuilder.Create()
                                .WithIdentity(string.Format("JOB={0};BackupType={1}", item.JobId.ToString(), "Diff"))
                                .WithSimpleSchedule(x => x.WithIntervalInMinutes(repdiff)
                                .RepeatForever().WithMisfireHandlingInstructionNextWithExistingCount())
                                .UsingJobData("BackupType", (int)SqlBackupType.Diff)
                                .UsingJobData("JobId", item.JobId)
                                .UsingJobData("ScheduleType", "Hourly")
                                .WithPriority(6)
                                .StartAt(dtstart.AddMinutes(repdiff))
                                .Build();
                            triggers.Add(triggerdiff);
                        }

                        // Log backups get the lowest priority, 5, so they give way to a full or
                        // diff due in the same minute.
                        if (item.JobInfo.TransactionLogConfig)
                        {
                            ITrigger triggertran;
                            int reptran = Convert.ToInt32(item.JobInfo.RepeatDayHourTransaction);
                            triggertran = TriggerBuilder.Create()
                                .WithIdentity(string.Format("JOB={0};BackupType={1}", item.JobId.ToString(), "Tran"))
                                .WithSimpleSchedule(x => x.WithIntervalInMinutes(reptran)
                                .RepeatForever().WithMisfireHandlingInstructionNextWithExistingCount())
                                .UsingJobData("BackupType", (int)SqlBackupType.Log)
                                .UsingJobData("JobId", item.JobId)
                                .UsingJobData("ScheduleType", "Hourly")
                                .WithPriority(5)
                                .StartAt(dtstart.AddMinutes(reptran))
                                .Build();
                            triggers.Add(triggertran);
                        }

                        // replace = true overwrites a job or triggers already stored under the
                        // same keys, so all of them are registered together.
                        scheduler.ScheduleJob(job, triggers, true).Wait();
                        // Only the full trigger's next fire time is reported to the API.
                        SyncNextRunToApi(triggerfull, item);
                    }
                }
                catch (Exception ex)
                {
                    Exceptions.WriteErrorToEventLog(ex.Message + "28eventlog");
                }
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog(ex.Message + "28eventlog");
            }
        }

        /// <summary>
        /// Pushes the trigger's next fire time to the API for one job.
        /// </summary>
        public static void SyncNextRunToApi(ITrigger trigger, Defs.Job.Jobs item)
        {
            try
            {
                var nextFireUtc = trigger.GetFireTimeAfter(DateTimeOffset.UtcNow);
                // Nothing is sent for a trigger with no future fire, a ClientJobId of 0 or less,
                // or an empty ClientKey.
                if (nextFireUtc.HasValue && item.ClientJobId > 0)
                {
                    if (!string.IsNullOrEmpty(item.JobInfo?.ClientKey))
                    {
                        // Sent in the ISO 8601 round-trip "o" format from the UTC value.
                        DateTime nextRun = nextFireUtc.Value.UtcDateTime;
                        WelviNia.Service.Job.JobContentHandler.UpdateJobLastRunAtByClientKey(
                            item.ClientJobId, nextRun.ToString("o"), item.JobInfo.ClientKey);
                    }
                }
            }
            catch (Exception sq)
            {
                // Errors are logged and swallowed so a failed API call never stops scheduling.
                Exceptions.WriteErrorToEventLog($"SyncNextRunToApi warning (JobId={item.ClientJobId}): {sq.Message}");
            }
        }
    }

    /// <summary>
    /// Holds the Quartz scheduler in the shared ServiceContext and lets callers start, stop or
    /// change it while the service runs.
    /// </summary>
    internal class TaskScheduler
    {
        private ServiceContext _serviceContext;
        public ServiceContext ServiceContext
        {
            get { return _serviceContext; }
            // Private, so only the constructor sets the context.
            private set
            {
                if (_serviceContext == value) return;
                _serviceContext = value;
            }
        }

        /// <summary>
        /// Guards Start and Stop so two callers cannot create or shut down the scheduler at once.
        /// </summary>
        private readonly object _syncRoot = new object();

        public TaskScheduler(ServiceContext serviceContext)
        {
            _syncRoot = new object();
            ServiceContext = serviceContext;
        }

        /// <summary>
        /// Deleting the job also removes every trigger attached to it; any error is swallowed.
        /// </summary>
        public void DeleteJob(int ClientJobId)
        {
            // StdSchedulerFactory returns the scheduler registered under the default name, the
            // same instance CreateScheduler started, as long as it has not been shut down.
            var scheduler = new StdSchedulerFactory().GetScheduler().Result;
            try
            {
                // ClientJobId is this agent's JobId (RunJob's naming); deleting the job drops its triggers.
                scheduler.DeleteJob(new JobKey(string.Format("JOB={0}", ClientJobId), "SQL_BACKUP")).Wait();
            }
            catch { }

        }
        /// <summary>
        /// Rebuilds one job's triggers from its current settings and returns the full trigger's
        /// next fire time, or the current UTC time when scheduling is off or any step throws.
        /// </summary>
        public DateTimeOffset UpdateJob(Defs.Job.Jobs Job)
        {
            var nextJobRunTime = DateTimeOffset.UtcNow;
            var scheduler = new StdSchedulerFactory().GetScheduler().Result;
            try
            {
                // Removed first so the job is rebuilt from scratch and the later ScheduleJob calls
                // do not clash with an existing key.
                scheduler.DeleteJob(new JobKey(string.Format("JOB={0}", Job.JobId), "SQL_BACKUP")).Wait();
                // When ScheduleConfig is false the job stays deleted and the current time is
                // returned.
                if (Job.JobInfo.ScheduleConfig)
                {
                    // Looked up by name in the default group, matching how ScheduleBackupJobs
                    // names its triggers; when a trigger is found it is rescheduled in place
                    // rather than added again.
                    ITrigger triggerfulltemp = scheduler.GetTrigger(new TriggerKey(string.Format("JOB={0};BackupType={1}", Job.JobId.ToString(), "Full"))).Result;
                    ITrigger triggerdifftemp = scheduler.GetTrigger(new TriggerKey(string.Format("JOB={0};BackupType={1}", Job.JobId.ToString(), "Diff"))).Result;
                    ITrigger triggertrantemp = scheduler.GetTrigger(new TriggerKey(string.Format("JOB={0};BackupType={1}", Job.JobId.ToString(), "Tran"))).Result;
                    IJobDetail job = JobBuilder.Create<BackupJobs>()
                        .WithIdentity(string.Format("JOB={0}", Job.JobId), "SQL_BACKUP")
                        .Build();

                    ITrigger triggerfull = null;
                    ITrigger triggerdiff = null;
                    ITrigger triggertran = null;
                    if (Job.JobInfo.ScheduleType == "Daily")
                    {
                        DateTime dtTime = DateTime.UtcNow;
                        DateTime dtTimedaily = dtTime.Date;
                        // Same minute-of-day rule as ScheduleBackupJobs: 570 gives a daily 09:30
                        // cron.
                        dtTimedaily = dtTimedaily.AddMinutes(Convert.ToInt32(Job.JobInfo.RepeatDayHour));
                        triggerfull = TriggerBuilder.Create()
                            .WithIdentity(string.Format("JOB={0};BackupType={1}", Job.JobId.ToString(), Job.JobInfo.JobType == 0 ? "Full" : "None"))
                            .WithCronSchedule("0 " + dtTimedaily.Minute.ToString() + " " +
                            dtTimedaily.Hour.ToString() + " 1/1 * ? *")
                            .UsingJobData("BackupType", Job.JobInfo.JobType != 1 ? (int)SqlBackupType.Full : (int)SqlBackupType.None)
                            .UsingJobData("JobId", Job.JobId)
                            .UsingJobData("ScheduleType", "Daily")
                            .WithPriority(7)
                            .Build();

                        if (triggerfulltemp == null)
                        {
                            scheduler.ScheduleJob(job, triggerfull).Wait();
                        }
                        else
                        {
                            scheduler.RescheduleJob(triggerfulltemp.Key, triggerfull).Wait();
                        }
                    }
                    // With a ScheduleType other than Daily or Hourly, triggerfull stays null, so
                    // the call at the end throws, the catch logs it, and the current time is
                    // returned.
                    if (Job.JobInfo.ScheduleType == "Hourly")
                    {
                        List<ITrigger> triggers = new List<ITrigger>();
                        DateTime dtstart = (DateTime)JsonConvert.DeserializeObject(Job.JobInfo.BackupStart);
                        dtstart = dtstart.ToUniversalTime();
                        // A start time in the future moves the reference point forward, so the
                        // returned time is taken after the start rather than after now.
                        if (dtstart > nextJobRunTime)
                        {
                            nextJobRunTime = dtstart;
                        }
                        int repfull = Convert.ToInt32(Job.JobInfo.RepeatHour);
                        triggerfull = TriggerBuilder.Create()
                           .WithIdentity(string.Format("JOB={0};BackupType={1}", Job.JobId.ToString(),
                           Job.JobInfo.JobType == 0 ? "Full" : "None"))
                           .StartAt(dtstart)
                           .WithSimpleSchedule(x => x.WithIntervalInMinutes(repfull)
                           .RepeatForever().WithMisfireHandlingInstructionNextWithExistingCount())
                           .UsingJobData("BackupType", Job.JobInfo.JobType != 1 ? (int)SqlBackupType.Full : (int)SqlBackupType.None)
                           .UsingJobData("JobId", Job.JobId)
                           .UsingJobData("ScheduleType", "Hourly")
                           .WithPriority(7)
                           .Build();

                        // New triggers are collected and scheduled together further down; triggers
                        // that already exist are swapped in place.
                        if (triggerfulltemp == null)
                        {
                            triggers.Add(triggerfull);
                        }
                        else
                        {
                            scheduler.RescheduleJob(triggerfulltemp.Key, triggerfull).Wait();
                        }

                        if (Job.JobInfo.DifferentialConfig)
                        {
                            int repdiff = Convert.ToInt32(Job.JobInfo.RepeatDayHourDifferential);
                            // Starts one diff interval after the full trigger's start, as in
                            // ScheduleBackupJobs.
                            triggerdiff = TriggerBuilder.Create()
                               .WithIdentity(string.Format("JOB={0};BackupType={1}", Job.JobId.ToString(), "Diff"))
                               .WithSimpleSchedule(x => x.WithIntervalInMinutes(repdiff)
                               .RepeatForever().WithMisfireHandlingInstructionNextWithExistingCount())
                               .StartAt(triggerfull.StartTimeUtc.AddMinutes(repdiff))
                               .UsingJobData("BackupType", (int)SqlBackupType.Diff)
                               .UsingJobData("JobId", Job.JobId)
                               .UsingJobData("ScheduleType", "Hourly")
                               .WithPriority(6)
                               .Build();

                            if (triggerdifftemp == null)
                            {
                                triggers.Add(triggerdiff);
                            }
                            else
                            {
                                scheduler.RescheduleJob(triggerdifftemp.Key, triggerdiff).Wait();
                            }

                        }

                        if (Job.JobInfo.TransactionLogConfig)
                        {
                            int reptran = Convert.ToInt32(Job.JobInfo.RepeatDayHourTransaction);
                            triggertran = TriggerBuilder.Create()
                               .WithIdentity(string.Format("JOB={0};BackupType={1}", Job.JobId.ToString(), "Tran"))
                               .WithSimpleSchedule(x => x.WithIntervalInMinutes(reptran)
                               .RepeatForever().WithMisfireHandlingInstructionNextWithExistingCount())
                               .StartAt(triggerfull.StartTimeUtc.AddMinutes(reptran))
                               .UsingJobData("BackupType", (int)SqlBackupType.Log)
                               .UsingJobData("JobId", Job.JobId)
                               .UsingJobData("ScheduleType", "Hourly")
                               .WithPriority(5)
                               .Build();

                            if (triggertrantemp == null)
                            {
                                triggers.Add(triggertran);
                            }
                            else
                            {
                                scheduler.RescheduleJob(triggertrantemp.Key, triggertran).Wait();
                            }
                        }

                        // replace = true writes the job and all collected triggers in one call.
                        scheduler.ScheduleJob(job, new HashSet<ITrigger>(triggers), true).Wait();
                    }
                    // Example with a start in the past: start 08:00, interval 60 and now 10:15
                    // give a next fire at 11:00.
                    var nextRunTime = triggerfull.GetFireTimeAfter(nextJobRunTime);
                    nextJobRunTime = nextRunTime.Value;
                }
            }
            catch (Exception ex) { Exceptions.WriteErrorToEventLog(ex.Message); }
            return nextJobRunTime;
        }

        /// <summary>
        /// Builds the scheduler from the database in a fixed order: Clear drops any jobs and
        /// triggers already in the store, the jobs are added, and only then is it started. The
        /// scheduler is returned even if a step fails.
        /// </summary>
        private static IScheduler CreateScheduler(ServiceContext serviceContext)
        {
            var scheduler = new StdSchedulerFactory().GetScheduler().Result;

            try
            {
                // Clear is not awaited; it runs ahead of the jobs being added.
                scheduler.Clear();
                BackupJob.ScheduleBackupJobs(scheduler);
                scheduler.Start().Wait();
            }
            catch (Exception ex) { ExceptionExt.LogError("", nameof(CreateScheduler), ex); }

            return scheduler;
        }
        /// <summary>
        /// Does nothing while a started scheduler is in the context; otherwise it builds a new one
        /// and stores it.
        /// </summary>
        public void Start()
        {
            try
            {
                lock (_syncRoot)
                {
                    IScheduler scheduler = ServiceContext.Scheduler;

                    if (scheduler == null || !scheduler.IsStarted)
                    {
                        scheduler = CreateScheduler(ServiceContext);
                        // Set scheduler
                        ServiceContext.Scheduler = scheduler;
                    }
                    else
                    {
                        // A scheduler that is already running is kept as it is.
                        return;
                    }
                }
            }
            catch (Exception ex) { Exceptions.WriteErrorToEventLog(ex.Message); }
        }

        /// <summary>
        /// Errors during shutdown are swallowed, so Stop never throws.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (_syncRoot)
                {
                    IScheduler scheduler = ServiceContext.Scheduler;

                    if (scheduler != null && scheduler.IsStarted)
                    {
                        // Stop scheduler, waiting until it is shut down
                        scheduler.Shutdown(true).Wait();
                        // A shut-down scheduler still reports IsStarted, so it is taken out of the
                        // context; Start then makes a new one.
                        ServiceContext.Scheduler = null;
                    }
                }
            }
            catch (Exception) { }
        }
    }

}
