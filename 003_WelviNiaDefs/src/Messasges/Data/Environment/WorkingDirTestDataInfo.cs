using Newtonsoft.Json;
using WelviNia.Defs.Messasges.Data.Credentials;

namespace WelviNia.Defs.Messasges.Data.Environment;

/// <summary>
/// The "test working directory" request: the folder and the job credentials whose account must
/// be able to write there.
/// </summary>
public class WorkingDirTestDataInfo : IMessageWithCredentials
{
    public long JobCredentialsId { get; set; }
    public string Path { get; set; }
    public string Domain { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }

    public static WorkingDirTestDataInfo CreateInstance(string data)
    {
        return JsonConvert.DeserializeObject<WorkingDirTestDataInfo>(data);
    }
}
