using System.Collections.Concurrent;
using System.Text.Json;
using WelviNia.Defs.Service;
using WelviNia.Messages.Client.Core;

namespace WelviNia.Service.Trace;

/// <summary>
/// API ile message iletişimi için implementation.
/// </summary>
class ClientTraceService : IClientTrace
{
    private readonly object _syncRoot = new object();
    /// <summary>
    /// Volatile, so the second null check in the double-checked lock sees an instance published by
    /// another thread.
    /// </summary>
    private volatile ClientTraceHandler _handler;

    protected ClientTraceHandler Handler
    {
        get
        {
            if (this._handler == null)
            {
                lock (_syncRoot)
                {
                    if (this._handler == null)
                    {
                        this._handler = new ClientTraceHandler();
                    }
                }
            }

            return _handler;
        }
    }

    public MessageCancelResult CancelMessage(DataMessageRef messageRef, bool cancelProcess)
    {
        // The client key is always empty here. A null deserialization result becomes a default
        // MessageCancelResult.
        var result = Handler.CancelMessage(String.Empty, messageRef, cancelProcess);
        // Convert the response content to a string and deserialize it
        return JsonSerializer.Deserialize<MessageCancelResult>(result.GetRawText()) ??
               new MessageCancelResult();
    }

    /// <summary>
    /// Returns the API result as-is, including null.
    /// </summary>
    public DataMessage GetMessage(DataMessageRef messageRef)
    {
        var result = Handler.GetMessage(string.Empty, messageRef);
        return result;
    }

    public DataMessageRef SendMessage(DataMessage message)
    {
        // Send the request and get the response
        var result = Handler.SendMessage(string.Empty, message);
        // Convert the response content to a string and deserialize it
        return JsonSerializer.Deserialize<DataMessageRef>(result.GetRawText()) ?? new DataMessageRef();
    }
}
