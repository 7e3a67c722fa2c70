/*
 * Data-contract implementation of the single-message request. A new instance has all four members
 * null, since each one is a reference or nullable type.
 */
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

[DataContract]
public class SingleMessageRequestPackage : ISingleMessageRequestPackage
{
    [DataMember]
    public string ClientKey { get; set; }

    [DataMember]
    public bool? IsToServer { get; set; }

    [DataMember]
    public long? MessageId { get; set; }

    [DataMember]
    public int? MessageType { get; set; }
}
