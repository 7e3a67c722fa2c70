/*
 * Performs the message cancel, get and send calls against the API. Each call creates its own API
 * client, disposes it when done and blocks on the async request, so callers run synchronously on
 * their own thread. Cancel and send return the raw JsonElement for the caller to deserialize.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WelviNia.Messages.Client.Core;
using WelviNia.Web.Client;

namespace WelviNia.Service.Trace;

/// <summary>
/// API ile message gönderme/alma/iptal işlemlerini yapan handler.
/// </summary>
class ClientTraceHandler
{
    private static readonly object SyncRoot = new object();

    public ClientTraceHandler()
    {
    }

    public JsonElement CancelMessage(string clientKey, DataMessageRef messageRef, bool cancelProcess)
    {
        using var api = Web.Client.ApiClientFactory.Create();
        // The message's MessageId is sent as ReferenceKey.
        return api.PostAsync<JsonElement>("api/messages/cancel", new { ClientKey = clientKey, ReferenceKey = messageRef.MessageId, CancelProcess = cancelProcess }).GetAwaiter().GetResult();
    }

    public DataMessage GetMessage(string clientKey, DataMessageRef messageRef)
    {
        using var api = Web.Client.ApiClientFactory.Create();
        return api.GetAsync<DataMessage>($"api/messages/{clientKey}/{messageRef.MessageId}").GetAwaiter().GetResult();
    }

    public JsonElement SendMessage(string clientKey, DataMessage message)
    {
        using var api = Web.Client.ApiClientFactory.Create();
        return api.PostAsync<JsonElement>("api/messages/send", new { ClientKey = clientKey, Model = message }).GetAwaiter().GetResult();
    }
}
