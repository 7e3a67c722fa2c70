/*
 * Modal progress window for a CredentialsTest held as DataContext: loading starts the test, and
 * each property change of the test is read back to drive the progress bar and close the dialog.
 * The DataContext handler moves the PropertyChanged subscription from the old test to the new one.
 */
using WelviNia.ClientConfig.Model;
using System;
using System.ComponentModel;
using System.Windows;

namespace WelviNia.ClientConfig;

/// <summary>
    /// Логика взаимодействия для CredentialsTestWindow.xaml
    /// </summary>
    public partial class CredentialsTestWindow
    {
        public CredentialsTestWindow()
        {
            InitializeComponent();

        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var dataContext = DataContext as CredentialsTest;
            // The returned task is not awaited; results arrive only through PropertyChanged.
            dataContext.RunTestAsync();
        }

        private void DropDataContext(CredentialsTest dataContext)
        {
            if (dataContext == null) return;
            dataContext.PropertyChanged -= OnDataContextPropertyChanged;
        }

        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Work is queued to the window's dispatcher so controls and DialogResult are touched
            // on the UI thread. Any property change rereads Status; Success sets DialogResult true
            // and Failed or Cancelled false, which closes the window, while Running only keeps the
            // bar indeterminate.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try {
                    var testState = (sender as CredentialsTest).Status;
                    TestProgressBar.IsIndeterminate = testState == JobCredentialsTestStatus.Running;
                    switch (testState)
                    {
                        case JobCredentialsTestStatus.Success:
                            DialogResult = true;
                            break;
                        case JobCredentialsTestStatus.Failed:
                            DialogResult = false;
                            break;
                        case JobCredentialsTestStatus.Cancelled:
                            DialogResult = false;
                            break;
                    }
                }
                catch (Exception)
                {

                }

            }));
        }

        private void SetDataContext(CredentialsTest dataContext)
        {
            if (dataContext == null) return;
            dataContext.PropertyChanged += OnDataContextPropertyChanged;
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DropDataContext(e.OldValue as CredentialsTest);
            SetDataContext(e.NewValue as CredentialsTest);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var dataContext = DataContext as CredentialsTest;
            dataContext.CancelTest();
        }
    }
