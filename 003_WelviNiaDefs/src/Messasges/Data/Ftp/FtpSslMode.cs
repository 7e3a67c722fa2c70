/*
 * FTP TLS mode: none, implicit or explicit; the default zero is None.
 */
namespace WelviNia.Defs.Messasges.Data.Ftp;

public enum FtpSslMode
{
    None     = 0,
    Implicit = 1,
    Explicit = 2
}
