/*
 * Contract for a single message: payload string, client key, creation time, direction and response
 * flags, optional id, numeric type and optional receiver.
 */
using System;

namespace WelviNia.Messages.Client.Core;

public interface IMessage
{
    string ClientKey { get; set; }
    DateTimeOffset? CreatedDateUtc { get; set; }
    string Data { get; set; }
    bool IsResponseExpected { get; set; }
    bool IsToServer { get; set; }
    long? MessageId { get; set; }
    int MessageType { get; set; }
    int? ReceiverId { get; set; }
}
