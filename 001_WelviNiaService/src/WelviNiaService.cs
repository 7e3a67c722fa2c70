/*
 * Windows service host for the agent. A ServiceContext is built lazily from stored settings, or
 * from an unregistered placeholder, and is shared by every start, stop and power path. OnStart and
 * OnContinue run StartService in the background. StartService attaches services to the context and
 * starts the pipe server, licence, scheduler, missed-backup check, SignalR hub and listeners.
 * OnStop first records every running job as ended, then StopService closes the hub, reports the
 * agent offline and stops the listener, scheduler and pipe server. On resume from sleep it syncs
 * trigger run times to the API and runs overdue backups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using WelviNia.Defs.Service;
using WelviNia.Service.Backups;
using WelviNia.Service.Connection;
using WelviNia.Service.Context;
using WelviNia.Service.Handling;
using WelviNia.Service.Ipc;
using WelviNia.Service.Job;
using WelviNia.Service.Scheduler;
using Quartz;
using WelviNia.Service.Storage;
using Newtonsoft.Json;

namespace WelviNia.Service
{
    internal class WelviNiaService : ServiceBase
    {
        private IConfigService _configService;
        private IJobCredentials _jobCredentialsService;
        /// <summary>
        /// Volatile so the double-checked creation in the ServiceContext getter publishes a fully
        /// built context to other threads.
        /// </summary>
        private volatile ServiceContext _serviceContext;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Set in StartService and used with null-conditional calls in StopService, so a stop
        /// before any start does not throw on them.
        /// </summary>
        private PipeServer _pipeServer;
        private QuickListener _quickListener;
        private IContainer components;

        /// <summary>
        /// Created once per service instance. Later starts, e.g. after a pause and continue, reuse
        /// the same context and do not reread the settings.
        /// </summary>
        protected ServiceContext ServiceContext
        {
            get
            {
                if (_serviceContext == null)
                {
                    lock (_syncRoot)
                    {
                        if (_serviceContext == null)
                        {
                            Defs.AccountContent.ComputerInfo settings;
                            try
                            {
                                settings = SettingsStorage.ReadSettings();
                            }
                            catch
                            {
                                // Settings missing or unreadable — use unregistered placeholder
                                // so the service can still start.
                                settings = SettingsStorage.CreateUnregistered();
                            }
                            _serviceContext = new ServiceContext(this, settings);
                        }
                    }
                }
                return _serviceContext;
            }
        }


        /// <summary>
        /// Set to true only when StartService reaches its end, and set to false by StopService.
        /// </summary>
        public bool IsStarted { get; private set; } = false;

        public WelviNiaService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Asks the service control manager for 90000 ms (90 s) more start time.
            this.RequestAdditionalTime(90000);

            // StartService runs in a continuation after a 250 ms sleep, so OnStart returns at once
            // and the service reports as running even if StartService later fails.
            Task.Factory
            .StartNew(() => { Thread.Sleep(250); })
            .ContinueWith(t => StartService(args), TaskContinuationOptions.LongRunning)
            .ContinueWith(t =>
            {
                // This continuation runs only when StartService faulted. The messages of all inner
                // exceptions are concatenated without a separator.
                if (t.Exception == null) { return; }
                string msgs = "";
                foreach (Exception e in t.Exception.InnerExceptions)
                    msgs += e.Message.ToString();
                Exceptions.WriteErrorToEventLog("StartService: " + msgs);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Each job still in JobActions.RunningJobs gets a "ServiceStoped" and a "Finished" log
        /// entry and an updated backup record before teardown begins.
        /// </summary>
        protected override void OnStop()
        {
            foreach (var running in JobActions.RunningJobs)
            {
                BackupsContentHandler.SaveBackupLog(
                    true, running.BackupId, running.ClientKey,
                    JsonConvert.SerializeObject(new[] { running.JobName }), 3, "ServiceStoped");
                BackupsContentHandler.SaveBackupLog(
                    true, running.BackupId, running.ClientKey,
                    JsonConvert.SerializeObject(new[] { running.JobName }), 2, "Finished");
                BackupsContentHandler.UpdateBackup(
                    running.BackupId, running.JobId, running.ClientJobId, running.ClientKey,
                    0, false, 0, 0, 0, 1, 0, 0, running.LastRunAt);
            }
            StopService();
        }

        /// <summary>
        /// Works like OnStart, but with null arguments and without asking for extra time, and it
        /// logs only the first inner exception.
        /// </summary>
        protected override void OnContinue()
        {
            Task.Factory
                .StartNew(() => { Thread.Sleep(250); })
                .ContinueWith(t => StartService(null), TaskContinuationOptions.LongRunning)
                .ContinueWith(t =>
                {
                    if (t.Exception != null)
                        Exceptions.WriteErrorToEventLog("Failed to start the service OnContinue" + t.Exception.InnerException?.ToString());
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Resume from sleep/hibernate — sync the triggers' next run times to the API,
            // then run any backups missed during sleep.
            if (powerStatus == PowerBroadcastStatus.ResumeAutomatic ||
                powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                // Runs in the background so the power event returns immediately.
                _ = Task.Run(async () =>
                {
                    // Allow time for DNS/network to come back up after resume
                    await Task.Delay(30000);
                    try
                    {
                        var scheduler = this.ServiceContext?.Scheduler;
                        // Nothing is synced while the scheduler is missing or not started, e.g.
                        // after a pause.
                        if (scheduler == null || !scheduler.IsStarted) return;

                        var jobInfoHandler = new WelviNia.Context.Data.JobDatabaseHandler();
                        var jobs = jobInfoHandler.ListJobInfo();
                        foreach (var job in jobs)
                        {
                            try
                            {
                                // The key has to match the form the scheduler uses. Job 12 with
                                // JobType 0 gives "JOB=12;BackupType=Full"; any other JobType
                                // gives "BackupType=None".
                                string backupType = job.JobInfo.JobType == 0 ? "Full" : "None";
                                var triggerKey = new TriggerKey(
                                    string.Concat("JOB=", job.JobId, ";BackupType=", backupType));
                                var existing = scheduler.GetTrigger(triggerKey).Result;
                                // Only triggers that already exist are synced. The per-job catch
                                // keeps one failing job from stopping the rest.
                                if (existing != null)
                                    WelviNia.Service.Scheduler.BackupJob.SyncNextRunToApi(existing, job);
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Exceptions.WriteErrorToEventLog("OnPowerEvent sync error: " + ex.Message);
                    }

                    // After resume: detect and run any backups missed during sleep
                    try
                    {
                        // Runs in its own try block, so it still runs when the trigger sync
                        // failed.
                        CheckAndRunMissedBackups(ServiceContext);
                    }
                    catch (Exception ex)
                    {
                        Exceptions.WriteErrorToEventLog("OnPowerEvent MissedBackups error: " + ex.Message);
                    }
                });
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Leaves the ServiceContext in place so OnContinue can start again with it.
        /// </summary>
        protected override void OnPause()
        {
            StopService();
        }

        private void StopService()
        {
            try
            {
                // If no context has been built yet, this builds one from the settings.
                ServiceContext serviceContext = this.ServiceContext;
                try
                {
                    // The hub is disconnected, disposed and cleared inside its own try block, so a
                    // failure here does not block the steps that follow.
                    if (serviceContext.HubConnection != null)
                    {
                        serviceContext.HubConnection.DisconnectAsync().GetAwaiter().GetResult();
                        serviceContext.HubConnection.DisposeAsync().AsTask().GetAwaiter().GetResult();
                        serviceContext.HubConnection = null;
                    }
                }
                catch { }
                try
                {
                    // The agent is reported offline only when a ClientKey exists, and API failures
                    // are ignored.
                    if (serviceContext.ComputerInfo?.ClientKey != null)
                    {
                        using var api = Web.Client.ApiClientFactory.Create();
                        api.SetAgentStatusAsync(serviceContext.ComputerInfo.ClientKey, false).GetAwaiter().GetResult();
                    }
                }
                catch { }
                // An exception from any of these steps skips IsStarted = false and is written to
                // the event log.
                _quickListener?.DropWorker();
                new WelviNia.Service.Scheduler.TaskScheduler(serviceContext).Stop();
                _pipeServer?.StopAsync().GetAwaiter().GetResult();
                new WelviNia.Service.Scheduler.TaskScheduler(serviceContext).Stop();
                IsStarted = false;
            }
            catch (Exception e)
            {
                Exceptions.WriteErrorToEventLog("StopService:" + e.Message);
            }
        }

        private void StartService(string[] args)
        {
            var serviceContext = ServiceContext;
            // Sets the Turkish culture on this thread and as the default for new threads, which
            // affects formatting and parsing from here on.
            var culture = new CultureInfo("tr");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            _configService = new Storage.ConfigService(this.ServiceContext);
            _jobCredentialsService = new Job.JobCredentials(serviceContext);
            // The credentials service is attached to the context before the pipe server starts.
            serviceContext.JobCredentialsService = _jobCredentialsService;
            var pipeServer = new PipeServer(serviceContext);
            pipeServer.Start();
            _pipeServer = pipeServer;

            // SetLicense at startup — if the API is down, the scheduler still starts.
            try
            {
                // Without a ClientKey no licence is set; the rest of startup still runs.
                if (serviceContext.ComputerInfo?.ClientKey != null)
                    WelviNia.Service.Connection.ConnectionCollector.SetLicense(serviceContext.ComputerInfo.ClientKey);
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog("Startup SetLicense failed (scheduler will start anyway): " + ex.Message);
            }

            // Scheduler: started synchronously, before SignalR, so it runs
            // regardless of connection failures.
            new WelviNia.Service.Scheduler.TaskScheduler(serviceContext).Start();

            // Missed-backup startup check — runs in background, never blocks service start.
            _ = Task.Run(() => CheckAndRunMissedBackups(serviceContext));

            // The hub connects after the scheduler has started and the missed-backup check has
            // been queued.
            ConnectHub(serviceContext);

            // Kept in a field so StopService can call DropWorker on it.
            _quickListener = new QuickListener(ServiceContext);
            new ConnectionEmitter(serviceContext);
            new ConnectionCollector(serviceContext);
            IsStarted = true;
        }

        /// <summary>
        /// Device sign-in while the service runs: what StartService does when a ClientKey exists
        /// (licence, agent online, SignalR), so the agent is online without a restart.
        /// </summary>
        internal void OnRegistered()
        {
            var serviceContext = ServiceContext;
            try
            {
                // ComputerInfo is dereferenced without a null check, so the device must already be
                // registered. A failed SetLicense does not stop the steps that follow.
                ConnectionCollector.SetLicense(serviceContext.ComputerInfo.ClientKey);
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog("Registration SetLicense failed: " + ex.Message);
            }
            try
            {
                // Any previous hub connection is disposed before the agent is marked online, and
                // ConnectHub below replaces it.
                serviceContext.HubConnection?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                using var api = Web.Client.ApiClientFactory.Create();
                api.SetAgentStatusAsync(serviceContext.ComputerInfo.ClientKey, true).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog("Registration SetAgentStatus(online) failed: " + ex.Message);
            }
            ConnectHub(serviceContext);
        }

        private void ConnectHub(ServiceContext serviceContext)
        {
            // SignalR connection — REST polling remains as fallback.
            try
            {
                // Without a ClientKey no hub is created, and the service runs on REST polling
                // only.
                if (serviceContext.ComputerInfo?.ClientKey != null)
                {
                    var hubService = new HubConnectionService(
                        Web.Client.ApiClientFactory.GetBaseUrl(),
                        serviceContext.ComputerInfo.ClientKey,
                        null);

                    hubService.OnCommandReceived += async (messageType, data, messageId) =>
                    {
                        try
                        {
                            // A message type that is not numeric becomes 0, e.g. "5" gives 5 and
                            // "abc" gives 0.
                            if (!int.TryParse(messageType, out var typeInt)) typeInt = 0;
                            var message = new Messages.Client.Core.DataMessage
                            {
                                ClientKey = serviceContext.ComputerInfo.ClientKey,
                                MessageId = messageId,
                                MessageType = typeInt,
                                Data = data
                            };
                            // The action's result replaces Data, and the message is then handed to
                            // a new Sender.
                            message.Data = Handling.Messages.MessageActionHub.InvokeAction(message, serviceContext);
                            new Sender(serviceContext, new Messages.Client.Core.IMessage[] { message });
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are caught inside the async handler so none escape from
                            // the event invocation.
                            Exceptions.WriteErrorToEventLog("SignalR command error: " + ex.Message);
                        }
                    };

                    hubService.OnConnectionChanged += connected =>
                    {
                        if (!connected)
                            Exceptions.WriteErrorToEventLog("SignalR disconnected — REST polling active as fallback");
                    };

                    // Blocks until the connection is made. HubConnection is assigned only after a
                    // successful connect, so a failure leaves the field unchanged.
                    hubService.ConnectAsync().GetAwaiter().GetResult();
                    serviceContext.HubConnection = hubService;
                }
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog("SignalR connection failed, using REST polling: " + ex.Message);
            }
        }

        /// <summary>
        /// Startup check: any job with a Repeat schedule that was missed during downtime
        /// is immediately triggered as a Full backup (like SQL Server Agent catch-up run).
        /// </summary>
        private void CheckAndRunMissedBackups(WelviNia.Service.Context.ServiceContext serviceContext)
        {
            try
            {
                var clientKey = serviceContext.ComputerInfo?.ClientKey;
                // Without a ClientKey there is nothing to check.
                if (string.IsNullOrEmpty(clientKey)) return;

                var jobHandler = new WelviNia.Context.Data.JobDatabaseHandler();
                var jobs = jobHandler.ListJobInfo();

                foreach (var job in jobs)
                {
                    try
                    {
                        // Only jobs with a schedule configured and a positive ClientJobId are
                        // checked.
                        if (job.JobInfo == null || !job.JobInfo.ScheduleConfig) continue;
                        if (job.ClientJobId <= 0) continue;

                        // Calculate repeat interval in minutes
                        int repeatMinutes = 0;
                        // If RepeatHour does not parse, repeatMinutes stays 0 and the job is
                        // skipped at the next check.
                        if (job.JobInfo.ScheduleType == "Hourly")
                            int.TryParse(job.JobInfo.RepeatHour, out repeatMinutes);
                        else if (job.JobInfo.ScheduleType == "Daily")
                            repeatMinutes = 1440; // 24h in minutes
                        else
                            continue;

                        if (repeatMinutes <= 0) continue;

                        // Last successful backup time from database
                        var lastSuccess = WelviNia.Service.Backups.BackupsContentHandler
                            .GetLastSuccessTime(job.ClientJobId, clientKey);

                        // No successful history — not a missed-backup case, skip
                        if (lastSuccess == null) continue;

                        // The stored time is compared against UtcNow. For a Daily job last
                        // successful 1500 minutes ago, 1500 > 1440, so it runs; 1000 minutes ago
                        // it would be skipped.
                        var elapsed = (DateTime.UtcNow - lastSuccess.Value).TotalMinutes;

                        // Not overdue
                        if (elapsed <= repeatMinutes) continue;

                        // Overdue — run Full backup immediately
                        Exceptions.WriteErrorToEventLog(
                            $"MissedBackup: Job '{job.JobInfo.JobName}' (id={job.ClientJobId}) — " +
                            $"elapsed={elapsed:F0}min > interval={repeatMinutes}min — triggering Full backup");

                        // The full job info is reread by JobId, and a missing record skips the
                        // job.
                        var jobInfo = new WelviNia.Context.Data.JobDatabaseHandler().GetJobInfo((int)job.JobId);
                        if (jobInfo == null) continue;

                        Defs.Job.JobCredentialsInfo credentials = null;
                        // Credentials are loaded only when Instance is greater than 0.
                        if (jobInfo.Instance.GetValueOrDefault() > 0)
                            credentials = new WelviNia.Context.Data.ClientContentDatabaseHandler()
                                .GetJobCredentials(jobInfo.Instance.GetValueOrDefault());

                        // Impersonation is used only for integrated-security credentials. A using
                        // block on null disposes nothing.
                        Defs.Native.WindowsImpersonationContextFacade wic = null;
                        if (credentials != null && credentials.IntegratedSecurity)
                            wic = new Defs.Native.WindowsImpersonationContextFacade(credentials);

                        using (wic)
                        {
                            // RunJob is called synchronously, so overdue jobs run one after
                            // another within this call.
                            new WelviNia.Service.Job.JobBusiness().RunJob(
                                Defs.Job.Core.Enums.RunMode.Backup,
                                jobInfo, credentials,
                                (int)job.JobId, job.ClientJobId, 0,
                                Defs.Job.Core.Enums.SqlBackupType.Full,
                                null,
                                JobActions.License);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged against that job and the loop continues with the
                        // next one.
                        Exceptions.WriteErrorToEventLog($"MissedBackup error (JobId={job.ClientJobId}): {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Exceptions.WriteErrorToEventLog("CheckAndRunMissedBackups error: " + ex.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// These flags let the host call OnPause, OnContinue, OnShutdown handling and OnPowerEvent.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // BackupMonitorService
            // 
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanHandlePowerEvent = true;
            this.ServiceName = "WelviNia";
        }
    }
}
