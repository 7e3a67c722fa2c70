/*
 * Talks to the WelviNia web API about this agent's computer record and gathers local system facts
 * for reporting. Each API method builds its own client through ApiClientFactory, blocks on the
 * async call and disposes the client when the method returns. JSON replies are bound to
 * ComputerInfo with one shared, case-insensitive options object. GetSystemInfo reads OS details
 * from Environment and installed .NET Framework versions from the registry, through GetFrameworks
 * and GetDotNetVersion, and returns them as an XML element. The context given to the constructor
 * is only stored.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using WelviNia.Defs.AccountContent;
using WelviNia.Service.Context;
using WelviNia.Tools;
using WelviNia.Web.Client;
using Microsoft.Win32;
using ComputerInfo = WelviNia.Defs.AccountContent.ComputerInfo;

namespace WelviNia.Service.Account.Content;

class AccountContentService : IAccountContent
{
    /// <summary>
    /// Every deserialization in this class shares these options, so JSON property names bind
    /// whatever their case, for example "clientKey" to a property named ClientKey.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static WelviNiaApiClient CreateApi() => ApiClientFactory.Create();

    public ServiceContext Context { get; private set; }

    public AccountContentService(ServiceContext context)
    {
        Context = context;
    }

    public ComputerInfo RegisterClient(string agentName, string agentVersion)
    {
        // A failure is logged under "Computers" and then rethrown, so registration errors still
        // reach the caller; GetResult rethrows the original exception, not an AggregateException.
        try
        {
            using var api = CreateApi();
            var json = api.RegisterClientAsync(agentName, agentVersion).GetAwaiter().GetResult();
            // Deserialize returns null when the reply body is the JSON literal null.
            return JsonSerializer.Deserialize<ComputerInfo>(json.GetRawText(), JsonOpts);
        }
        catch (Exception e)
        {
            ExceptionExt.LogError("", "Computers", e);
            throw;
        }
    }

    public void UpdateClient(string clientKey, string agentVersion)
    {
        // Unlike RegisterClient, a failure here is only logged with the client key and then
        // swallowed, so the caller cannot tell whether the version was updated.
        try
        {
            using var api = CreateApi();
            api.UpdateClientVersionAsync(clientKey, agentVersion).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            ExceptionExt.LogError(clientKey, "UpdateClient", e);
        }
    }

    public void UpdateClientSettings(string clientKey, string clientName)
    {
        // There is no try block here, so an exception from this method or from the API methods
        // after it goes to the caller unlogged.
        using var api = CreateApi();
        api.UpdateClientNameAsync(clientKey, clientName).GetAwaiter().GetResult();
    }

    public ComputerInfo GetEx(string agentKey)
    {
        using var api = CreateApi();
        var json = api.GetComputerExAsync(agentKey).GetAwaiter().GetResult();
        return JsonSerializer.Deserialize<ComputerInfo>(json.GetRawText(), JsonOpts);
    }

    public ComputerInfo Get(string agentKey)
    {
        using var api = CreateApi();
        var json = api.GetComputerAsync(agentKey).GetAwaiter().GetResult();
        return JsonSerializer.Deserialize<ComputerInfo>(json.GetRawText(), JsonOpts);
    }

    public void SetIsActive(string clientKey, bool isActive)
    {
        using var api = CreateApi();
        api.SetIsActiveAsync(clientKey, isActive).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Adds one (key name, package, version) entry for a registry key, but only when the key's
    /// Install value reads as "1"; any other key is skipped silently.
    /// </summary>
    private static void GetDotNetVersion(RegistryKey parentKey, string targetVersionName, string versionType,
        Collection<Tuple<string, string, Version>> versions)
    {
        if (Convert.ToString(parentKey.GetValue("Install")) != "1") return;
        var version = Convert.ToString(parentKey.GetValue("Version"));
        if (string.IsNullOrEmpty(version))
        {
            // With no Version value, the key name is used without a leading "v", so a key named
            // "v2.0.50727" yields version 2.0.50727.
            version = targetVersionName.StartsWith("v") ? targetVersionName.Substring(1) : targetVersionName;
        }

        var item = new Tuple<string, string, Version>(targetVersionName, versionType, new Version(version));
        // Tuple equality compares all three items, so an identical triple reached twice is stored
        // only once.
        if (!versions.Contains(item)) versions.Add(item);
    }

    /// <summary>
    /// Walks each sub key of the NDP setup key and records the key itself with an empty package,
    /// then its Client and Full sub keys, so one version can give up to three entries. It returns
    /// an empty collection when the NDP key is absent.
    /// </summary>
    private static Collection<Tuple<string, string, Version>> GetFrameworks()
    {
        var versions = new Collection<Tuple<string, string, Version>>();

        using var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");
        if (ndpKey == null) return versions;

        foreach (var versionName in ndpKey.GetSubKeyNames())
        {
            using var versionKey = ndpKey.OpenSubKey(versionName);
            if (versionKey == null) continue;

            GetDotNetVersion(versionKey, versionName, string.Empty, versions);

            using (var key = versionKey.OpenSubKey("Client"))
            {
                if (key != null) GetDotNetVersion(key, versionName, "Client", versions);
            }

            using (var key = versionKey.OpenSubKey("Full"))
            {
                if (key != null) GetDotNetVersion(key, versionName, "Full", versions);
            }
        }

        return versions;
    }

    /// <summary>
    /// Builds SystemInfo with an OSInfo child, which holds the platform, the 64-bit flag, the UI
    /// culture and a nested Version, and a NetFrameworks child with one NetFramework element per
    /// GetFrameworks entry.
    /// </summary>
    public static System.Xml.XmlElement GetSystemInfo()
    {
        var document = new System.Xml.XmlDocument();
        var rootElement = document.CreateElement("SystemInfo");

        var osInfoElement = document.CreateElement("OSInfo");
        var platformAtt = document.CreateAttribute("Platform");
        platformAtt.Value = Environment.OSVersion.Platform.ToString();
        osInfoElement.Attributes.Append(platformAtt);

        var is64BitAtt = document.CreateAttribute("Is64Bit");
        is64BitAtt.Value = Environment.Is64BitOperatingSystem.ToString();
        osInfoElement.Attributes.Append(is64BitAtt);

        var cultureAtt = document.CreateAttribute("Culture");
        cultureAtt.Value = CultureInfo.CurrentUICulture.ToString();
        osInfoElement.Attributes.Append(cultureAtt);

        var versionElement = document.CreateElement("Version");
        var majorVersionAtt = document.CreateAttribute("MajorVersion");
        majorVersionAtt.Value = Environment.OSVersion.Version.Major.ToString();
        versionElement.Attributes.Append(majorVersionAtt);

        var minorVersionAtt = document.CreateAttribute("MinorVersion");
        minorVersionAtt.Value = Environment.OSVersion.Version.Minor.ToString();
        versionElement.Attributes.Append(minorVersionAtt);

        var buildAtt = document.CreateAttribute("Build");
        buildAtt.Value = Environment.OSVersion.Version.Build.ToString();
        versionElement.Attributes.Append(buildAtt);

        var servicePackAtt = document.CreateAttribute("ServicePack");
        servicePackAtt.Value = Environment.OSVersion.ServicePack;
        versionElement.Attributes.Append(servicePackAtt);
        osInfoElement.AppendChild(versionElement);
        rootElement.AppendChild(osInfoElement);

        var netFrames = GetFrameworks();
        var frameworkInfoElements = document.CreateElement("NetFrameworks");
        foreach (var frame in netFrames)
        {
            var netFrameworkElement = document.CreateElement("NetFramework");
            var targetVersionAtt = document.CreateAttribute("TargetVersion");
            targetVersionAtt.Value = frame.Item1;
            netFrameworkElement.Attributes.Append(targetVersionAtt);

            var packageAtt = document.CreateAttribute("Package");
            packageAtt.Value = frame.Item2;
            netFrameworkElement.Attributes.Append(packageAtt);

            var majorVersionAtt2 = document.CreateAttribute("MajorVersion");
            majorVersionAtt2.Value = frame.Item3.Major.ToString();
            netFrameworkElement.Attributes.Append(majorVersionAtt2);

            var minorVersionAtt2 = document.CreateAttribute("MinorVersion");
            minorVersionAtt2.Value = frame.Item3.Minor.ToString();
            netFrameworkElement.Attributes.Append(minorVersionAtt2);

            var buildAtt2 = document.CreateAttribute("Build");
            // Version.Build is -1 when the version string had only two parts, so "4.0" is written
            // out as Build "-1".
            buildAtt2.Value = frame.Item3.Build.ToString();
            netFrameworkElement.Attributes.Append(buildAtt2);
            frameworkInfoElements.AppendChild(netFrameworkElement);
        }

        rootElement.AppendChild(frameworkInfoElements);
        // The root joins the document only here, and DocumentElement stays null until it does, so
        // this step must come before the return.
        document.AppendChild(rootElement);

        return document.DocumentElement;
    }
}
