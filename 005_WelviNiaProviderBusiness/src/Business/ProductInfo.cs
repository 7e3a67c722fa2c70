using System.Drawing;

namespace WelviNia.Provider.Business
{
    /// <summary>
    /// The product's names and fixed texts. The config app (007) reads the captions and the two images.
    /// </summary>
    public static class ProductInfo
    {
        public static string ProductName => "WelviNia";
        public static string ServiceName => "WelviNia Cloud";
        /// <summary>The portal users open in a browser; an absolute URI (ProductMessages builds a Uri from it).</summary>
        public static string ServiceUrl => "https://portal.service.example/";
        public static string DatabaseFileName => "WelviNia.db";

        /// <summary>Blank placeholders: the product's artwork is not part of the repository.</summary>
        public static Icon ApplicationIcon => Icon.FromHandle(new Bitmap(32, 32).GetHicon());
        public static Bitmap Logo64 => new Bitmap(64, 64);

        public static string Add => "Add";
        public static string AgentInfoCanCloseCaption => "You can close this window; the agent keeps running as a service.";
        public static string AgentNameFieldText => "Agent name";
        public static string CancelCommandCaption => "Cancel";
        public static string CancelCommandText => "Cancel";
        public static string ComputerEmptyError => "The computer name is empty.";
        public static string ComputerNameInfoMessage => "<TextBlock xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TextWrapping=\"Wrap\">This computer is shown under this name in " + ServiceName + ".</TextBlock>";
        public static string Connected => "Connected";
        public static string DashboardHintText => "Jobs and destinations are set up on the dashboard.";
        public static string DisconnectCommandText => "Disconnect";
        public static string GoToSqlBakCommandText => "Open " + ServiceName;
        public static string JobCredentialsTestProcessCaption => "Testing the connection...";
        public static string JobCredentialsTestWindowCaption => "Connection test";
        public static string JobCredentialsWindowCaption => "SQL Server connection";
        public static string LoadingCaption => "Loading...";
        public static string LoadingStatusDestination => "Loading destinations...";
        /// <summary>{0} product name, {1} service name.</summary>
        public static string NtServiceOfflineMessage2 => "The {0} service is not running, so this computer cannot reach {1}.";
        public static string OkCommandCaption => "OK";
        public static string PasswordCaption => "Password";
        /// <summary>{0} product name.</summary>
        public static string RestartButtonText1 => "Restart {0}";
        public static string SaveAndCloseCommandText => "Save and close";
        /// <summary>{0} connection name.</summary>
        public static string SqlConnectionRemove => "Remove the connection {0}?";
        public static string SqlConnectionsCaption => "SQL Server connections";
        /// <summary>{0} server.</summary>
        public static string SqlConnectionsExists => "A connection to {0} already exists.";
        public static string SqlInstanceDefaultName => "(default instance)";
        public static string SqlServerAuthenticationCaption => "SQL Server authentication";
        public static string SqlServerConnectionCaption => "SQL Server connection";
        public static string SqlServerConnectionTestSuccessMessage => "The connection succeeded.";
        public static string SqlServerNameCaption => "Server name";
        public static string TestCommandText => "Test";
        public static string ThisComputerNameCaption => "This computer";
        public static string UnknownErrorMessage => "An unknown error occurred.";
        public static string UserNameCaption => "User name";
        /// <summary>{0} field caption.</summary>
        public static string ValueCannotBeEmptyError1 => "{0} cannot be empty.";
        public static string WindowsAuthenticationCaption => "Windows authentication";
        public static string account => "Account";
    }
}
