/*
 * Runs the agent's main poll loop on a background worker, which the constructor starts after
 * marking the agent online. In each round where the machine is registered and active, it refreshes
 * the access token if needed and checks for messages with a random tag. When the reply differs
 * from the tag, it may start a Receiver to fetch and handle the messages. Once a minute it also
 * pushes each job's next run time from the scheduler to the API. The shared AggressiveCycle value
 * on the context sets the pause: five-second rounds while it counts down, twenty-second rounds
 * once it reaches zero.
 */
using System;
using System.ComponentModel;
using System.Threading;
using WelviNia.Defs.Job;
using WelviNia.Service.Context;
using WelviNia.Service.Handling.Messages;
using WelviNia.Service.Scheduler;
using WelviNia.Tools;
using WelviNia.Web.Client;

namespace WelviNia.Service.Connection
{
    public class QuickListener
    {
        private BackgroundWorker Worker = null!;

        private ServiceContext _serviceContext = null!;

        public ServiceContext ServiceContext
        {
            get => _serviceContext;
            private set => _serviceContext = value;
        }

        public QuickListener(ServiceContext serviceContext)
        {
            ServiceContext = serviceContext;
            // The loop starts with one short round: 5 drops to 0 after the first five-second
            // pause.
            ServiceContext.AggressiveCycle = 5;

            // Mark agent online
            try
            {
                // Online status is sent only when a client key is known. A failure is logged, and
                // the worker starts anyway.
                if (ServiceContext.ComputerInfo?.ClientKey != null)
                {
                    using var ctl = ApiClientFactory.Create();
                    ctl.SetAgentStatusAsync(ServiceContext.ComputerInfo.ClientKey, true).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex) { Exceptions.WriteErrorToEventLog("QuickListener.SetAgentStatus(online): " + ex.Message); }

            Worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            Worker.DoWork += BackgroundWorkerOnDoWork;
            Worker.ProgressChanged += BackgroundWorkerOnProgressChanged;
            Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Cancels the worker and unhooks its handlers. The loop ends at its next cancellation
        /// check, after the current pause.
        /// </summary>
        internal void DropWorker()
        {
            var _worker = Worker;
            if (_worker is not null)
            {
                _worker.CancelAsync();
                _worker.DoWork -= BackgroundWorkerOnDoWork;
                _worker.ProgressChanged -= BackgroundWorkerOnProgressChanged;
                Worker = null;
            }
        }

        private void BackgroundWorkerOnDoWork(object? sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;

            // lastSync starts at the current time, so the first job sync happens only after a
            // minute.
            var lastSync = DateTime.UtcNow;
            while (!worker.CancellationPending)
            {
                try
                {
                    // Periodically sync NextRun from quartz schedule → API
                    var since = DateTime.UtcNow - lastSync;
                    if (since.TotalSeconds > 60)
                    {
                        // Sync errors are ignored, and lastSync is updated even after a failure,
                        // so the next attempt comes a minute later.
                        try { SyncAllJobsNextRun(); } catch { }
                        lastSync = DateTime.UtcNow;
                    }

                    // When there is no ComputerInfo or it is inactive, the round only logs a skip
                    // and then pauses.
                    if (ServiceContext.ComputerInfo != null && ServiceContext.ComputerInfo.IsActive == true)
                    {
                        // Refresh token if near expiry, so Receiver/Sender can use it
                        ApiClientFactory.EnsureFreshTokenAsync().GetAwaiter().GetResult();
                                        
                        var requestTag = StringTools.GenerateRandomString();
                        var reply = OnCheckMessages(ServiceContext.ComputerInfo.ClientKey, requestTag);
                        // Every round logs the tag, the reply and whether they match.
                        Exceptions.WriteErrorToEventLog($"QL poll: sent={requestTag}, recv={reply}, match={requestTag==reply}");

                        // A reply equal to the tag leads to no action. Any other reply sets
                        // AggressiveCycle to 20. A Receiver is also started unless the reply
                        // contains "AggressiveCycle"; it runs on its own worker and is not
                        // awaited.
                        if (requestTag != reply)
                        {

                            if(reply.IndexOf("AggressiveCycle")>=0)
                            {
                                ServiceContext.AggressiveCycle = 20;
                            }
                            else
                            {
                                ServiceContext.AggressiveCycle = 20;
                                new Receiver(ServiceContext);
                            }
                        }
                    }
                    else
                    {
                        Exceptions.WriteErrorToEventLog($"QL skip: ComputerInfo={ServiceContext.ComputerInfo!=null}, IsActive={ServiceContext.ComputerInfo?.IsActive}");
                    }

                }
                catch (Exception ex)
                {
                    Exceptions.WriteErrorToEventLog(ex.Message + " QL");
                }

                // After the value is set to 20, the rounds pause 5 seconds each while it goes
                // 20→15→10→5→0, which is four short pauses. After that each pause is 20 seconds
                // until another reply sets the value again.
                if (_serviceContext.AggressiveCycle == 0)
                {
                    Thread.Sleep(20000);
                }
                else
                {
                    _serviceContext.AggressiveCycle -= 5;
                    // agresif döngü sırasında biraz bekliyoruz
                    Thread.Sleep(5000);
                }

                worker.ReportProgress(0, "AN OBJECT TO PASS TO THE UI-THREAD");
            }
        }

        private void SyncAllJobsNextRun()
        {
            var scheduler = ServiceContext?.Scheduler;
            // Nothing is synced until the scheduler exists and has started.
            if (scheduler == null || !scheduler.IsStarted) return;

            var jobMng = new WelviNia.Context.Data.JobDatabaseHandler();
            var jobs = jobMng.ListJobInfo();
            foreach (var job in jobs)
            {
                try
                {
                    // The key has to match the one the job was scheduled under. Job 7 of type Full
                    // gives "JOB=7;BackupType=Full", and any other type gives "BackupType=None".
                    var trKey = new Quartz.TriggerKey(string.Format("JOB={0};BackupType={1}", job.JobId, job.JobInfo.JobType == BackupType.Full ? "Full" : "None"));
                    // The scheduler lookup is blocked on. A job with no trigger, or a failing
                    // lookup, is skipped without stopping the other jobs.
                    var trigger = scheduler.GetTrigger(trKey).Result;
                    if (trigger != null)
                        BackupJob.SyncNextRunToApi(trigger, job);
                }
                catch { }
            }
        }

        private void BackgroundWorkerOnProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            var state = e.UserState;
            var progressPercentage = e.ProgressPercentage;

        }

        /// <summary>
        /// Returns the reply, or an empty string when the call fails or returns null, so after a
        /// failure the caller compares the tag with an empty string.
        /// </summary>
        protected string OnCheckMessages(string agentId, string requestTag)
        {
            string reply = "";
            try
            {
                using var client = ApiClientFactory.Create();
                reply = client.CheckMessagesAsync(agentId, requestTag).GetAwaiter().GetResult() ?? "";
            }
            catch (Exception ex)
            {
                ExceptionExt.LogError(agentId, nameof(OnCheckMessages), ex);
            }

            return reply;
        }
    }
}
