/*
 * Data-contract implementation of the base request, carrying the client key and a nullable
 * IsToServer flag.
 */
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

[DataContract]
public class MessageRequestPackage : IMessageRequestPackage
{
    [DataMember]
    public string ClientKey { get; set; }

    [DataMember]
    public bool? IsToServer { get; set; }
}
