/*
 * Data-contract implementation of the cancellation result, holding the cancelled flag, the
 * concrete DataMessage involved and an Exception for a failure.
 */
using System;
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

[DataContract]
public class MessageCancelResult : IMessageCancelResult
{
    [DataMember]
    public Exception Error { get; set; }

    [DataMember]
    public bool IsCancelled { get; set; }

    [DataMember]
    public DataMessage Message { get; set; }
}
