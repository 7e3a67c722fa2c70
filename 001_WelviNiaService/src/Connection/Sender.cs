/*
 * Sends client messages to the WelviNia web API, either singly or as a batch. Constructing a
 * Sender starts a BackgroundWorker at once, which posts the given array under the client key from
 * the service context; the constructor does not wait for the send to finish. Each send creates and
 * disposes its own API client, and failures are logged rather than thrown.
 */
using System;
using System.ComponentModel;
using WelviNia.Messages.Client.Core;
using WelviNia.Service.Context;
using WelviNia.Tools;

namespace WelviNia.Service.Connection;

public class Sender
{
    private ServiceContext _serviceContext;
    private IMessage[] _message;
    private BackgroundWorker Worker;

    public ServiceContext ServiceContext
    {
        get => _serviceContext;
        private set
        {
            if (_serviceContext == value) return;
            _serviceContext = value;
        }
    }

    public IMessage[] Message
    {
        get => _message;
        private set
        {
            if (_message == value) return;

            _message = value;
        }
    }

    public Sender(ServiceContext serviceContext, IMessage[] Message)
    {
        ServiceContext = serviceContext;
        _message = Message;
        Worker = new BackgroundWorker
        {
            WorkerReportsProgress = true,
            WorkerSupportsCancellation = true
        };
        Worker.DoWork += BackgroundWorkerOnDoWork;
        // The send starts here on a thread-pool thread, before the constructor returns, and
        // nothing waits for it to end.
        Worker.RunWorkerAsync();
    }
    private void BackgroundWorkerOnDoWork(object sender, DoWorkEventArgs e)
    {
        var worker = (BackgroundWorker)sender;

        try
        {
            // Because _message is an array, this calls the static batch overload, which logs its
            // own failures and whose true/false result is ignored here. The catch below handles
            // anything else, such as a null ComputerInfo.
            OnSend(ServiceContext.ComputerInfo.ClientKey, _message);
        }
        catch (Exception exp)
        {
            Exceptions.WriteErrorToEventLog(exp.Message + "8eventlog");
        }
    }

    /// <summary>
    /// Sends a single message. A failure is logged and swallowed, and a success is recorded with
    /// the message type and id.
    /// </summary>
    public void OnSend(string clientKey, IMessage message)
    {
        try
        {
            using var api = Web.Client.ApiClientFactory.Create();
            api.SendMessageAsync(clientKey, message).GetAwaiter().GetResult();
            Exceptions.WriteErrorToEventLog($"Sender.OnSend: sent 1 msg type={message.MessageType} msgId={message.MessageId} for {clientKey}");
        }
        catch (Exception e)
        {
            Exceptions.WriteErrorToEventLog("Sender.OnSend FAILED: " + e.Message);
            ExceptionExt.LogError(clientKey, "OnSend", e);
        }
    }

    /// <summary>
    /// Batch form of OnSend: one request, and any failure is logged but not rethrown. It returns
    /// whether the batch was sent, so a caller can confirm the messages only then.
    /// </summary>
    public static bool OnSend(string clientKey, IMessage[] messages)
    {
        try
        {
            using var api = Web.Client.ApiClientFactory.Create();
            api.SendMessagesAsync(clientKey, messages).GetAwaiter().GetResult();
            Exceptions.WriteErrorToEventLog($"Sender.OnSendBatch: sent {messages.Length} msgs for {clientKey}");
            return true;
        }
        catch (Exception e)
        {
            Exceptions.WriteErrorToEventLog("Sender.OnSendBatch FAILED: " + e.Message);
            ExceptionExt.LogError(clientKey, "OnSendMessages", e);
            return false;
        }
    }
}
