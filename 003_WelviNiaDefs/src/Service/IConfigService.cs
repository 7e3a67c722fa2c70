/*
 * Configuration service for this computer's identity: read, register, rename, unregister or create
 * an unregistered record, plus product version and database clearing.
 */
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Model;

namespace WelviNia.Defs.Service;

public interface IConfigService
{
    ComputerInfo GetComputerIdentificator();
    ComputerInfo RegisterComputer(ComputerInfo       computerInfo);
    ComputerInfo UpdateComputer(string               ClientName);
    ComputerInfo UnRegisterComputer(string           ClientKey);
    ProductVersion GetProductVersion();
    ComputerInfo CreateUnregistered();
    void         ClearDatabases();
}
