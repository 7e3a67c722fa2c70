/*
 * Starts, restarts or installs the background Windows service from the status view. A click
 * disables the button and runs a thread-pool task. If the model holds a service status, the task
 * stops and starts the service; otherwise it registers the service with sc.exe and starts it. Both
 * paths run through an elevated, hidden cmd.exe, and the button is enabled again only when the
 * control's visibility changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelviNia.ClientConfig.Model;
using WelviNia.Provider.Business;

namespace WelviNia.ClientConfig
{
    /// <summary>
    /// Interaction logic for ServiceStatusControl.xaml
    /// </summary>
    public partial class ServiceStatusControl : UserControl
    {
        public ServiceStatusControl()
        {
            InitializeComponent();
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            StartButton.IsEnabled = false;
            var dataModel = DataContext as AppDataModel;

            Task task = new Task(() =>
            {
                string serviceFileName =
                    Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                        EnvironmentInfoBase.NtServiceFileName);
                string serviceName =
                    EnvironmentInfoBase.NtServiceName;

                // A status value selects the stop-and-start branch; a null status selects
                // installation.
                if (dataModel.ServiceModel.ServiceStatus.HasValue)
                {
                    // The runas verb requests elevation, which needs UseShellExecute; "&" makes
                    // cmd run the start even when the stop fails.
                    ProcessStartInfo osi =
                        new ProcessStartInfo("cmd.exe")
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = true,
                            Verb = "runas",
                            Arguments =
                                $"/c net.exe stop \"{serviceName}\" & net.exe start \"{serviceName}\""
                        };

                    try
                    {
                        // This branch does not wait for the commands to finish; a refused
                        // elevation prompt throws, which is caught and ends the task.
                        Process.Start(osi)?.Dispose();
                        return;
                    }
                    catch (System.Exception)
                    {
                    }
                }
                else
                {
                    // sc.exe expects a space after each "name=", and it reads reset= in seconds
                    // and restart delays in milliseconds. So the failure count resets after 86400
                    // s (one day), and each of the three restarts waits 90 s.
                    ProcessStartInfo osi =
                        new ProcessStartInfo("cmd.exe")
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = true,
                            Verb = "runas",
                            Arguments =
                                $"/c sc.exe create \"{serviceName}\" binPath= \"{serviceFileName}\" DisplayName= \"{EnvironmentInfoBase.NtServiceDisplayedName}\"  start= auto & sc.exe description \"{serviceName}\" \"{EnvironmentInfoBase.NtServiceDescription}\" & sc.exe failure \"{serviceName}\" reset= 86400 actions= restart/90000/restart/90000/restart/90000 & net.exe start \"{serviceName}\" "
                        };
                    try
                    {
                        using (Process process = Process.Start(osi))
                        {
                            if (process != null)
                            {
                                // Blocks only the worker thread, until the whole cmd chain has
                                // ended.
                                process.WaitForExit();
                            }
                        }

                        return;
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }, TaskCreationOptions.AttachedToParent);
            task.Start();
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-enables the button each time the control is shown or hidden, since the click path
            // never does.
            StartButton.IsEnabled = true;
        }
    }
}
