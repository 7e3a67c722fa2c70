using WelviNia.Defs.Messasges.Data.Ftp;

namespace WelviNia.Destination.FtpImpl;

/// <summary>
/// Settings of a destination (the DestinationSettings JSON, a test request, or the storage account
/// the API hands out). RemoteFolder is an FTP folder for FTP and storage destinations, and a local or
/// UNC folder for folder destinations. Password is stored encrypted (CryptographyExt). Days is the
/// retention in days.
/// </summary>
public class TestFtp
{
    public string Host { get; set; }
    /// <summary>Null or 0: the default port for the SSL mode.</summary>
    public int? Port { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public FtpSslMode SslMode { get; set; }
    public FtpConnectionMode ConnectionMode { get; set; }
    public string RemoteFolder { get; set; }
    public string Days { get; set; }
}

/// <summary>How the data connection is opened; Passive unless set.</summary>
public enum FtpConnectionMode
{
    Passive = 0,
    Active = 1
}
