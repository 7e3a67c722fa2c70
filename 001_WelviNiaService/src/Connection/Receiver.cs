/*
 * Fetches the pending messages for this machine once, on a background worker that the constructor
 * starts, and handles them in order. Each message goes to MessageActionHub, and the result
 * replaces its Data. The whole batch is then sent back through Sender, and the message ids are
 * confirmed to the API only if that send succeeds. Get turns the raw API answer into a package and
 * catches its own errors; all errors are written to the event log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using WelviNia.Messages.Client.Core;
using WelviNia.Service.Context;
using WelviNia.Service.Handling.Messages;
using WelviNia.Tools;
using WelviNia.Web.Client;

namespace WelviNia.Service.Connection
{
    public class Receiver
    {
        private BackgroundWorker Worker = null!;

        private ServiceContext _serviceContext = null!;

        public ServiceContext ServiceContext
        {
            get => _serviceContext;
            private set => _serviceContext = value;
        }


        public Receiver(ServiceContext serviceContext)
        {
            ServiceContext = serviceContext;

            // The worker runs DoWork once and ends. There is no loop, so each new batch needs a
            // new Receiver.
            Worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            Worker.DoWork += BackgroundWorkerOnDoWork;
            Worker.RunWorkerAsync();
        }

        private void BackgroundWorkerOnDoWork(object? sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;

            try
            {
                var requestTag = StringTools.GenerateRandomString();
                // ComputerInfo is dereferenced without a check. A null value throws, and the outer
                // catch logs it.
                var messages = Get(ServiceContext.ComputerInfo!.ClientKey, requestTag);

                if (messages != null)
                {
                    Exceptions.WriteErrorToEventLog($"Receiver: got {messages.Messages.Count} msgs, clientKey={messages.ClientKey ?? "null"}");
                    foreach (var item in messages.Messages)
                    {
                        Exceptions.WriteErrorToEventLog($"Receiver.DoWork: processing msg {item.MessageId} type={item.MessageType}");
                        // Messages are handled one at a time on this worker. An exception from any
                        // of them ends the round before the send, so nothing from the batch is
                        // sent or confirmed.
                        item.Data = MessageActionHub.InvokeAction(item, ServiceContext);
                    }

                    // ClientKey is set only when the API returned data, so an empty or failed
                    // fetch sends and confirms nothing. The results are sent here, before the
                    // confirm, and a failed send confirms nothing, so the messages come again.
                    if (messages.ClientKey != null && Sender.OnSend(messages.ClientKey, messages.Messages.ToArray()))
                    {
                        // Confirm consumed messages to API
                        var ids = messages.Messages
                            .Where(m => m.MessageId.HasValue)
                            .Select(m => m.MessageId!.Value)
                            .ToArray();
                        // Only messages that carry an id are confirmed, and a batch with no ids
                        // skips the call. A failed confirm is logged and is not retried here.
                        if (ids.Length > 0)
                        {
                            try
                            {
                                using var ctl = ApiClientFactory.Create();
                                ctl.ConfirmMessagesAsync(messages.ClientKey, ids).GetAwaiter().GetResult();
                            }
                            catch (Exception ex) { Exceptions.WriteErrorToEventLog("Receiver.Confirm: " + ex.Message); }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Exceptions.WriteErrorToEventLog(exception.Message + "6eventlog");
            }
        }

        public DataMessagesPackage Get(string clientKey, string requestTag)
        {
            // The package is created up front, so callers always get a non-null result, with an
            // empty list when the call fails.
            var msgsPackage = new DataMessagesPackage();
            try
            {
                using var client = ApiClientFactory.Create();
                var raw = client.ReceiveMessagesAsync(clientKey).GetAwaiter().GetResult();
                // Any returned value sets ClientKey, even one that is not an array; in that case
                // the list stays empty.
                if (raw.HasValue)
                {
                    msgsPackage.ClientKey = clientKey;
                    if (raw.Value.ValueKind == JsonValueKind.Array)
                    {
                        // The web defaults match property names without regard to case and also
                        // accept numbers written as strings.
                        var items = JsonSerializer.Deserialize<List<DataMessage>>(raw.Value.GetRawText(), JsonSerializerOptions.Web);
                        if (items != null)
                        {
                            foreach (var m in items)
                            {
                                // Messages without a client key of their own take the key used for
                                // the request.
                                if (string.IsNullOrEmpty(m.ClientKey)) m.ClientKey = clientKey;
                                msgsPackage.Messages.Add(m);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionExt.LogError(clientKey, nameof(Get), ex);
            }

            return msgsPackage;
        }
    }
}
