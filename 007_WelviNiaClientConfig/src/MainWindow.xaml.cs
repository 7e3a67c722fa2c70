/*
 * Sets up the main configuration window. It picks the UI language from stored settings or from the
 * OS, watches the settings file for later language changes, and binds the window to a new
 * AppDataModel. While the window is visible, each message added to the model's Messages collection
 * is shown as a modal message box on the UI thread. The box's icon is chosen by severity, and its
 * close callback receives the box's result.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using WelviNia.ClientConfig.Model;
using WelviNia.Provider.Business;
using WelviNia.Web.Client;

namespace WelviNia.ClientConfig
{
    public partial class MainWindow : Window
    {
        private string? _currentErrorMessage;
        private AppDataModel m_AppDataModel;
        private FileSystemWatcher? _configWatcher;

        public enum ApplicationStatus : byte
        {
            Created = 0,
            ClosingToUpdate,
            ClosingDesktopSession,
            Closing
        }

        public MainWindow()
        {
            // Runs before InitializeComponent so the first bindings to Loc already read strings in
            // the chosen culture.
            InitializeLanguageFromConfig();
            StartConfigWatcher();
            InitializeComponent();
            m_AppDataModel = new AppDataModel();
            DataContext = m_AppDataModel;
        }

        private void InitializeLanguageFromConfig()
        {
            string? lang = ReadLanguageFromConfig();
            // Covers a failed read and a stored empty value; the OS UI language name, for example
            // "fr", then becomes a neutral culture.
            if (string.IsNullOrEmpty(lang))
                lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            Loc.Instance.ChangeCulture(lang);
        }

        private void StartConfigWatcher()
        {
            try
            {
                string settingsDir = EnvironmentInfoBase.GetSettingsPath();
                if (!Directory.Exists(settingsDir)) return;

                // Only writes to this one file raise Changed; a single save can raise it more than
                // once, and each raise reloads.
                _configWatcher = new FileSystemWatcher(settingsDir, "welvinia.crt")
                {
                    NotifyFilter = NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                _configWatcher.Changed += (s, e) =>
                {
                    try
                    {
                        // Changed is raised on a worker thread, so this sleep does not block the
                        // UI; it only delays the read by 200 ms after the write is reported.
                        Thread.Sleep(200);
                        TokenStorage.InvalidateCache();
                        string? newLang = ReadLanguageFromConfig();
                        if (!string.IsNullOrEmpty(newLang))
                            Dispatcher.Invoke(() => Loc.Instance.ChangeCulture(newLang));
                    }
                    catch { }
                };
            }
            catch { }
        }

        private static string? ReadLanguageFromConfig()
        {
            // Any exception while loading becomes null, the same as having no stored language.
            try { return TokenStorage.Load()?.Language; }
            catch { return null; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void MessagesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                foreach (LogMessageModel message in e.NewItems.OfType<LogMessageModel>())
                {
                    var msgSeverity = message.Severity;
                    MessageBoxImage msgImage;
                    switch (msgSeverity)
                    {
                        case Severity.Warning:
                            msgImage = MessageBoxImage.Warning;
                            break;
                        case Severity.Error:
                            msgImage = MessageBoxImage.Error;
                            break;
                        default:
                            msgImage = MessageBoxImage.Information;
                            break;
                    }

                    string msgText = message.Message;
                    string productName = ProductInfo.ProductName;

                    // BeginInvoke queues the box on the UI thread and returns, so the collection
                    // change completes before the box opens; text, title and icon are captured
                    // beforehand.
                    Dispatcher.BeginInvoke(new Action<LogMessageModel>((x) =>
                    {
                        // MessageBox.Show is modal and pumps messages, so queued messages can run
                        // while a box is open. An identical text is then skipped. The field is
                        // restored after closing to the text of the box still open below, or null,
                        // so the same text can appear again later.
                        if (msgText != _currentErrorMessage)
                        {
                            var previousMessage = _currentErrorMessage;
                            _currentErrorMessage = msgText;
                            var result = MessageBox.Show(msgText, productName, MessageBoxButton.OK, msgImage);
                            // A message skipped as a duplicate never gets its close callback
                            // invoked.
                            x.OnMessageCloseAction?.Invoke(result);
                            _currentErrorMessage = previousMessage;
                        }
                    }), message);
                }
            }
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Window window && ((Window)sender).DataContext is AppDataModel model)
            {
                // Because the handler is attached only while the window is visible, messages added
                // while it is hidden are never shown, and showing the window again does not add a
                // second handler.
                if (window.Visibility == Visibility.Visible)
                    model.Messages.CollectionChanged += MessagesOnCollectionChanged;
                else
                    model.Messages.CollectionChanged -= MessagesOnCollectionChanged;
            }
        }
    }
}
