/*
 * Extends the base request with one optional message id and one optional message type.
 */
namespace WelviNia.Messages.Client.Core;

public interface ISingleMessageRequestPackage : IMessageRequestPackage
{
    long? MessageId { get; set; }
    int? MessageType { get; set; }
}
