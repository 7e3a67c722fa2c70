/*
 * Contract for a reference that identifies a message by a string identifier.
 */
namespace WelviNia.Messages.Client.Core;

public interface IMessageRef
{
    string MessageId { get; set; }
}
