/*
 * Runs a background loop that about every hour reloads the computer's account information from the
 * account content service. When at least 24 hours have passed since the last successful update
 * check, it also triggers an auto-update check. The constructor starts the worker at once, so both
 * actions run on the first pass. Failures are written to the event log and the loop keeps going.
 */
using System.ComponentModel;
using WelviNia.Service.Context;

namespace WelviNia.Service.Connection
{
    public class ConnectionEmitter
    {
        private BackgroundWorker? Worker;
        private ServiceContext _serviceContext;

        /// <summary>
        /// Connection Emitter
        /// Periodically refreshes the client information from the server
        /// and once a day checks for an update.
        /// </summary>
        /// <param name="serviceContext"></param>

        public ConnectionEmitter(ServiceContext serviceContext)
        {
            ServiceContext = serviceContext;

            // Cancellation is enabled, but the loop only sees a cancel request after its hour-long
            // sleep ends.
            Worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            Worker.DoWork += BackgroundWorkerOnDoWork;
            Worker.RunWorkerAsync();
        }

        public ServiceContext ServiceContext
        {
            get => _serviceContext;
            private set
            {
                if (_serviceContext == value)
                {
                    return;
                }
                _serviceContext = value;
            }
        }

        /// <summary>
        /// Starts at MinValue so the first pass always runs the update check. It only moves forward
        /// after a check completes without throwing, so a failed check is retried on the next pass.
        /// </summary>
        private System.DateTime _lastUpdateCheck = System.DateTime.MinValue;

        private void BackgroundWorkerOnDoWork(object? sender, DoWorkEventArgs e)
        {
            BackgroundWorker? helperBackgroundWorker = (BackgroundWorker?)sender;
            // If sender is null, the comparison yields null rather than false, so the loop body
            // never runs.
            while (helperBackgroundWorker?.CancellationPending == false)
            {
                try
                {
                    // check if the client key is known and refresh in case it was changed on the server
                    if (ServiceContext.ComputerInfo != null && ServiceContext.ComputerInfo.ClientKey is not null)
                        ServiceContext.ComputerInfo = ServiceContext.AccountContentService.Get(ServiceContext.ComputerInfo.ClientKey);
                }
                catch (System.Exception ex)
                {
                    Exceptions.WriteErrorToEventLog("ConnectionEmitter.AccountContentService.Get" + Exceptions.GetExceptionMessages(ex, ""));
                }
                // Daily auto-update check
                if ((System.DateTime.UtcNow - _lastUpdateCheck).TotalHours >= 24)
                {
                    try
                    {
                        WelviNia.Service.Handling.EnvironmentActions.CheckForUpdate(new WelviNia.Messages.Client.Core.DataMessage { MessageType = WelviNia.Messages.Client.Core.DataMessageType.AutoUpdate }, ServiceContext);
                        _lastUpdateCheck = System.DateTime.UtcNow;
                    }
                    catch (System.Exception ex)
                    {
                        Exceptions.WriteErrorToEventLog("ConnectionEmitter.AutoUpdateCheck" + Exceptions.GetExceptionMessages(ex, ""));
                    }
                }
                // Waits (3600 + 10) * 1000 ms, which is one hour and ten seconds, between passes.
                System.Threading.Thread.Sleep((60 * 60 + 10) * 1000);

                helperBackgroundWorker.ReportProgress(0, "ConnectionEmitter");
            }
        }
    }
}
