/*
 * Implements IConfigService on a shared ServiceContext. Registration, unregistration and renaming
 * persist the computer identity through SettingsStorage and then replace Context.ComputerInfo, so
 * other parts of the service see the change. Reads go to SettingsStorage rather than the context
 * copy. When a different ClientKey is registered, the local context database is cleared first. The
 * product version comes from the main application file next to the service, or else from the entry
 * assembly.
 */
using WelviNia.Context.Data;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Model;
using WelviNia.Defs.Service;
using WelviNia.Service.Context;
using WelviNia.Tools;

namespace WelviNia.Service.Storage;

public class ConfigService : IConfigService
{
    /// <summary>
    /// Its ComputerInfo is overwritten by most methods here.
    /// </summary>
    public ServiceContext Context { get; }

    public ConfigService(ServiceContext context)
    {
        Context = context;
    }

    public ComputerInfo GetComputerIdentificator()
    {
        return SettingsStorage.ReadSettings();
    }

    /// <summary>
    /// Returns the saved settings, or an empty ComputerInfo when the incoming info is unregistered.
    /// In both cases the context ends up holding the caller's computerInfo object.
    /// </summary>
    public ComputerInfo RegisterComputer(ComputerInfo computerInfo)
    {
        ComputerInfo settings = new ComputerInfo();
        // Context.ComputerInfo is dereferenced, so it must be set before this call. A new
        // ClientKey clears the local databases before anything is saved.
        if (this.Context.ComputerInfo.ClientKey != computerInfo.ClientKey)
        {
            this.Context.ComputerInfo = computerInfo;
            ClearDatabases();
        }

        if (!computerInfo.IsUnregistered)
        {
            // A null IsActive is stored as false.
            settings = SettingsStorage.SaveSettings(
                computerInfo.AccountName,
                computerInfo.AccessToken,
                computerInfo.ClientId,
                computerInfo.ClientKey,
                computerInfo.ClientName,
                computerInfo.ClientVersion,
                isActive: computerInfo.IsActive ?? false,
                workingDir: computerInfo.WorkingDir
            );
        }
        else
        {
            this.Context.ComputerInfo = null;
        }

        this.Context.ComputerInfo = computerInfo;
        return settings;
    }

    /// <summary>
    /// Keeps every stored field except ClientKey, which is replaced by the argument, and forces
    /// isActive to false. The context then holds the saved result.
    /// </summary>
    public ComputerInfo UnRegisterComputer(string ClientKey)
    {
        ComputerInfo _info = GetComputerIdentificator();
        ComputerInfo settings = SettingsStorage.SaveSettings(
            _info.AccountName,
            _info.AccessToken,
            _info.ClientId,
            ClientKey,
            _info.ClientName,
            _info.ClientVersion,
            isActive: false,
            workingDir: _info.WorkingDir
        );
        this.Context.ComputerInfo = settings;
        return settings;
    }

    public ComputerInfo CreateUnregistered()
    {
        var info = SettingsStorage.CreateUnregistered();
        this.Context.ComputerInfo = info;
        return info;
    }

    /// <summary>
    /// Only the client name changes; every other field is rewritten from the stored settings.
    /// </summary>
    public ComputerInfo UpdateComputer(string ClientName)
    {
        ComputerInfo _info = GetComputerIdentificator();

        ComputerInfo settings = SettingsStorage.SaveSettings(
            _info.AccountName,
            _info.AccessToken,
            _info.ClientId,
            _info.ClientKey,
            ClientName,
            _info.ClientVersion,
            isActive: _info.IsActive ?? false,
            workingDir: _info.WorkingDir
        );
        this.Context.ComputerInfo = settings;
        return settings;
    }

    public ProductVersion GetProductVersion()
    {
        return GetStaticProductVersion();
    }

    public void UpdateComputerInfo(ComputerInfo computerInfo)
    {
        this.Context.ComputerInfo = computerInfo;
    }

    /// <summary>
    /// Prefers the product version of the main application file in the install directory, e.g.
    /// 3.2.1 gives Major 3, Minor 2, Patch 1. When the file is missing it falls back to the entry
    /// assembly's version. On any exception it logs the error and returns a default ProductVersion.
    /// </summary>
    public static ProductVersion GetStaticProductVersion()
    {
        ProductVersion version = new ProductVersion();
        try
        {
            string MainApplicationFileName = Provider.Business.EnvironmentInfoBase.MainApplicationFileName;
            string instDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string filePath = Path.Combine(instDir, MainApplicationFileName);
            if ((string.IsNullOrEmpty(instDir)) || (!File.Exists(filePath)))
            {
                // The assembly's Build number becomes PatchVersion.
                var v = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                version = new ProductVersion
                {
                    MajorVersion = v.Major,
                    MinorVersion = v.Minor,
                    PatchVersion = v.Build
                };
            }
            else
            {
                var VersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);
                version = new ProductVersion
                {
                    MajorVersion = VersionInfo.ProductMajorPart,
                    MinorVersion = VersionInfo.ProductMinorPart,
                    PatchVersion = VersionInfo.ProductBuildPart
                };
            }
        }
        catch (Exception e)
        {
            ExceptionExt.LogError("", nameof(GetStaticProductVersion), e);
        }

        return version;
    }

    public void ClearDatabases()
    {
        (new ContextDatabaseHandler()).ClearDatabase();
    }
}
