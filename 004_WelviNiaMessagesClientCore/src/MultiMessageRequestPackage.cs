/*
 * Data-contract implementation of the multi-message request. Both the id and type collections
 * start as null, and because they are typed as IEnumerable, any sequence, including a lazy query,
 * can be assigned.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

[DataContract]
public class MultiMessageRequestPackage : IMultiMessageRequestPackage
{
    [DataMember]
    public string ClientKey { get; set; }

    [DataMember]
    public bool? IsToServer { get; set; }

    [DataMember]
    public IEnumerable<long> MessageIds { get; set; }

    [DataMember]
    public IEnumerable<short> MessageTypes { get; set; }
}
