/*
 * Defines the concrete data-contract message, which carries a payload string along with routing
 * and identity fields. Its Cast helper turns any IMessage into this type: it returns the argument
 * unchanged when it is already a DataMessage, and otherwise copies all eight properties into a new
 * instance.
 */
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

[DataContract]
public class DataMessage : IMessage
{
    [DataMember]
    public string ClientKey { get; set; }

    [DataMember]
    public System.DateTimeOffset? CreatedDateUtc { get; set; }

    [DataMember]
    public string Data { get; set; }

    [DataMember]
    public bool IsResponseExpected { get; set; }

    [DataMember]
    public bool IsToServer { get; set; }

    [DataMember]
    public long? MessageId { get; set; }

    [DataMember]
    public int MessageType { get; set; }

    [DataMember]
    public int? ReceiverId { get; set; }

    #region __________________________________________________________________________________________________ Ctor

    public static DataMessage Cast(IMessage value)
    {
        // An existing DataMessage comes back as the same instance, so later changes to the result
        // also change the argument. A null argument fails this test and then throws
        // NullReferenceException at the first property read.
        if (value is DataMessage model) return model;

        return new DataMessage()
        {
            ClientKey = value.ClientKey,
            CreatedDateUtc = value.CreatedDateUtc,
            Data = value.Data,
            IsResponseExpected = value.IsResponseExpected,
            IsToServer = value.IsToServer,
            MessageId = value.MessageId,
            MessageType = value.MessageType,
            ReceiverId = value.ReceiverId
        };
    }
    #endregion
}
