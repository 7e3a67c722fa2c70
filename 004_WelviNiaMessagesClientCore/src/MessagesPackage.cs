/*
 * Implements IMessagesPackage, whose Messages array holds interface-typed items, unlike the list
 * of concrete DataMessage items in DataMessagesPackage.
 */
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

public class MessagesPackage : IMessagesPackage
{
    [DataMember]
    public string ClientKey { get; set; }

    [DataMember]
    public IMessage[] Messages { get; set; }

    [DataMember]
    public string RequestTag { get; set; }
}
