/*
 * Chooses plain FTP (0) or SFTP (1); the default value is Ftp.
 */
namespace WelviNia.Defs.Messasges.Data.Ftp;

public enum FtpProtocol
{
    Ftp  = 0,
    Sftp = 1
}
