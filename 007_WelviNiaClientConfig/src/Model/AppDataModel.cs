/*
 * Holds the state shown by the client configuration window: the agent's registration status,
 * computer and account names, job credentials, a short message log and the device-code sign-in
 * flow. All data comes from the agent through static PipeChannels calls made on pool threads or
 * BackgroundWorkers, and results reach bound controls through PropertyChanged and the dispatcher.
 * The constructor starts a background load that reads the identifier and then runs
 * RefreshAgentCommand to check registration and reload credentials. Status combines a stored value
 * with the watched Windows service state, and each change to it recomputes StatusMainText
 * asynchronously. Commands, the credential list and the product version are created lazily under
 * one shared lock.
 */
using WelviNia.ClientConfig.Controls;
using WelviNia.Defs;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using WelviNia.Defs.Model;
using WelviNia.Provider.Business;
using WelviNia.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelviNia.ClientConfig.Model
{
    /// <summary>
    /// Each instance starts its own background load and service watch in its constructor, so
    /// creating one has effects beyond memory.
    /// </summary>
    public class AppDataModel : INotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Shared by every UpdateStatus task, which calls it with parameter false and then true to
        /// get the two texts written to StatusMainText.
        /// </summary>
        private readonly RegistrationStatusToMainTextConverter _mainTextConverter;
        private string _statusMainText;

        /// <summary>
        /// Maps a property name to its validation message. Only the ComputerName setter writes
        /// here, and the indexer at the end reads it.
        /// </summary>
        private readonly Dictionary<string, string> _errors;
        private string _computerName;
        /// <summary>
        /// Stored registration state. The Status getter may report NtServiceOffline instead, so
        /// code that must see the stored error while the service is down reads this field directly.
        /// </summary>
        private RegistrationStatus _status;
        /// <summary>
        /// The lazily built command fields are volatile so the double-checked creation in their
        /// getters hands a fully built handler to other threads.
        /// </summary>
        private volatile CommandHandler _removeAgentCommand;
        private volatile ICommand _refreshAgentCommand;
        private volatile ICommand _addJobCredentialsCommand;
        private System.Collections.ObjectModel.ObservableCollection<JobCredentialsShortInfo> _jobCredentials;
        private ComputerInfo _identificator;
        /// <summary>
        /// Guards lazy creation of the commands, the credential list and ProductVersion, and the
        /// Status check together with the StatusMainText write in UpdateStatus.
        /// </summary>
        private readonly object _syncRoot;
        private string _accountName;
        private string _statusDescription;
        private ServiceModel _serviceModel;
        /// <summary>
        /// Null until ProductVersion is first read, then cached for the life of the instance.
        /// </summary>
        private volatile ProductVersion _productVersion;
        private string _userCode = "";
        private string _deviceFlowStatusText = "";
        private Visibility _deviceCodeVisibility = Visibility.Collapsed;
        private Visibility _cancelButtonVisibility = Visibility.Collapsed;

        /// <summary>
        /// Left at the enum default, which is Visible, so the request button shows before any flow
        /// has run.
        /// </summary>
        private Visibility _requestCodeButtonVisibility;
        private volatile ICommand _requestDeviceCodeCommand;
        private volatile ICommand _cancelDeviceFlowCommand;
        /// <summary>
        /// Replaced by each device-code request, so CancelDeviceFlowCommand cancels only the most
        /// recent poll.
        /// </summary>
        private CancellationTokenSource _pollCts;
        /// <summary>
        /// Builds a new BitmapSource from the icon handle on every read, so each binding read gets
        /// its own image.
        /// </summary>
        public ImageSource AppIcon
        {
            get
            {
                var mIcon = ProductInfo.ApplicationIcon;
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    mIcon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
        }
        /// <summary>
        /// GetHbitmap creates a GDI bitmap handle on every read, which WPF then converts into a
        /// BitmapSource.
        /// </summary>
        public ImageSource Logo64
        {
            get
            {
                var hBitmap = ProductInfo.Logo64.GetHbitmap();
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
        }
        /// <summary>
        /// Newest first and capped at four entries by AddMessage. Calls from worker code go through
        /// the dispatcher because the collection is bound to the window.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LogMessageModel> Messages { get; }
        public AppDataModel()
        {
            Messages = new System.Collections.ObjectModel.ObservableCollection<LogMessageModel>();
            _syncRoot = new object();
            _errors = new Dictionary<string, string>();
            _mainTextConverter = new RegistrationStatusToMainTextConverter();
            // Assigned through the property so ServiceModelOnPropertyChanged is subscribed before
            // InitializeInstance starts the service watch.
            ServiceModel = new ServiceModel();
            InitializeInstance(this);
            PropertyChanged += OnPropertyChanged;
            // When the language changes, the status text and all service properties are raised
            // again on the UI thread so bound texts switch language. Without a current Application
            // the handler does nothing.
            Loc.Instance.PropertyChanged += (s, e) => Application.Current?.Dispatcher?.Invoke(() =>
            {
                UpdateStatus(Status);
                ServiceModel?.RaiseAllPropertiesChanged();
            });
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Status))
            {
                var mSender = sender as AppDataModel;
                var mStatus = mSender.Status;
            }
        }

        internal void AddMessage(LogMessageModel message)
        {
            var mCollection = Messages;
            // At four entries the oldest, at the end, is dropped before inserting. Example:
            // A,B,C,D with A newest plus E gives E,A,B,C.
            if (mCollection.Count >= 4)
                mCollection.RemoveAt(mCollection.Count - 1);
            mCollection.Insert(0, message);
        }

        internal void AddMessage(Exception error)
        {
            // Only the top-level Message is kept, stamped with UTC time and no callback.
            var mMessage = new LogMessageModel(Severity.Error, DateTime.UtcNow, error.Message, null);
            AddMessage(mMessage);
        }

        internal static ProductVersion GetProductVersionSimple()
        {
            // One pipe call on each use with no caching; ProductVersion adds the caching.
            var mBack = PipeChannels.GetProductVersion();
            return mBack;
        }

        /// <summary>
        /// Static and given the instance. Called from the constructor and again from
        /// ServiceModelOnPropertyChanged when the service comes back after a failed load.
        /// </summary>
        private static void InitializeInstance(AppDataModel obj)
        {
            // Outside the designer the real load runs on a pool task. In the designer, fixed
            // sample values are set instead so the design surface has content.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
            {
                Task.Factory.StartNew(() =>
{
   var mInstance = obj;
   // The watch starts first so that the Status getter can already report a stopped or paused
   // service.
   mInstance.ServiceModel.StartWatch();
   mInstance.Status = RegistrationStatus.Loading;
   mInstance.StatusDescription = ProductInfo.LoadingStatusDestination;
    // Retries silently up to five times and returns null if every try fails, which leads to
    // Unregistered here.
    var mComputerInfo = GetAgentIdentificator();
    if (mComputerInfo == null)
    {
        mInstance.Status = RegistrationStatus.Unregistered;
        mInstance.StatusDescription = "";
        return;
    }
    mInstance.Identificator = mComputerInfo;
    // An unregistered record skips the refresh, leaving Status as the Identificator setter derived
    // it from IsActive.
    if (mComputerInfo.IsUnregistered)
    {
        mInstance.StatusDescription = "";
        return;
    }
    // Runs on this pool thread. The refresh handler sends its list and message updates through the
    // dispatcher for that reason.
    mInstance.RefreshAgentCommand.Execute(mComputerInfo);
   mInstance.StatusDescription = "";

}).ContinueWith(t=>
  {
      // Runs only when the load task threw. The description is the text GetFullMessage builds from
      // the AggregateException, with " > " as separator.
      obj.Status = RegistrationStatus.UpdateError;
      obj.StatusDescription = t.Exception.GetFullMessage(null, " > ");
  }
  ,TaskContinuationOptions.OnlyOnFaulted);

                return;
            }
            // Design-time sample values; Identificator is set last, so its setter replaces these
            // names with the record's own.
            obj.ComputerName = System.Environment.MachineName;
            obj.AccountName = "Account Name";
            obj.Identificator = PipeChannels.CreateUnregistered();
        }

        private void ServiceModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ServiceModel.ServiceStatus))
            {
                var mServiceStatus = (sender as ServiceModel).ServiceStatus;
                // Reads _status, not Status, so a stored UpdateError is seen even while the getter
                // reports NtServiceOffline. Running, StartPending or ContinuePending after such an
                // error starts the whole load again.
                if (_status == RegistrationStatus.UpdateError
                    && mServiceStatus.HasValue
                    && (mServiceStatus == System.ServiceProcess.ServiceControllerStatus.Running
                    || mServiceStatus == System.ServiceProcess.ServiceControllerStatus.StartPending
                    || mServiceStatus == System.ServiceProcess.ServiceControllerStatus.ContinuePending))
                {
                   InitializeInstance(this);
                    return;
                }


                // Any other service change only recomputes the text, because the computed Status
                // may have switched to or from NtServiceOffline.
                UpdateStatus(Status);
            }
        }

        public string StatusMainText
        {
            get => _statusMainText;
            // Written only by UpdateStatus tasks, from a pool thread.
            private set
            {
                if (_statusMainText != value)
                {
                    _statusMainText = value;
                    RaisePropertyChanged(nameof(StatusMainText));
                }
            }
        }

        public ProductVersion ProductVersion
        {
            get
            {
                // Double-checked lazy read. If the pipe call throws, the exception reaches the
                // reader and the next read tries again; a null reply is also retried on the next
                // read.
                if (_productVersion == null)
                {
                    lock (_syncRoot)
                    {
                        if (_productVersion == null)
                        {
                            _productVersion = AppDataModel.GetProductVersionSimple();
                        }
                    }
                }
                return _productVersion;
            }
        }

        /// <summary>
        /// Raises Status first, then fills StatusMainText on a pool thread. The main text is
        /// written from the short form, then replaced by the description form, each only if Status
        /// still equals the value passed in. A later status change that has already run is
        /// therefore not overwritten by a stale text.
        /// </summary>
        internal void UpdateStatus(RegistrationStatus value)
        {
            // Raised with no value check, so listeners re-read Status even when only the service
            // state changed.
            RaisePropertyChanged(nameof(Status));

            Task.Factory.StartNew(
                () =>
                {
                    var mConverter = _mainTextConverter;

                    // The short form is written only if Status still equals the value passed in,
                    // compared under the lock.
                    lock (_syncRoot)
                        if (Status == value)
                            StatusMainText = mConverter.Convert(value, typeof(string), false, Thread.CurrentThread.CurrentCulture) as string;
                    // Computed outside the lock. The second check below catches any Status change
                    // made while it ran.
                    var mMainDescription = mConverter.Convert(value, typeof(string), true, Thread.CurrentThread.CurrentCulture) as string;
                    lock (_syncRoot)
                    {

                        // Compared under _syncRoot with the computed Status, so when the service
                        // is offline a value passed in other than NtServiceOffline never matches
                        // and the text already shown stays.
                        if (Status != value)
                            return;

                        StatusMainText = mMainDescription;
                    }

                }
                ).ContinueWith(
                    t => {
                        // Reading t.Exception marks any fault as observed, so a failed conversion
                        // ends quietly and leaves the previous text.
                        var x = t.Exception;
                    }
                    );
            
        }

        private void DropServiceModel()
        {
            // Removes this model's handler from the current service model, which the setter calls
            // before replacing it.
            var mModel = ServiceModel;
            if (mModel != null)
                mModel.PropertyChanged -= ServiceModelOnPropertyChanged;
        }

        private void SetServiceModel(ServiceModel model)
        {
            // Subscribes so changes to the service state reach ServiceModelOnPropertyChanged.
            model.PropertyChanged += ServiceModelOnPropertyChanged;
        }

        public ServiceModel ServiceModel
        {
            get => _serviceModel;
            set
            {
                // Swaps the subscription so only the current model's changes arrive. No
                // PropertyChanged is raised for ServiceModel itself.
                if (_serviceModel != value)
                {
                    if(_serviceModel!=null)
                        DropServiceModel();

                    _serviceModel = value;

                    if (_serviceModel != null)
                        SetServiceModel(_serviceModel);
                }
            }
        }

        public string StatusDescription
        {
            get => _statusDescription;
            set
            {
                if (_statusDescription != value)
                {
                    _statusDescription = value;
                    // Set to "" by the load on success and by GetFullMessage text on failure;
                    // nothing else clears it.
                    RaisePropertyChanged(nameof(StatusDescription));
                }
            }
        }

        /// <summary>
        /// Setting this also overwrites ComputerName, AccountName and Status from the new value, so
        /// the order of assignments after it matters. A null identifier, from a failed read, is
        /// ignored and the previous one kept.
        /// </summary>
        public ComputerInfo Identificator
        {
            get =>_identificator;
            private set
            {
                if (value != null && _identificator != value)
                {
                    _identificator = value;
                    RaisePropertyChanged(nameof(Identificator));

                    // Copied after the change is raised, so each of these setters raises its own
                    // notification in turn.
                    ComputerName = _identificator.ClientName;
                    AccountName = _identificator.AccountName;
                    // Only IsActive == true gives Registered; any other value gives Unregistered.
                    Status = _identificator.IsActive== true ? RegistrationStatus.Registered : RegistrationStatus.Unregistered;
                }
            }
        }

        public RegistrationStatus Status
        {
            get
            {
                // Reads ServiceModel with no null check, so ServiceModel must be set before Status
                // is read.
                var mServiceStatus = ServiceModel.ServiceStatus;
                // Stopped or Paused overrides the stored value. Example: _status Registered with
                // the service Stopped reads NtServiceOffline, and reads Registered again once the
                // service runs.
                if (mServiceStatus.HasValue &&
                    (mServiceStatus == ServiceControllerStatus.Stopped 
                    ||ServiceControllerStatus.Paused == mServiceStatus))
                    return RegistrationStatus.NtServiceOffline;
                return _status;
            }
            private set
            {
                // Compared with the stored field, not the getter, so assigning the stored value
                // again while offline does nothing.
                if (_status != value)
                {
                    _status = value;
                    // Raises Status and starts recomputing the main text on a pool task.
                    UpdateStatus(value);
                }
            }
        }

        public string AccountName
        {
            get => _accountName;
            set
            {
                if (_accountName != value)
                {
                    _accountName = value;
                    RaisePropertyChanged(nameof(AccountName));
                }
            }
        }

        public string UserCode
        {
            get => _userCode;
            set
            {
                if (_userCode != value)
                {
                    // Holds the code the user enters during the device flow; ResetDeviceFlowUI
                    // sets it back to "".
                    _userCode = value;
                    RaisePropertyChanged(nameof(UserCode));
                }
            }
        }

        public string DeviceFlowStatusText
        {
            get => _deviceFlowStatusText;
            set
            {
                if (_deviceFlowStatusText != value)
                {
                    _deviceFlowStatusText = value;
                    // ResetDeviceFlowUI leaves this text alone, so the final outcome of a flow
                    // stays visible.
                    RaisePropertyChanged(nameof(DeviceFlowStatusText));
                }
            }
        }

        public Visibility DeviceCodeVisibility
        {
            get => _deviceCodeVisibility;
            set
            {
                if (_deviceCodeVisibility != value)
                {
                    _deviceCodeVisibility = value;
                    RaisePropertyChanged(nameof(DeviceCodeVisibility));
                }
            }
        }
        /// <summary>
        /// Toggled as a pair with CancelButtonVisibility: one is Visible while the other is
        /// Collapsed.
        /// </summary>
        public Visibility RequestCodeButtonVisibility
        {
            get => _requestCodeButtonVisibility;
            set
            {
                if (_requestCodeButtonVisibility != value)
                {
                    _requestCodeButtonVisibility = value;
                    RaisePropertyChanged(nameof(RequestCodeButtonVisibility));
                }
            }
        }

        public Visibility CancelButtonVisibility
        {
            get => _cancelButtonVisibility;
            set
            {
                if (_cancelButtonVisibility != value)
                {
                    _cancelButtonVisibility = value;
                    RaisePropertyChanged(nameof(CancelButtonVisibility));
                }
            }
        }

        public string ComputerName
        {
            get => _computerName;
            set
            {
                if (_computerName != value)
                {
                    _computerName = value;
                    // Null or empty records ComputerEmptyError. A whitespace-only name passes
                    // here, though OnRequestDeviceCode rejects it.
                    if (!string.IsNullOrEmpty(_computerName))
                        _errors.Remove(nameof(ComputerName));
                    else
                        _errors[nameof(ComputerName)] = ProductInfo.ComputerEmptyError;

                    // Raised after _errors is updated, so a binding that re-reads the indexer on
                    // this notification sees the current error.
                    RaisePropertyChanged(nameof(ComputerName));
                }
            }
        }

        public ICommand RequestDeviceCodeCommand
        {
            get
            {
                // Always executable; the name check happens inside OnRequestDeviceCode.
                if (_requestDeviceCodeCommand == null)
                {
                    lock (_syncRoot)
                    {
                        if (_requestDeviceCodeCommand == null)
                            _requestDeviceCodeCommand = new CommandHandler(
                                OnRequestDeviceCode,
                                _ => true);
                    }
                }
                return _requestDeviceCodeCommand;
            }
        }

        public ICommand CancelDeviceFlowCommand
        {
            get
            {
                if (_cancelDeviceFlowCommand == null)
                {
                    lock (_syncRoot)
                    {
                        if (_cancelDeviceFlowCommand == null)
                            _cancelDeviceFlowCommand = new CommandHandler(
                                _ =>
                                {
                                    // The local poll is cancelled first, then the agent is asked
                                    // to cancel. Any error from that call is swallowed so the
                                    // controls are reset either way.
                                    _pollCts?.Cancel();
                                    try
                                    {
                                        PipeChannels.CancelDeviceFlow();
                                    }
                                    catch { }
                                    // Runs on the caller's thread. The poll task's cancellation
                                    // handler then sets Cancelled and resets the controls again.
                                    ResetDeviceFlowUI();
                                },
                                _ => true);
                    }
                }
                return _cancelDeviceFlowCommand;
            }
        }

        public ICommand RemoveAgentCommand
        {
            get
            {
                if (_removeAgentCommand == null)
                {
                    lock (_syncRoot)
                    {
                        if (_removeAgentCommand == null)
                            _removeAgentCommand = new CommandHandler(
                                OnRemoveAgentCommandExecute,
                                OnRemoveAgentCommandCanExecute);
                    }
                }

                // The remove command is always executable; a confirmation box inside the handler
                // is the only guard.
                return _removeAgentCommand;
            }
        }

        public ICommand RefreshAgentCommand
        {
            get
            {
                if (_refreshAgentCommand == null)
                {
                    lock (_syncRoot)
                    {
                        if (_refreshAgentCommand == null)
                            _refreshAgentCommand = new CommandHandler(
                                OnRefreshAgent,
                                OnRefreshAgentCanExecute);
                    }
                }
                // Executed by the background load with the identifier as parameter, and from the
                // UI with whatever parameter the binding gives.
                return _refreshAgentCommand;
            }
        }

        public ICommand AddJobCredentialsCommand
        {
            get
            {
                if (_addJobCredentialsCommand == null)
                {
                    lock (_syncRoot)
                    {
                        if (_addJobCredentialsCommand == null)
                            _addJobCredentialsCommand = new CommandHandler(
                                OnAddJobCredentialsCommandExecute,
                                OnAddJobCredentialsCommandCanExecute);
                    }
                }
                return _addJobCredentialsCommand;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<JobCredentialsShortInfo> JobCredentials
        {
            get
            {
                if (_jobCredentials == null)
                {
                    lock (_syncRoot)
                    {
                        if (_jobCredentials == null)
                            _jobCredentials = new System.Collections.ObjectModel.ObservableCollection<JobCredentialsShortInfo>();
                    }
                }
                // The same instance is kept for the object's lifetime, so bindings stay attached
                // while ReloadJobCredentials clears and refills it.
                return _jobCredentials;
            }
        }

        /// <summary>
        /// Uses the computed Status, so the command is disabled while the service is stopped or
        /// paused, even for a registered agent.
        /// </summary>
        private bool OnAddJobCredentialsCommandCanExecute(object parameter)
            => Status == RegistrationStatus.Registered;

        private void OnAddJobCredentialsCommandExecute(object parameter)
        {
            // The dialog owner is the window holding this element, or the main window when the
            // parameter is not a FrameworkElement.
            var mFrameworkElement = parameter as FrameworkElement;
            
            var mModel = new CredentialsModel(this);
            // The dialog opens with integrated security selected.
            mModel.IsIntegratedSecurity = true;
            var mWindow = new CredentialsWindow()
            {
                Owner = (mFrameworkElement != null) ? Window.GetWindow(mFrameworkElement) : Application.Current.MainWindow,
                DataContext = mModel,
                OnValidateValue = (x) =>
                {
                    // Returns null to accept the entry, or an error when a credential whose Name
                    // exactly equals the entered server already exists (case-sensitive).
                    if (JobCredentials.FirstOrDefault(x1 => x1.Name == x.Server) == null)
                        return null;
                        return string.Format(ProductInfo.SqlConnectionsExists, x.Server);
                }
            };
            // Modal; this method returns only after the dialog closes.
            mWindow.ShowDialog();
        }

        private void OnRefreshAgent(object parameter)
        {
            // The stored Identificator is preferred. The parameter is used only while none is set,
            // as on the first load. If both are null, the ClientKey access inside the worker
            // throws and the error path below reports it.
            var mIdentificator = Identificator ?? parameter as ComputerInfo;

            // Запускаем фоновую задачу
            var mWorker = new System.ComponentModel.BackgroundWorker();
            mWorker.DoWork += (sender, args) =>
            {
                try
                {
                    // Сначала узнаем, зарегистрирован ли ключ и жив ли агент
                    var mComputerInfo = PipeChannels.Get(mIdentificator.ClientKey);
                    if (mComputerInfo != null)
                    {
                        // Регистрируем
                        PipeChannels.RegisterComputer(mComputerInfo);
                    }
                    else
                        PipeChannels.CreateUnregistered();
                    // Result carries either the record or the exception, and the completion
                    // handler tells them apart by type.
                    args.Result = mComputerInfo;
                }
                catch (Exception ex)
                {
                    args.Result = ex;
                }
            };
            mWorker.RunWorkerCompleted += (sender, args) =>
            {
                var mException = args.Result as Exception;
                if (mException == null)
                {
                    var mComputerInfo = args.Result as ComputerInfo;
                    if (mComputerInfo != null)
                    {
                        // The identifier is re-read from the agent rather than taken from the
                        // result, then Status is set from the result's IsActive.
                        Identificator = GetAgentIdentificator();
                        Status = mComputerInfo.IsActive == true ? RegistrationStatus.Registered : RegistrationStatus.Unregistered;
                    }
                    else
                        Status = RegistrationStatus.Unregistered;
                }
                else if (this != null)
                {
                    StatusDescription = mException.GetFullMessage(null, " > ");
                    // A message containing the "no:1013" marker resets the client to a new
                    // unregistered identifier instead of reporting an error.
                    if (mException.Message.IndexOf("no:1013") > -1)
                    {
                        PipeChannels.CreateUnregistered();
                        Identificator = GetAgentIdentificator();
                        Status = RegistrationStatus.Unregistered;
                    }
                    else
                    {
                        // AddMessage goes through the dispatcher because this handler may run off
                        // the UI thread when the refresh was started from the pool.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => AddMessage(mException)));
                        Status = RegistrationStatus.UpdateError;
                    }
                }
                // Credentials are reloaded after every outcome, success or failure.
                Application.Current.Dispatcher.BeginInvoke(new Action(ReloadJobCredentials));
            };
            mWorker.RunWorkerAsync();
            // Queued at once as well, so the list refreshes while the worker runs; the completion
            // handler loads it a second time.
            Application.Current.Dispatcher.BeginInvoke(new Action(ReloadJobCredentials));
            // Set after the worker starts; the completion handler replaces it with the final
            // state.
            Status = RegistrationStatus.Updating;
        }

        private bool OnRefreshAgentCanExecute(object parameter) => true;

        private void ReloadJobCredentials()
        {
            try
            {
                // Загружаем учетные записи заданий
                var mItems = PipeChannels.GetJobCredentialsShortItems();
                // Cleared only after the pipe call returns, so a failing call leaves the previous
                // list in place.
                JobCredentials.Clear();
                for (int i = 0; i < mItems.Length; i++)
                {
                    var mJobCredential = mItems[i];
                    // An Id already added is skipped, so duplicates from the agent show once,
                    // keeping the first.
                    if (JobCredentials.Where(m=>m.Id == mJobCredential.Id).Count()== 0)
                        JobCredentials.Add(new JobCredentialsShortInfo()
                        {
                            Id=mJobCredential.Id,
                            Name=mJobCredential.Name,
                            IsIntegratedSecurity=mJobCredential.IsIntegratedSecurity
                        }
                        );
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only, not shown in Messages or in Status.
                ExceptionExt.LogError(string.Empty, "ReloadJobCredentials", ex);
            }
        }

        /// <summary>
        /// Runs only after a Yes in the confirmation. While the worker runs, Status is InProgress.
        /// The worker sets Removing only when the unregister call did not throw, and the completed
        /// handler moves only Removing to Unregistered. After a failure the exception put in
        /// args.Result is shown and the status becomes UpdateError.
        /// </summary>
        private void OnRemoveAgentCommandExecute(object parameter)
        {
            // The dialog title is taken from the main window, so a main window must exist when
            // this runs.
            if (MessageBox.Show(
                ProductMessages.RegistrationRemovingConfirmation,
                Application.Current.MainWindow.Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Создаем поток в котором удаляем регистрацию
                var mWorker = new System.ComponentModel.BackgroundWorker();
                mWorker.DoWork += (sender, args) =>
                {
                    try
                    {
                        // Удаляем информацию о компьютере
                        if (GetAgentIdentificatorSimple().ClientKey != null)
                            UnRegisterComputer(GetAgentIdentificatorSimple().ClientKey);
                        // Also reached when ClientKey is null and nothing was unregistered.
                        // Setting Status here raises its change from the worker thread.
                        Status = RegistrationStatus.Removing;
                    }
                    catch (Exception ex)
                    {
                        args.Result = ex;
                    }
                };
                mWorker.RunWorkerCompleted += (sender, args) =>
                {
                    // Removing is checked first, because the worker leaves Result empty on
                    // success.
                    if (Status == RegistrationStatus.Removing)
                        Status = RegistrationStatus.Unregistered;
                    else if (args.Result is Exception mError)
                    {
                        AddMessage(mError);
                        Status = RegistrationStatus.UpdateError;
                    }
                };
                // InProgress is set before the worker starts, so the worker's Removing always
                // comes after it.
                Status = RegistrationStatus.InProgress;
                mWorker.RunWorkerAsync();
            }
        }

        private bool OnRemoveAgentCommandCanExecute(object parameter) => true;

        private void OnRequestDeviceCode(object parameter)
        {
            // A blank or whitespace-only name is rejected before any state or control changes.
            if (string.IsNullOrWhiteSpace(ComputerName))
            {
                MessageBox.Show(ProductInfo.ComputerEmptyError,
                    ProductInfo.ProductName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // A fresh source per request. The same token is passed to Task.Run and to each delay.
            _pollCts = new CancellationTokenSource();
            var ct = _pollCts.Token;

            // Swaps the request button for the cancel button until ResetDeviceFlowUI swaps them
            // back.
            RequestCodeButtonVisibility = Visibility.Collapsed;
            CancelButtonVisibility = Visibility.Visible;
            DeviceFlowStatusText = Loc.Instance.DeviceCodeRequesting;
            Status = RegistrationStatus.InProgress;

            Task.Run(async () =>
            {
                try
                {
                    // A blocking pipe call. A null reply or Success false becomes an exception so
                    // the general handler below reports it.
                    var start = PipeChannels.StartDeviceFlow(ComputerName);
                    if (start == null || !start.Success)
                        throw new Exception(Loc.Instance.DeviceCodeFailed);

                    // Показываем UserCode
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Controls are changed through the dispatcher because this code runs on a
                        // pool thread.
                        UserCode = start.UserCode;
                        DeviceCodeVisibility = Visibility.Visible;
                        // ExpiresIn is treated as seconds here and for the deadline; the text
                        // shows it divided by 60, so 900 shows as 15.
                        DeviceFlowStatusText = string.Format(Loc.Instance.WaitingForAuthFormat, start.ExpiresIn / 60);
                    });

                    // Poll агента
                    var deadline = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
                    // The loop ends at the deadline or on cancel. A cancel outside the delay just
                    // ends the loop, and the timeout branch is then skipped.
                    while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
                    {
                        // Waits three seconds before each poll, so the first check comes three
                        // seconds after the code is shown. A cancel during the wait throws
                        // OperationCanceledException.
                        await Task.Delay(3000, ct);

                        var status = PipeChannels.GetDeviceFlowStatus();
                        // A null reply is treated as no news and polled again next round.
                        if (status == null) continue;

                        // Either the "authorized" status or the Registered flag counts as success.
                        if (status.Status == "authorized" || status.Registered)
                        {
                            // Read on the pool thread, with its silent retries, before switching
                            // to the UI thread.
                            var mComputerInfo = GetAgentIdentificator();
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                DeviceFlowStatusText = Loc.Instance.DeviceCodeAuthorized;
                                Identificator = mComputerInfo;
                                Status = RegistrationStatus.Registered;
                                ResetDeviceFlowUI();
                                // The message carries a callback that ignores its
                                // MessageBoxResult, reloads credentials, and opens the add dialog
                                // when none exist.
                                AddMessage(new LogMessageModel(
                                    Severity.Message,
                                    ProductMessages.ConnectedSuccessMessage,
                                    (MessageBoxResult _) =>
                                    {
                                        ReloadJobCredentials();
                                        if (JobCredentials.Count == 0)
                                            AddJobCredentialsCommand.Execute(null);
                                    }));
                            });
                            return;
                        }

                        // These three statuses end the flow as a failure; any other status counts
                        // as still pending.
                        if (status.Status == "expired" || status.Status == "denied"
                            || status.Status == "error")
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                DeviceFlowStatusText = Loc.Instance.DeviceCodeExpired;
                                ResetDeviceFlowUI();
                                Status = RegistrationStatus.Error;
                            });
                            return;
                        }

                        // pending
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Countdown in whole seconds, with the fraction cut off by the cast;
                            // 119.8 seconds left shows 119.
                            var mRemaining = (int)(deadline - DateTime.UtcNow).TotalSeconds;
                            DeviceFlowStatusText = string.Format(Loc.Instance.WaitingCountdownFormat, mRemaining);
                        });
                    }

                    // Таймаут
                    if (!ct.IsCancellationRequested)
                    {
                        // Reached only when the deadline passed with no final status.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            DeviceFlowStatusText = Loc.Instance.DeviceCodeTimedOut;
                            ResetDeviceFlowUI();
                            Status = RegistrationStatus.Error;
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Thrown by the delay after a cancel; it ends the flow as Cancelled rather
                    // than as an error.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DeviceFlowStatusText = Loc.Instance.DeviceCodeCancelled;
                        ResetDeviceFlowUI();
                        Status = RegistrationStatus.Cancelled;
                    });
                }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Any other failure shows its message, ends the flow as Error and is also
                        // added to Messages.
                        DeviceFlowStatusText = ex.Message;
                        ResetDeviceFlowUI();
                        Status = RegistrationStatus.Error;
                        AddMessage(ex);
                    });
                }
            }, ct);
        }

        private void ResetDeviceFlowUI()
        {
            // Hides the code, brings back the request button and clears UserCode. Callers on the
            // poll task run it through the dispatcher.
            DeviceCodeVisibility = Visibility.Collapsed;
            RequestCodeButtonVisibility = Visibility.Visible;
            CancelButtonVisibility = Visibility.Collapsed;
            UserCode = "";
        }

        private static ComputerInfo GetAgentIdentificator(bool visible = false)
        {
            ComputerInfo mComputerInfo = null;
            int mCounter = 0;
            // Loops until a record is read. A null reply without an exception is retried at once,
            // with no count and no sleep.
            while (mComputerInfo == null)
            {
                try
                {
                    mComputerInfo = GetAgentIdentificatorSimple();
                }
                catch (Exception ex)
                {
                    // With visible true, the user decides after each failure whether to try again.
                    // Every caller here uses the default false.
                    if (visible)
                    {
                        if (System.Windows.MessageBox.Show(
                            $"Failed to read the client identificator. Click \"OK\" to try again{Environment.NewLine}{ex.Message}",
                            "WelviNia",
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Error) != MessageBoxResult.OK)
                            break;
                    }
                    else
                    {
                        // Silent mode allows five tries in total. Sleeps between them are 0.5, 1,
                        // 1.5 and 2 seconds; the fifth failure is logged and null is returned.
                        if (mCounter >= 4)
                        {
                            ExceptionExt.LogError(String.Empty, "GetAgentIdentificator", ex);
                            break;
                        }
                        else
                        {
                            mCounter++;
                            // The wait grows with the counter: 500 ms times the number of failures
                            // so far.
                            System.Threading.Thread.Sleep(mCounter * 500);
                        }
                    }
                }
            }
            return mComputerInfo;
        }

        private static ComputerInfo GetAgentIdentificatorSimple()
        {
            // Single pipe read with no retry; exceptions reach the caller.
            var mPipeChannels = PipeChannels.GetComputerIdentificator();
            return mPipeChannels;
        }

        private ComputerInfo RegisterComputer(ComputerInfo computerInfo)
        {
            var mPipeChannels = PipeChannels.RegisterComputer(computerInfo);
            return mPipeChannels;
        }


        private void ClearDatabases(bool clear)
        {
            if (clear)
                PipeChannels.ClearDatabases();
        }

        private ComputerInfo UnRegisterComputer(string ClientKey)
        {
            // The key is marked inactive first. If that call throws, unregistering is not
            // attempted.
            PipeChannels.SetIsActive(ClientKey, false);
            var mPipeChannels = PipeChannels.UnRegisterComputer(ClientKey);
            return mPipeChannels;
        }

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            // Raised on whatever thread runs the setter, which for many properties here is a pool
            // thread.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IDataErrorInfo members

        /// <summary>
        /// No object-level error; validation is reported per property only.
        /// </summary>
        public string Error => null;

        public string this[string columnName]
        {
            // Names with no recorded error get an empty string, which WPF treats as valid.
            get => (_errors.TryGetValue(columnName, out var error))? error : string.Empty;
        }

        #endregion
    }
}
