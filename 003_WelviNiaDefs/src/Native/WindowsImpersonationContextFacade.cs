using System.ComponentModel;
using System.Runtime.InteropServices;
using WelviNia.Defs.Communication;

namespace WelviNia.Defs.Native;

/// <summary>
/// Runs the thread as the given Windows account (Domain\UserName, Password) until disposed; used
/// with integrated security only. Impersonation exists only on Windows: elsewhere the constructor
/// throws PlatformNotSupportedException.
/// </summary>
public sealed class WindowsImpersonationContextFacade : IDisposable
{
    private const int Logon32LogonInteractive = 2;
    private const int Logon32ProviderDefault = 0;
    private IntPtr _token;
    private bool _impersonating;

    public WindowsImpersonationContextFacade(UserCredentials credentials)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows impersonation is available only on Windows.");
        var domain = string.IsNullOrEmpty(credentials.Domain) ? "." : credentials.Domain;
        if (!LogonUser(credentials.UserName, domain, credentials.Password, Logon32LogonInteractive, Logon32ProviderDefault, out _token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!ImpersonateLoggedOnUser(_token))
        {
            var error = Marshal.GetLastWin32Error();
            CloseHandle(_token);
            throw new Win32Exception(error);
        }
        _impersonating = true;
    }

    public void Dispose()
    {
        if (_impersonating)
        {
            RevertToSelf();
            CloseHandle(_token);
            _impersonating = false;
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ImpersonateLoggedOnUser(IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool RevertToSelf();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
