using WelviNia.Messages.Client.Core;

namespace WelviNia.Web.Client.Model.Ext
{
    /// <summary>
    /// Extension methods to convert message types to the DataMessage wrapper.
    /// </summary>
    public static class MessageExt
    {
        /// <summary>
        /// Converts an IMessage to a DataMessage by copying its fields; a DataMessage is returned as is.
        /// </summary>
        public static DataMessage ToDataMessage(this IMessage value)
        {
            // Returns the same instance, so changes to the result also affect the input.
            if (value is DataMessage dm)
                return dm;

            // Only the IMessage members listed here are copied. Other fields of the concrete type
            // are dropped.
            return new DataMessage
            {
                ClientKey = value.ClientKey,
                CreatedDateUtc = value.CreatedDateUtc,
                Data = value.Data,
                IsResponseExpected = value.IsResponseExpected,
                IsToServer = value.IsToServer,
                MessageId = value.MessageId,
                MessageType = value.MessageType,
            };
        }
    }
}
