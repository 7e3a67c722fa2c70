/*
 * Wraps one string message identifier behind IMessageRef. Its Cast returns the argument when it is
 * already this type and otherwise copies the identifier into a new instance.
 */
using System.Runtime.Serialization;

namespace WelviNia.Messages.Client.Core;

public class DataMessageRef : IMessageRef
{
    [DataMember]
    public string MessageId { get; set; }

    #region __________________________________________________________________________________________________ Ctor

    public static DataMessageRef Cast(IMessageRef value)
    {
        if (value is DataMessageRef model) return model;

        return new DataMessageRef()
        {
            MessageId = value.MessageId
        };
    }
    #endregion
}
