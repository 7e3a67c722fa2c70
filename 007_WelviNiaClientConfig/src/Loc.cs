/*
 * Serves localized UI strings from one shared instance that views bind to. ChangeCulture switches
 * the culture of the calling thread and the default for new threads. It then raises
 * PropertyChanged with an empty name, which WPF treats as a change to every property, so all bound
 * captions are read again. One group of properties passes straight through to ProductInfo. The
 * other group looks up the ResourceManager under the current UI culture and falls back to built-in
 * English text.
 */
using WelviNia.Provider.Resources;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Threading;
using WelviNia.Provider.Business;

namespace WelviNia.ClientConfig
{
    public sealed class Loc : INotifyPropertyChanged
    {
        /// <summary>
        /// Created eagerly with the type; the private constructor leaves this as the only instance.
        /// </summary>
        private static readonly Loc _instance = new Loc();
        /// <summary>
        /// The base name must match the embedded resource name in the assembly that holds
        /// ClientConfigMessages, or no lookup finds anything.
        /// </summary>
        private static readonly ResourceManager _resMgr =
            new ResourceManager("WelviNia.Provider.Resources.ClientConfigMessages", typeof(ClientConfigMessages).Assembly);

        public static Loc Instance => _instance;

        public event PropertyChangedEventHandler? PropertyChanged;

        private Loc() { }

        public void ChangeCulture(string cultureName)
        {
            // An unknown culture name throws here, before any thread or default culture has been
            // changed.
            CultureInfo ci = new CultureInfo(cultureName);
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            // The default cultures apply to threads created afterwards; threads already running
            // keep their own culture.
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        public string AgentNameFieldText => ProductInfo.AgentNameFieldText;
        public string Connected => ProductInfo.Connected;
        public string ServiceName => ProductInfo.ServiceName;
        public string Account => ProductInfo.account;
        public string LoadingCaption => ProductInfo.LoadingCaption;
        public string DisconnectCommandText => ProductInfo.DisconnectCommandText;
        public string ThisComputerNameCaption => ProductInfo.ThisComputerNameCaption;
        public string OkCommandCaption => ProductInfo.OkCommandCaption;
        public string CancelCommandCaption => ProductInfo.CancelCommandCaption;
        public string SqlConnectionsCaption => ProductInfo.SqlConnectionsCaption;
        public string Add => ProductInfo.Add;
        public string DashboardHintText => ProductInfo.DashboardHintText;
        public string GoToSqlBakCommandText => ProductInfo.GoToSqlBakCommandText;
        public string AgentInfoCanCloseCaption => ProductInfo.AgentInfoCanCloseCaption;
        public string JobCredentialsWindowCaption => ProductInfo.JobCredentialsWindowCaption;
        public string SqlServerNameCaption => ProductInfo.SqlServerNameCaption;
        public string WindowsAuthenticationCaption => ProductInfo.WindowsAuthenticationCaption;
        public string SqlServerAuthenticationCaption => ProductInfo.SqlServerAuthenticationCaption;
        public string TestCommandText => ProductInfo.TestCommandText;
        public string SaveAndCloseCommandText => ProductInfo.SaveAndCloseCommandText;
        public string CancelCommandText => ProductInfo.CancelCommandText;
        public string JobCredentialsTestWindowCaption => ProductInfo.JobCredentialsTestWindowCaption;
        public string JobCredentialsTestProcessCaption => ProductInfo.JobCredentialsTestProcessCaption;
        public string UserNameCaption => ProductInfo.UserNameCaption;
        public string PasswordCaption => ProductInfo.PasswordCaption;

        /// <summary>
        /// Reads the UI culture of the calling thread, so values read on the UI thread follow a
        /// ChangeCulture made there. When no resource in that culture's fallback chain holds the
        /// key, GetString returns null and the English fallback is used; for example, a culture
        /// with no DeviceCodeLabel entry yields "Device Code".
        /// </summary>
        private string Res(string key, string fallback)
            => _resMgr.GetString(key, Thread.CurrentThread.CurrentUICulture) ?? fallback;

        public string DeviceCodeLabel => Res("DeviceCodeLabel", "Device Code");
        public string DeviceCodePrefix => Res("DeviceCodePrefix", "Enter this code on ");
        public string DeviceCodeSuffix => Res("DeviceCodeSuffix", " website, Computers page to authorize.");
        public string RequestDeviceCodeButton => Res("RequestDeviceCodeButton", "Get Device Code");
        public string CancelButton => Res("CancelButton", "Cancel");
        public string DeviceCodeRequesting => Res("DeviceCodeRequesting", "Requesting device code...");
        public string DeviceCodeFailed => Res("DeviceCodeFailed", "Failed to get device code.");
        public string DeviceCodeAuthorized => Res("DeviceCodeAuthorized", "Authorized! Registering computer...");
        public string DeviceCodeExpired => Res("DeviceCodeExpired", "Device code expired. Please try again.");
        public string DeviceCodeTimedOut => Res("DeviceCodeTimedOut", "Timed out. Please try again.");
        public string DeviceCodeCancelled => Res("DeviceCodeCancelled", "Cancelled.");
        public string TokenNotFound => Res("TokenNotFound", "JWT token not found. Request a code to reconnect.");
        public string TokenExpired => Res("TokenExpired", "Connection expired. Request a code to reconnect.");
        /// <summary>
        /// Both are composite format strings with one {0} slot; formatting the countdown with 45
        /// gives "Waiting for authorization... (45s remaining)".
        /// </summary>
        public string WaitingForAuthFormat => Res("WaitingForAuthFormat", "Waiting for authorization... ({0} min valid)");
        public string WaitingCountdownFormat => Res("WaitingCountdownFormat", "Waiting for authorization... ({0}s remaining)");
    }
}
