/*
 * Describes the credentials a job uses to reach a SQL Server and builds a connection string from
 * them. JobCredential adds a server, an integrated-security flag and an id to the inherited user
 * name and password, raising a change notification only when a value really changes.
 * JobCredentialsInfo adds a timeout, copying and connection-string building.
 * JobCredentialsShortInfo is a summary with no server or password, and JobCredentialsTestResult
 * reports whether a credential test succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using Microsoft.Data.SqlClient;

using WelviNia.Defs.Communication;

namespace WelviNia.Defs.Job
{
    public class JobCredential: UserCredentials
    {
        private string _server;
        private bool _integratedSecurity;
        private int _credentialsId;

        public JobCredential() : base(string.Empty, string.Empty, string.Empty)
        {
        }

        [DataMember]
        public string Server { get { return _server; } set { if (_server != value) { _server = value; RaisePropertyChanged("Server"); } } }
        [DataMember]
        public bool IntegratedSecurity { get { return _integratedSecurity; } set { if (_integratedSecurity != value) { _integratedSecurity = value; RaisePropertyChanged("IntegratedSecurity"); } } }
        [DataMember]
        public int CredentialsId { get { return _credentialsId; } set { if (_credentialsId != value) { _credentialsId = value; RaisePropertyChanged("CredentialsId"); } } }
    }

    public class JobCredentialsInfo : JobCredential, ICloneable
    {
        int? _timeout;

        public JobCredentialsInfo()
        {
        }

        /// <summary>
        /// This setter calls the RaisePropertyChanged declared in this class, so it fires this
        /// class's PropertyChanged event.
        /// </summary>
        public int? Timeout { get { return _timeout; } set { if (_timeout != value) { _timeout = value; RaisePropertyChanged("Timeout"); } } }

        /// <summary>
        /// Fills a new instance through its setters; its events have no subscribers yet, so
        /// listeners on the original hear nothing from the copy.
        /// </summary>
        public object Clone()
        {
            return new JobCredentialsInfo() { IntegratedSecurity = this.IntegratedSecurity, Password = this.Password, Server = this.Server, CredentialsId = this.CredentialsId, Timeout = this.Timeout, UserName = this.UserName };
        }

        /// <summary>
        /// Reads only its argument; a null argument throws on the first statement because Timeout
        /// is read and written there.
        /// </summary>
        public static string CreateConnectionString(JobCredentialsInfo connectionInfo, string initialDatabase, bool asynchronousProcessing = true)
        {
            // A caller that gives no timeout gets the 60-second default, written to its object; a
            // given one stays.
            connectionInfo.Timeout ??= 60;

            bool usesSqlLogin = connectionInfo.IntegratedSecurity && !string.IsNullOrEmpty(connectionInfo.UserName) && !string.IsNullOrEmpty(connectionInfo.Password);
            // With pooling off, each connection opened from this string is a new physical
            // connection that is closed on dispose rather than returned to a pool.
            var connectionString = new SqlConnectionStringBuilder()
            {
                DataSource = connectionInfo.Server,
                IntegratedSecurity = connectionInfo.IntegratedSecurity,
                Pooling = false
            };

            // A null or empty name leaves Initial Catalog out, so the server uses the login's
            // default database.
            if (!string.IsNullOrEmpty(initialDatabase))
                connectionString.InitialCatalog = initialDatabase;

            // Seconds; a Timeout of 15, for example, yields Connect Timeout=15.
            connectionString.ConnectTimeout = connectionInfo.Timeout.HasValue ? connectionInfo.Timeout.GetValueOrDefault() : 60;

            // User ID and Password are written only when integrated security is off; with it on,
            // the current Windows identity signs in and the stored name stays out of the string.
            if (!connectionString.IntegratedSecurity)
            {
                connectionString.UserID = connectionInfo.UserName;
                connectionString.Password = connectionInfo.Password;
            }
            return connectionString.ConnectionString;
        }

        /// <summary>
        /// Reads only its argument, so calling it on one instance with another as argument builds
        /// the other's string.
        /// </summary>
        public string GetConnectionString(JobCredentialsInfo connectionInfo, string initialDatabase, bool asynchronousProcessing = true)
        {
            return CreateConnectionString(connectionInfo, initialDatabase, asynchronousProcessing);
        }

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe on another thread between the
        /// null check and the call cannot lead to a null invocation.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler == null)
                return;

            handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    [DataContract]
    public class JobCredentialsShortInfo : INotifyPropertyChanged
    {
        private int _id;
        private string _name;
        private bool _isIntegratedSecurity;

        [DataMember]
        public int Id { get { return _id; } set { if (_id != value) { _id = value; RaisePropertyChanged("Id"); } } }
        [DataMember]
        public bool IsIntegratedSecurity { get { return _isIntegratedSecurity; } set { if (_isIntegratedSecurity != value) { _isIntegratedSecurity = value; RaisePropertyChanged("IsIntegratedSecurity"); } } }
        [DataMember]
        public string Name { get { return _name; } set { if (_name != value) { _name = value; RaisePropertyChanged("Name"); } } }
    
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [DataContract]
    public class JobCredentialsTestResult
    {
        [DataMember]
        public string ErrorMessage { get; set; }
        [DataMember]
        public bool IsSuccess { get; set; }

        public JobCredentialsTestResult()
        {
        }

        /// <summary>
        /// Example: a failed test with message timeout prints IsSuccess: "False"; ErrorMessage:
        /// "timeout", and a null message prints as empty quotes.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: \"{1}\"; {2}: \"{3}\"", "IsSuccess", IsSuccess, "ErrorMessage", ErrorMessage);
        }
    }
}
