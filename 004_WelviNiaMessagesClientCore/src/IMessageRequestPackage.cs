/*
 * Base request contract holding a client key and an optional IsToServer flag.
 */
namespace WelviNia.Messages.Client.Core;

public interface IMessageRequestPackage
{
    string ClientKey { get; set; }
    bool? IsToServer { get; set; }
}
