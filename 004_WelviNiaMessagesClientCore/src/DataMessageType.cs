namespace WelviNia.Messages.Client.Core;

/// <summary>
/// The message type codes the agent's message hub dispatches on; 0 is unknown.
/// </summary>
public static class DataMessageType
{
    public const int None = 0;
    public const int RequestEnvironment = 1;
    public const int TestWorkingDirectory = 2;
    public const int ChangeAgentConfiguration = 3;
    public const int SetLicense = 4;
    public const int AutoUpdate = 5;
    public const int SaveDestination = 10;
    public const int DeleteDestination = 11;
    public const int TestDestination = 12;
    public const int SaveJob = 20;
    public const int DeleteJob = 21;
    public const int RunJob = 22;
    public const int CancelJob = 23;
    public const int BackupRestore = 30;
    public const int BackupDownload = 31;
    public const int BackupDownloadStorage = 32;
    public const int BackupDeleteStorage = 33;
}
