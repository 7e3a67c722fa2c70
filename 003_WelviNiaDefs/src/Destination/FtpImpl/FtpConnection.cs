using FluentFTP;
using WelviNia.Defs.Messasges.Data.Ftp;

namespace WelviNia.Destination.FtpImpl;

/// <summary>
/// Opens FTP connections. Each CreateFtp closes the client made before, so IsConnected and
/// Disconnect always refer to the last one.
/// </summary>
public class FtpConnection
{
    private FtpClient _client;

    /// <summary>Returns a connected client; the password comes already decrypted.</summary>
    public FtpClient CreateFtp(string host, int? port, string userName, string password, FtpSslMode sslMode, FtpConnectionMode connectionMode)
    {
        Disconnect();
        var client = new FtpClient(host, userName, password, port ?? 0);
        client.Config.EncryptionMode = sslMode switch
        {
            FtpSslMode.Implicit => FtpEncryptionMode.Implicit,
            FtpSslMode.Explicit => FtpEncryptionMode.Explicit,
            _ => FtpEncryptionMode.None
        };
        client.Config.DataConnectionType = connectionMode == FtpConnectionMode.Active
            ? FtpDataConnectionType.AutoActive
            : FtpDataConnectionType.AutoPassive;
        try
        {
            client.Connect();
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _client = client;
        return client;
    }

    public bool IsConnected()
    {
        return _client != null && _client.IsConnected;
    }

    public void Disconnect()
    {
        var client = _client;
        _client = null;
        if (client == null)
            return;
        try
        {
            if (client.IsConnected)
                client.Disconnect();
        }
        finally
        {
            client.Dispose();
        }
    }
}
