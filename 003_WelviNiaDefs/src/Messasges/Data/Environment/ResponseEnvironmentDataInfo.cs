using WelviNia.Defs.Job;

namespace WelviNia.Defs.Messasges.Data.Environment;

/// <summary>
/// Request and answer of the environment request: the SQL servers seen with the given credentials,
/// each with its databases when IncludeDatabases is set (an empty list otherwise).
/// </summary>
public class ResponseEnvironmentDataInfo
{
    public int CredentialsId { get; set; }
    public bool IncludeDatabases { get; set; }
    public Dictionary<string, List<DatabaseInfo>> SqlServersInfo { get; set; }
    public Exception Error { get; set; }
    public string Message { get; set; }
}
