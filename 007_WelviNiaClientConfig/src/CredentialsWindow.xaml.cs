/*
 * Dialog that edits one SQL Server credential entry held in a CredentialsModel. On load it fills
 * the server list with the local server "." first; OK copies the password box into the model, runs
 * the caller's OnValidateValue check, saves through PipeChannels and then adds or updates the
 * matching row in the AppDataModel's JobCredentials. Test runs a CredentialsTestWindow on the
 * current input and reports its final status.
 */
using System;
using System.Windows;
using System.Windows.Input;
using WelviNia.ClientConfig.Model;
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using WelviNia.Provider.Business;
using System.Linq;
using System.Windows.Controls;
using Cursors = System.Windows.Input.Cursors;

namespace WelviNia.ClientConfig
{
    /// <summary>
    /// Логика взаимодействия для CredentialsWindow.xaml
    /// </summary>
    public partial class CredentialsWindow
    {
        #region Public Constructors

        public CredentialsWindow()
        {
            InitializeComponent();
        }
        #endregion Public Constructors

        #region Public Properties
        /// <summary>
        /// Returns null or empty when the value is acceptable, or a message that is shown while the
        /// dialog stays open; when unset, every value passes.
        /// </summary>
        public Func<JobCredentialsInfo, string> OnValidateValue { get; set; }
        /// <summary>
        /// Set to the saved credentials on a successful OK, or null when there was no
        /// CredentialsModel.
        /// </summary>
        public JobCredentialsInfo Value { get; private set; }
        #endregion Public Properties

        #region Private Methods

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var sqlServerNames = SqlEnvironment.GetSqlServers();

                // Moves "." to the front by swapping it with the first item: ["A", "B", "."]
                // becomes [".", "B", "A"]. Index 0 or -1 (not found) leaves the list as it is.
                var localSqlServerIndex = sqlServerNames.FindIndex(x => x == ".");
                if (localSqlServerIndex > 0)
                {
                    var value = sqlServerNames[localSqlServerIndex];
                    sqlServerNames[localSqlServerIndex] = sqlServerNames[0];
                    sqlServerNames[0] = value;
                }
                SqlServersComboBox.ItemsSource = sqlServerNames;

                var dataContext = DataContext as CredentialsModel;

                // A server is preselected only when the model has none, so an edited entry keeps
                // its own.
                if (dataContext != null && string.IsNullOrEmpty(dataContext.ServerName) && sqlServerNames.Count > 0)
                    dataContext.ServerName = sqlServerNames[0];
            }
            catch (Exception x)
            {
                MessageBox.Show(this, x.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dataContext = DataContext as CredentialsModel;
            if (dataContext == null)
            {
                Value = null;
                DialogResult = true;
                return;
            }
            // A PasswordBox password cannot be bound, so it is copied into the model before the
            // instance is built.
            dataContext.Password = UserPasswordBox.Password;

            var value = dataContext.CreateServiceInstance();
            var validateResult = OnValidateValue?.Invoke(value);
            if (!string.IsNullOrEmpty(validateResult))
            {
                MessageBox.Show(this, 
                    validateResult, 
                    Title, 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Warning);
                return;
            }

            // The id before saving tells new from existing: 0 means a new row to add, any other
            // value an existing row to update, found by the id the save returns.
            var inputId = value.CredentialsId;

            var oldCursor = Cursor;
            Cursor = Cursors.Wait;
            try
            {
                value = PipeChannels.SaveJobCredentials(value);

                var collection = dataContext.AppDataModel.JobCredentials;
                var targetItem = collection.FirstOrDefault(x => x.Id != 0 && Equals(x.Id, value.CredentialsId));
                if (inputId == 0)
                {
                    collection.Add(new JobCredentialsShortInfo
                    {
                        Id = value.CredentialsId,
                        Name = value.Server,
                        IsIntegratedSecurity = value.IntegratedSecurity,
                    });
                }
                else
                {
                    targetItem.Name = value.Server;
                    targetItem.IsIntegratedSecurity = value.IntegratedSecurity;
                }
            }
            catch (Exception x)
            {
                // On a failed save the dialog stays open and Value is not set.
                MessageBox.Show(this, x.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                Cursor = oldCursor;
            }


            Value = value;
            DialogResult = true;
        }

        private void TestButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dataContext = DataContext as CredentialsModel;

            var credentialsTest = new CredentialsTest
            {
                JobCredentials = dataContext.CreateServiceInstance(UserPasswordBox.Password)
            };
            var testDialog = new CredentialsTestWindow()
            {
                Owner =  this,
                DataContext = credentialsTest,
            };
            testDialog.ShowDialog();
            // The test dialog is modal, so Status is final here; Success and Failed get a message
            // box, any other status, such as Cancelled, shows nothing.
            var status = credentialsTest.Status;
            if (status == JobCredentialsTestStatus.Success)
            {
                MessageBox.Show(
                    this,
                    ProductInfo.SqlServerConnectionTestSuccessMessage,
                    ProductInfo.SqlServerConnectionCaption,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else if (status == JobCredentialsTestStatus.Failed)
            {
                // An empty error text falls back to the generic unknown-error message.
                var testMessage = string.IsNullOrEmpty(credentialsTest.ErrorMessage)
                    ? ProductInfo.UnknownErrorMessage
                    : credentialsTest.ErrorMessage;
                MessageBox.Show(
                    this,
                    testMessage,
                    ProductInfo.SqlServerConnectionCaption,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Since the password cannot be bound, the box is refilled from the new model's password,
        /// or emptied when there is none.
        /// </summary>
        private void UserPasswordBox_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var senderPasswordBox = sender as PasswordBox;
            var model = e.NewValue as CredentialsModel;

            // update password
            senderPasswordBox.Password = model?.Password ?? string.Empty;
        }
        #endregion Private Methods
    }
}
