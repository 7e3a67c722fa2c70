/*
 * Holds one set of SQL Server credentials for a form: server, user name, password,
 * integrated-security flag and an id. Each property setter raises PropertyChanged only when the
 * value actually changes, and the indexer supplies IDataErrorInfo messages for empty fields.
 * LoadInstance fills a model from the record that PipeChannels.GetJobCredentials returns. The
 * CreateServiceInstance overloads turn the model back into a JobCredentialsInfo, splitting a
 * domain off the user name when integrated security is on.
 */
using WelviNia.Defs.Communication;
using WelviNia.Defs.Job;
using WelviNia.Provider.Business;
using WelviNia.Tools.Encryption;
using System;
using System.ComponentModel;

namespace WelviNia.ClientConfig.Model
{
    internal class CredentialsModel : INotifyPropertyChanged, IDataErrorInfo
    {
        private int _credentialsId;
        private string _userName;
        private string _password;
        private bool _isIntegratedSecurity;
        private string _serverName;

        public AppDataModel AppDataModel { get; private set; }

        /// <summary>
        /// Returning null here means there is no object-level error, so only the per-column
        /// messages from the indexer appear.
        /// </summary>
        public string Error
        {
            get
            {
                return null;
            }
        }

        public int CredentialsId
        {
            get
            {
                return _credentialsId;
            }
            set
            {
                if (_credentialsId != value)
                {
                    _credentialsId = value;
                    RaisePropertyChanged("CredentialsId");
                }
            }
        }

        public bool IsIntegratedSecurity
        {
            get
            {
                return _isIntegratedSecurity;
            }
            set
            {
                if (_isIntegratedSecurity != value)
                {
                    _isIntegratedSecurity = value;
                    RaisePropertyChanged("IsIntegratedSecurity");
                }
            }
        }

        /// <summary>
        /// ServerName gets an error when it is null or empty. Every other column name is checked
        /// against UserName, so "Password" with an empty UserName gets the user-name message.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == "ServerName")
                {
                    if (string.IsNullOrEmpty(ServerName))
                    {
                        return string.Format(ProductInfo.ValueCannotBeEmptyError1, ProductInfo.SqlServerNameCaption);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(UserName))
                    {
                        return string.Format(ProductInfo.ValueCannotBeEmptyError1, ProductInfo.UserNameCaption);
                    }
                }

                // Null tells the binding that the column is valid.
                return null;
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    RaisePropertyChanged("Password");
                }
            }
        }

        public string ServerName
        {
            get
            {
                return _serverName;
            }
            set
            {
                if (_serverName != value)
                {
                    _serverName = value;
                    RaisePropertyChanged("ServerName");
                }
            }
        }

        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    RaisePropertyChanged("UserName");
                }
            }
        }

        /// <summary>
        /// The model starts with null strings, IntegratedSecurity false and CredentialsId 0 until
        /// its properties are set.
        /// </summary>
        public CredentialsModel(AppDataModel appDataModel)
        {
            AppDataModel = appDataModel;
        }

        /// <summary>
        /// Uses the server name alone as the name, which is null while ServerName is unset.
        /// </summary>
        public string GenerateName()
        {
            return ServerName;
        }

        /// <summary>
        /// Takes a password from the caller, runs it through DecryptString and puts the result in
        /// the returned info. The model's own Password is not used in this overload.
        /// </summary>
        public JobCredentialsInfo CreateServiceInstance(string password)
        {
            password = password.DecryptString(true);

            // With integrated security, UserCredentials.ExtractUserData splits UserName into user
            // and domain parts. Otherwise Domain is empty and UserName is copied as it is.
            if (IsIntegratedSecurity)
            {
                string userName, domain;
                UserCredentials.ExtractUserData(UserName, out userName, out domain);

                return new JobCredentialsInfo()
                {
                    Domain = domain,
                    UserName = userName,
                    Password = password,
                    IntegratedSecurity = _isIntegratedSecurity,
                    Server = ServerName,
                    CredentialsId = CredentialsId
                };
            }
            else
            {
                return new JobCredentialsInfo()
                {
                    Domain = string.Empty,
                    UserName = UserName,
                    Password = password,
                    IntegratedSecurity = _isIntegratedSecurity,
                    Server = ServerName,
                    CredentialsId = CredentialsId
                };
            }
        }

        /// <summary>
        /// Uses the stored Password, passing it through DecryptString and then EncryptString, so
        /// the returned info carries the re-encrypted form.
        /// </summary>
        public JobCredentialsInfo CreateServiceInstance()
        {
            if (IsIntegratedSecurity)
            {
                string userName, domain;
                UserCredentials.ExtractUserData(UserName, out userName, out domain);

                return new JobCredentialsInfo()
                {
                    Domain = domain,
                    UserName = userName,
                    Password = Password.DecryptString(true).EncryptString(true, true),
                    IntegratedSecurity = _isIntegratedSecurity,
                    Server = ServerName,
                    CredentialsId = CredentialsId
                };
            }
            else
            {
                return new JobCredentialsInfo()
                {
                    Domain = string.Empty,
                    UserName = UserName,
                    Password = Password.DecryptString(true).EncryptString(true, true),
                    IntegratedSecurity = _isIntegratedSecurity,
                    Server = ServerName,
                    CredentialsId = CredentialsId
                };
            }
        }

        /// <summary>
        /// Fetches the record for id over PipeChannels and throws InvalidOperationException when
        /// none comes back. The initializer runs each setter, but no handler can be subscribed yet,
        /// so no PropertyChanged event reaches a listener. CredentialsId is set to the requested
        /// id, not read from the record.
        /// </summary>
        public static CredentialsModel LoadInstance(AppDataModel AppDataModel, int id)
        {
            JobCredentialsInfo credentialsInfo = PipeChannels.GetJobCredentials(id);

            if (credentialsInfo == null)
            {
                throw new InvalidOperationException("");
            }

            return new CredentialsModel(AppDataModel)
            {
                CredentialsId = id,
                IsIntegratedSecurity = credentialsInfo.IntegratedSecurity,
                UserName = credentialsInfo.UserName,
                Password = credentialsInfo.Password,
                ServerName = credentialsInfo.Server
            };
        }

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed on another thread
        /// between the check and the call cannot cause a null invocation.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
