/*
 * Contract for a batch of interface-typed messages with a client key and request tag.
 */
namespace WelviNia.Messages.Client.Core;

public interface IMessagesPackage
{
    string ClientKey { get; set; }
    IMessage[] Messages { get; set; }
    string RequestTag { get; set; }
}
