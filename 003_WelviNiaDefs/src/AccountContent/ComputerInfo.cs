/*
 * Data contract for one client machine's registration: its account, id, key, name, version, access
 * token, active flag, working directory, check delay and language.
 */
using System.Runtime.Serialization;

namespace WelviNia.Defs.AccountContent;

[DataContract]
public class ComputerInfo
{
    [DataMember] public string AccountName { get; set; }

    [DataMember] public long ClientId { get; set; }

    [DataMember] public string ClientKey { get; set; }

    [DataMember] public string ClientName { get; set; }

    [DataMember] public string ClientVersion { get; set; }

    [DataMember] public string AccessToken { get; set; }

    [DataMember] public bool? IsActive { get; set; }

    [DataMember] public string WorkingDir { get; set; }

    [DataMember] public int CheckDelay { get; set; }

    [DataMember] public string Language { get; set; }

    /// <summary>
    /// Not serialized, since it has no DataMember; a machine counts as unregistered whenever
    /// ClientKey is null or empty, whatever ClientId holds.
    /// </summary>
    public bool IsUnregistered => string.IsNullOrEmpty(ClientKey);
}
