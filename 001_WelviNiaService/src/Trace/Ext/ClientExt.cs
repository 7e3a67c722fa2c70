/*
 * Copies the IsCancelled, Message and Error values of a MessageCancelResult into a new instance.
 */
using System.Collections.Concurrent;
using WelviNia.Messages.Client.Core;

namespace WelviNia.Service.Trace.Ext;

public static class ClientExt
{
    public static MessageCancelResult ToLocalData(this MessageCancelResult value)
    {
        return new MessageCancelResult()
        {
            IsCancelled = value.IsCancelled,
            Message = value.Message,
            Error = value.Error
        };
    }
}
