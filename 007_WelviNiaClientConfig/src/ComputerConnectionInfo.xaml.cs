/*
 * Code-behind for a WPF view whose DataContext is used as an AppDataModel; it lets the user rename
 * the agent and add, edit or delete SQL Server credential entries. Rename and delete go to the
 * agent through PipeChannels first, and the model's ComputerName or JobCredentials list changes
 * only after those calls return. Renaming switches the view into an edit mode with
 * SetAgentEditSettingsVisible and back out on OK, Cancel, Enter or Escape. Credential editing
 * opens CredentialsWindow with a duplicate-name check, and the dashboard link opens through the
 * system shell.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using WelviNia.Defs;
using WelviNia.Defs.Communication;
using WelviNia.Provider.Business;
using WelviNia.ClientConfig.Model;
using WelviNia.Defs.AccountContent;
using WelviNia.Defs.Job;
using WelviNia.Tools;

namespace WelviNia.ClientConfig
{
    public partial class ComputerConnectionInfo
    {
        #region Public Constructors
        public ComputerConnectionInfo()
        {
            InitializeComponent();

            // The dashboard link target is the service base URL with "/app" appended; opening it
            // is done in dashboardnav_RequestNavigate.
            dashboardnav.NavigateUri = new Uri(ProductInfo.ServiceUrl + "/app");
        }

        #endregion Public Constructors

        #region Private Methods
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var m = DataContext as AppDataModel;
            
            // A new entry starts with integrated security preselected; the dialog itself saves it.
            var credentialsModel = new CredentialsModel(m) {IsIntegratedSecurity = true};
            var newCredentialsWindow = new CredentialsWindow
            {
                Owner = Window.GetWindow(this), 
                DataContext = credentialsModel,
                OnValidateValue = x =>
                {
                    // Returns null when no existing entry has the same server name, which
                    // CredentialsWindow treats as valid; otherwise the formatted duplicate message
                    // is shown and the dialog stays open. The comparison is case-sensitive string
                    // equality.
                    return m.JobCredentials.FirstOrDefault(x1 => x1.Name == x.Server) == null
                        ? null
                        : string.Format(ProductInfo.SqlConnectionsExists, x.Server);
                }
            };
            newCredentialsWindow.ShowDialog();
        }

        private void SetAgentEditSettingsVisible(bool isVisible)
        {
            // Dispatcher processing is suspended while the five visibility values change, so
            // queued work does not run between them. The stack panel is set to Hidden rather than
            // Collapsed in edit mode, so it keeps its layout space.
            using (Dispatcher.DisableProcessing())
            {
                if (isVisible)
                {
                    UpdateClientSettingsButton.Visibility = Visibility.Collapsed;
                    AgentNameTextBlock.Visibility = Visibility.Collapsed;
                    AgentNameTextBox.Visibility = Visibility.Visible;
                    AgentNameButtonsGrid.Visibility = Visibility.Visible;
                    AgentNameStackPanel.Visibility = Visibility.Hidden;
                }
                else
                {
                    UpdateClientSettingsButton.Visibility = Visibility.Visible;
                    AgentNameTextBlock.Visibility = Visibility.Visible;
                    AgentNameTextBox.Visibility = Visibility.Collapsed;
                    AgentNameButtonsGrid.Visibility = Visibility.Collapsed;
                    AgentNameStackPanel.Visibility = Visibility.Visible;
                }
            }
        }
        #endregion Private Methods

        private void UpdateClientSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dataContext = DataContext as AppDataModel;
            AgentNameTextBox.Text = dataContext.ComputerName;
            // Focus is queued through the dispatcher, so it is asked for after the box is made
            // visible below; a collapsed element may not take focus.
            Dispatcher.BeginInvoke(new Action(() => AgentNameTextBox.Focus()), DispatcherPriority.Input);

            SetAgentEditSettingsVisible(true);
        }

        private void AgentNameEditOkButton_Click(object sender, RoutedEventArgs e)
        {
            var dataContext = DataContext as AppDataModel;

            var info = dataContext.Identificator;
            // The new name is written into the identifier before the agent call; if the call fails
            // the old name is put back.
            var oldName = info.ClientName;
            info.ClientName = AgentNameTextBox.Text;

            var oldCursor = Cursor;
            Cursor = Cursors.Wait;
            try
            {
                // Settings are sent first, then the computer is registered again with the same key
                // and the new name; if either call throws, the catch restores the identifier's
                // name and ComputerName stays unchanged.
                PipeChannels.UpdateClientSettings(info.ClientKey, info.ClientName);
                // обновляем инфо о компьютере
                var unregisteredComputerInfo = new ComputerInfo()
                {
                    ClientKey = info.ClientKey,
                    ClientName = info.ClientName,
                };
                PipeChannels.RegisterComputer(unregisteredComputerInfo);
                dataContext.ComputerName = info.ClientName;
            }
            catch (Exception x)
            {
                info.ClientName = oldName;
                var owner = Window.GetWindow(this);
                MessageBox.Show(owner, 
                    x.GetFullMessage(), owner.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Cursor = oldCursor;
            }
            
            // Edit mode is left whether the save succeeded or failed.
            SetAgentEditSettingsVisible(false);
        }

        private void AgentNameEditCancelButton_Click(object sender, RoutedEventArgs e)
        {
            SetAgentEditSettingsVisible(false);
        }

        private void AgentNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Escape reuse the OK and Cancel handlers, passing the matching button as
            // sender; other keys are ignored.
            if (e.Key == Key.Enter)
                AgentNameEditOkButton_Click(AgentNameEditOkButton, new RoutedEventArgs());
            else if (e.Key == Key.Escape)
                AgentNameEditCancelButton_Click(AgentNameEditCancelButton, new RoutedEventArgs());
        }

        private void JobCredentialsEditButton_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var selectedItem = (sender as FrameworkElement).DataContext as JobCredentialsShortInfo;
            var dataContext = DataContext as AppDataModel;

            CredentialsModel credentials;
            // The full entry is loaded by id before the dialog opens; if loading throws, the error
            // is shown and no dialog appears.
            try { credentials = CredentialsModel.LoadInstance(dataContext, selectedItem.Id); }
            catch (Exception x) { ShowExceptionDialog(x); return; }
            var newCredentialsWindow = new CredentialsWindow
            {
                Owner = Window.GetWindow(this), 
                DataContext = credentials,
                OnValidateValue = x =>
                {
                    // Unlike the add case, the entry being edited (same CredentialsId) and entries
                    // with Id 0 are left out of the duplicate check, so saving under the entry's
                    // own server name is accepted.
                    return dataContext.JobCredentials.FirstOrDefault(x1 => x1.Id != 0 && !Equals(x1.Id, credentials.CredentialsId) &&  x1.Name == x.Server) == null
                        ? null
                        : string.Format(ProductInfo.SqlConnectionsExists, x.Server);
                }
            };
            newCredentialsWindow.ShowDialog();
        }

        private void JobCredentialsDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var selectedItem = (sender as FrameworkElement).DataContext as JobCredentialsShortInfo;
            // The confirmation defaults to No, so only an explicit Yes deletes.
            if (MessageBox.Show(owner,
                string.Format(ProductInfo.SqlConnectionRemove, selectedItem.Name),
                owner.Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                try
                {
                    // The row is removed from the local list only after the agent call returns; if
                    // it throws, the list is left as it was.
                    PipeChannels.DeleteJobCredentials(selectedItem.Id);
                    // обновляем инфо
                    var model = DataContext as AppDataModel;
                    model?.JobCredentials.Remove(selectedItem);
                }
                catch (Exception x)
                {
                    ShowExceptionDialog(x);
                }
            }
        }

        private void ShowExceptionDialog(Exception exception)
        {
            var owner = Window.GetWindow(this);

            MessageBox.Show(owner,
                exception.Message,
                owner.Title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }


        private void dashboardnav_Click(object sender, RoutedEventArgs e)
        {
            try { 
            }
            finally
            {
                // The click is always marked handled; the link is opened by the RequestNavigate
                // handler.
                e.Handled = true;
            }
        }

        private void dashboardnav_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // With UseShellExecute set to true the shell opens the URL with its default
                // handler instead of treating it as a program to run.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                
            }
            catch (Exception ex)
            {
                ShowExceptionDialog(ex);

            }
            finally
            {
                // Marking the event handled stops the Hyperlink from navigating on its own, also
                // when opening failed.
                e.Handled = true;
            }
        }
    }
}
