/*
 * Abstract base whose subclasses each supply their own short message type code.
 */
using System.Runtime.Serialization;

namespace WelviNia.Defs.Messasges.Data.Common;

[DataContract]
public abstract class MessageInfoBase
{
    public abstract short MessageType { get; set; }
    protected MessageInfoBase(){}
}
