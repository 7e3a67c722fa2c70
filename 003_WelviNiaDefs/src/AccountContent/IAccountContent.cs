/*
 * Account-side client operations: register a client from its name and version, then update, read
 * or activate it by client key.
 */
namespace WelviNia.Defs.AccountContent;

public interface IAccountContent
{
    ComputerInfo RegisterClient(string agentName, string agentVersion);
    void         UpdateClient(string                    clientKey, string agentVersion);
    void         UpdateClientSettings(string            clientKey, string ClientName);
    ComputerInfo GetEx(string                           clientKey);
    ComputerInfo Get(string                             clientKey);
    void         SetIsActive(string                     clientKey, bool isActive);
}
