using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WelviNia.Defs.Native;

/// <summary>
/// Maps a UNC share (ShareName) to a drive letter (LocalDrive) through the Windows networking API,
/// so the share is reachable with the given account. Windows only: elsewhere MapDrive and
/// UnMapDrive throw PlatformNotSupportedException.
/// </summary>
public class NetworkDrive
{
    private const int ResourceTypeDisk = 1;
    private const int ConnectUpdateProfile = 0x1;
    private const int ConnectInteractive = 0x8;
    private const int ConnectPrompt = 0x10;
    private const int ConnectCmdSaveCred = 0x1000;

    public bool Force { get; set; }
    public bool Persistent { get; set; }
    public string LocalDrive { get; set; }
    public bool PromptForCredentials { get; set; }
    public string ShareName { get; set; }
    public bool SaveCredentials { get; set; }

    public void MapDrive() => MapDrive(null, null);

    public void MapDrive(string password) => MapDrive(null, password);

    public void MapDrive(string user, string password)
    {
        EnsureWindows();
        var resource = new NetResource { Type = ResourceTypeDisk, LocalName = LocalDrive, RemoteName = ShareName };
        var flags = (Persistent ? ConnectUpdateProfile : 0)
                    | (PromptForCredentials ? ConnectInteractive | ConnectPrompt : 0)
                    | (SaveCredentials ? ConnectCmdSaveCred : 0);
        var result = WNetAddConnection2(ref resource, password, user, flags);
        if (result != 0)
            throw new Win32Exception(result);
    }

    public void UnMapDrive()
    {
        EnsureWindows();
        var result = WNetCancelConnection2(LocalDrive, Persistent ? ConnectUpdateProfile : 0, Force);
        if (result != 0)
            throw new Win32Exception(result);
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Mapping a network drive is available only on Windows.");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string password, string userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);
}
