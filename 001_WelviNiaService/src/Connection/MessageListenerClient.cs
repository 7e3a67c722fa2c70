/*
 * Polls the server's message check every two seconds on a background worker that the constructor
 * starts. Each call sends the machine's client key and a fresh random tag, and the reply is not
 * used. Errors in a round are written to the event log, and the loop continues until the worker is
 * cancelled.
 */
using System;
using System.ComponentModel;
using System.Threading;
using WelviNia.Service.Context;
using WelviNia.Service.Handling.Messages;
using WelviNia.Tools;
using WelviNia.Web.Client;

namespace WelviNia.Service.Connection
{
    public class MessageListenerClient
    {
        private BackgroundWorker Worker = null!;

        private ServiceContext _serviceContext = null!;

        public MessageListenerClient(ServiceContext serviceContext)
        {
            // The context is assigned before RunWorkerAsync because the worker reads ComputerInfo
            // from it.
            ServiceContext = serviceContext;

            Worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            Worker.DoWork += BackgroundWorkerOnDoWork;
            Worker.ProgressChanged += BackgroundWorkerOnProgressChanged;
            Worker.RunWorkerAsync();
        }

        public ServiceContext ServiceContext
        {
            get => _serviceContext;
            private set => _serviceContext = value;
        }
                
        private void DropWorker()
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
            while (!worker.CancellationPending)
            {
                try
                {
                    var requestTag = StringTools.GenerateRandomString();
                    // ComputerInfo is dereferenced without a check. If it is null, the exception
                    // is logged and the loop tries again after the pause.
                    OnCheckMessages(ServiceContext.ComputerInfo!.ClientKey, requestTag);
                }
                catch (Exception ex)
                {
                    Exceptions.WriteErrorToEventLog(ex.Message + "2eventlog");
                }
                // The two-second pause follows every round, whether it failed or not.
                Thread.Sleep(2000);
                worker.ReportProgress(0, "AN OBJECT TO PASS TO THE UI-THREAD");

            }
        }

        private void BackgroundWorkerOnProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            var state = e.UserState;
            var progressPercentage = e.ProgressPercentage;

        }

        /// <summary>
        /// Returns the server's reply, or an empty string when the call fails or returns null.
        /// Failures are logged with the agent id and are not thrown.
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
