/*
 * Watches a Windows service named by EnvironmentInfoBase.NtServiceName and exposes its state as a
 * bindable ServiceStatus, along with formatted offline and restart texts. StartWatch launches a
 * BackgroundWorker that polls the service about every five seconds and posts each change to the UI
 * thread through Application.Current.Dispatcher. StopWatch cancels the worker and pulses _padLock
 * so its wait ends at once. When the worker completes, it is disposed and its Disposed handler
 * clears _serviceMonitor, which lets StartWatch create a new one. A null ServiceStatus means the
 * service was not found.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using WelviNia.Tools;
using WelviNia.Provider.Business;
using System.Linq;


namespace WelviNia.ClientConfig.Model
{
    public class ServiceModel : INotifyPropertyChanged
    {
        private readonly object _syncRoot;

        private volatile string _serviceName;
        /// <summary>
        /// Double-checked lazy load: the volatile field lets readers skip the lock once it is set,
        /// and the lock makes the first read of the name happen only once.
        /// </summary>
        public string ServiceName
        {
            get
            {
                if (_serviceName == null)
                {
                    lock (_syncRoot)
                    {
                        if (_serviceName == null)
                        {
                            _serviceName = EnvironmentInfoBase.NtServiceName;
                        }
                    }
                }

                return _serviceName;
            }
        }

        /// <summary>
        /// The constructor sets this to Running, so no change is reported until a poll finds a
        /// different state. The setter raises PropertyChanged only on a real change.
        /// </summary>
        private ServiceControllerStatus? _serviceStatus;
        public ServiceControllerStatus? ServiceStatus
        {
            get
            {
                return _serviceStatus;
            }
            protected set
            {
                if (_serviceStatus != value)
                {
                    _serviceStatus = value;
                    RaisePropertyChanged("ServiceStatus");
                }
            }
        }

        public string UiMessageText
        {
            get
            {
                // In a designer the format string is returned unformatted, placeholders included.
                // At run time the placeholders are filled with the product and service names.
                if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    return ProductInfo.NtServiceOfflineMessage2;
                }

                return string.Format(ProductInfo.NtServiceOfflineMessage2, ProductInfo.ProductName, ProductInfo.ServiceName);
            }
        }

        public string UiRestartButtonText
        {
            get
            {
                if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    return ProductInfo.RestartButtonText1;
                }

                return string.Format(ProductInfo.RestartButtonText1, ProductInfo.ProductName);
            }
        }

        public ServiceModel()
        {
            _syncRoot = new object();
            _padLock = new object();
            _serviceStatus = ServiceControllerStatus.Running; 
        }
        
        private BackgroundWorker _serviceMonitor = null;
        private readonly object _padLock;

        /// <summary>
        /// WorkerSupportsCancellation must be true for the CancelAsync in StopWatch; without it
        /// CancelAsync throws InvalidOperationException.
        /// </summary>
        private BackgroundWorker CreateServiceMonitor()
        {
            BackgroundWorker backgroundWorker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true,
            };

            backgroundWorker.DoWork += ServiceMonitorOnDoWork;
            backgroundWorker.RunWorkerCompleted += ServiceMonitorOnCompleted;
            backgroundWorker.Disposed += ServiceMonitorOnDisposed;

            return backgroundWorker;
        }

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void RaiseAllPropertiesChanged()
        {
            RaisePropertyChanged("UiMessageText");
            RaisePropertyChanged("UiRestartButtonText");
        }

        /// <summary>
        /// Disposing the finished worker raises Disposed, which clears _serviceMonitor.
        /// </summary>
        private void ServiceMonitorOnCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ((BackgroundWorker)sender).Dispose();
        }

        private void ServiceMonitorOnDisposed(object sender, EventArgs e)
        {
            _serviceMonitor = null;
        }

        /// <summary>
        /// The model arrives through e.Argument from RunWorkerAsync(this). On each pass the worker
        /// waits on _padLock for up to 5000 ms or a pulse, checks for cancellation again, refreshes
        /// the controller and compares its status with ServiceStatus. Changes go through
        /// Dispatcher.BeginInvoke, so the property and its PropertyChanged event change on the UI
        /// thread.
        /// </summary>
        private void ServiceMonitorOnDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            ServiceModel serviceModel = e.Argument as ServiceModel;

            using ServiceController sc = new ServiceController(EnvironmentInfoBase.NtServiceName);

            Action<ServiceModel, ServiceControllerStatus?> setServiceStatusDelegate = (m, s) => { m.ServiceStatus = s; };

            while (!worker.CancellationPending)
            {
                // The outer catch swallows any failure, so polling continues until cancellation is
                // requested.
                try
                {
                    lock (_padLock)
                    {
                        Monitor.Wait(_padLock, 5000);

                        if (!worker.CancellationPending)
                        {
                            sc.Refresh();

                            // ServiceStatus érték módosítása
                            try
                            {
                                var newStatus = sc.Status;

                                if (newStatus != serviceModel.ServiceStatus)
                                {
                                    Application.Current.Dispatcher.BeginInvoke(setServiceStatusDelegate, serviceModel, newStatus);
                                }
                            }
                            catch (Exception ex)
                            {
                                // When reading Status fails, the service list decides what
                                // happens. If the service still exists, the error is logged.
                                // Otherwise ServiceStatus becomes null, posted only when it is not
                                // null already.
                                var foundSc = ServiceController.GetServices(".").FirstOrDefault(x => x.ServiceName == ServiceName);

                                if (foundSc != null)
                                {
                                    ExceptionExt.LogError("", "ServiceMonitorOnDoWork", ex);
                                }
                                else
                                {
                                    if (serviceModel.ServiceStatus != null)
                                    {
                                        Application.Current.Dispatcher.BeginInvoke(setServiceStatusDelegate, serviceModel, null);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Starts a worker only when none exists. A worker still shutting down after StopWatch
        /// keeps _serviceMonitor set until it is disposed, so a StartWatch call in that gap does
        /// nothing.
        /// </summary>
        public void StartWatch()
        {
            if (_serviceMonitor == null)
            {
                _serviceMonitor = CreateServiceMonitor();
                _serviceMonitor.RunWorkerAsync(this);
            }
        }

        /// <summary>
        /// CancelAsync runs before the pulse, so a worker woken by the pulse sees
        /// CancellationPending and stops without refreshing. If the worker is refreshing, this lock
        /// waits for it, and the loop's own check then ends it. StopWatch does not wait for the
        /// worker to finish.
        /// </summary>
        public void StopWatch()
        {
            BackgroundWorker worker = _serviceMonitor;
            if (worker != null)
            {
                worker.CancelAsync();

                try
                {
                    lock (_padLock)
                    {
                        Monitor.Pulse(_padLock);
                    }
                }
                catch (Exception)
                { }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
