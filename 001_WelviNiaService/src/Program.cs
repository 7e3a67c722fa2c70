/*
 * Entry point that either runs an interactive command or hands the process to the Windows service
 * host. Before either path it compacts the large object heap once, sets SqlClient switches for the
 * whole process and logs unhandled exceptions through ExceptionExt. An interactive launch treats
 * the arguments as a command: it installs or uninstalls the service with sc.exe and net.exe in a
 * hidden, elevated cmd.exe, or it updates the database. Any other launch runs WelviNiaService.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.ServiceProcess;
using Microsoft.Win32;
using WelviNia.Context.Data;
using WelviNia.Provider.Business;
using WelviNia.Tools;

namespace WelviNia.Service;

internal static class Program
{
    private static void Main(string[] args)
    {
        // The mode only takes effect at the next full blocking collection, which the following
        // GC.Collect triggers at once.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect();
        // These switches are set before any database work, including the --update path below.
        AppContext.SetSwitch("Switch.Microsoft.Data.SqlClient.SuppressInsecureTLSWarning", true);
        AppContext.SetSwitch("Switch.Microsoft.Data.SqlClient.TrustServerCertificate", false);

        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // An interactive launch never reaches the service host. On Windows an empty argument list
        // also takes this branch, matches no case and simply exits.
        if (Environment.UserInteractive && (args.Length > 0 || OperatingSystem.IsWindows()))
        {
            try
            {
                // Arguments are joined with no separator, so the joined text must equal one
                // command exactly, e.g. a single "--install".
                switch (string.Concat(args))
                {
                    case "--install":
                        // The service binary is expected in the same directory as the running
                        // executable.
                        var execPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath), EnvironmentInfoBase.NtServiceFileName);
                        // The commands are chained with "&". They create an auto-start service and
                        // set its description. Recovery restarts it 90000 ms (90 s) after each of
                        // the first three failures, and the failure count resets after 86400 s
                        // (one day). Finally the service is started.
                        var processStartInfo = new ProcessStartInfo("cmd.exe")
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas",
                            // The "runas" verb elevates only through the Windows shell.
                            UseShellExecute = OperatingSystem.IsWindows(),
                            Arguments = string.Format(
                                "/c sc.exe create \"{0}\" binPath= \"{1}\" DisplayName= \"{2}\"  start= auto & sc.exe description \"{0}\" \"{3}\" & sc.exe failure \"{0}\" reset= 86400 actions= restart/90000/restart/90000/restart/90000 & net.exe start \"{0}\" ",
                                new object[]
                                {
                                    EnvironmentInfoBase.NtServiceName, execPath, EnvironmentInfoBase.NtServiceDisplayedName,
                                    EnvironmentInfoBase.NtServiceDescription
                                })
                        };
                        // Process.Start can return null when no new process is started, hence the
                        // null-conditional wait.
                        using (var process = Process.Start(processStartInfo))
                        {
                            process?.WaitForExit();
                        }

                        break;
                    case "--uninstall":
                        // The service is stopped before it is deleted so the deletion does not
                        // leave a running instance behind.
                        var processStartInfo2 = new ProcessStartInfo("cmd.exe")
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas",
                            UseShellExecute = OperatingSystem.IsWindows(),
                            Arguments = string.Format("/c   net.exe stop \"{0}\" & sc.exe delete \"{0}\"",
                                EnvironmentInfoBase.NtServiceName)
                        };
                        using (var process = Process.Start(processStartInfo2))
                        {
                            process?.WaitForExit();
                        }

                        break;
                    case "--update":
                        var res = new DatabaseHandler().UpdateDatabase();
                        Exceptions.WriteErrorToEventLog("Database update r" + res);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the event log and are not rethrown, so the process
                // still exits normally.
                Exceptions.WriteErrorToEventLog(ex.Message + " Error in install uninstall");
            }
        }
        else
        {
            // A non-interactive launch, such as one by the service control manager, runs the
            // service loop.
            ServiceBase.Run(new WelviNiaService());
        }
    }


    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
    {
        // Handler, uygulama kapanmadan önce çağrılır, bu yüzden son anda çağrı için faydalı olabilir.
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // ExceptionObject need not be an Exception; in that case the "as" cast gives null and that
        // null is what gets logged.
        var ex = eventArgs.ExceptionObject as Exception;
        _ = ExceptionExt.LogError("", nameof(CurrentDomain_UnhandledException), ex);
    }
}
