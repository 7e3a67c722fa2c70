using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;
using WelviNia.Tools;
using WelviNia.Defs.Native;

namespace WelviNia.Defs.Communication
{
    [DataContract]
    public class UserCredentials : INotifyPropertyChanged
    {
        public UserCredentials()
        {
        }

        /// <summary>
        /// Assigns the fields directly, so no PropertyChanged events fire during construction.
        /// </summary>
        public UserCredentials(string domain, string userName, string password)
        {
            _domain = domain;
            _userName = userName;
            _password = password;
        }

        private string _domain;
        [DataMember]
        public string Domain
        {
            get => _domain;
            set
            {
                // String != compares ordinally, so only a real change, including to or from null,
                // raises the event.
                if (_domain != value)
                {
                    _domain = value;
                    RaisePropertyChanged("Domain");
                }
            }
        }

        private string _password;
        [DataMember]
        public string Password
        {
            get => _password;
            set
            {
                if (_password != value)
                {
                    _password = value;
                    RaisePropertyChanged("Password");
                }
            }
        }

        /// <summary>
        /// Lacks [DataMember], so DataContractSerializer leaves it out, and setting it raises no
        /// event.
        /// </summary>
        public int? ProcessId { get; set; }
        private string _userName;
        [DataMember]
        public string UserName
        {
            get => _userName;
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    RaisePropertyChanged("UserName");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Extracts user name and domain/computer name from the full user name
        /// </summary>
        /// <param name="fullName">Full user name</param>
        /// <param name="userName">User name</param>
        /// <param name="domain">Domain or computer name</param>
        public static void ExtractUserData(string fullName, out string userName, out string domain)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                userName = string.Empty;
                domain = string.Empty;
            }
            else
            {
                int i = fullName.IndexOf("\\", StringComparison.Ordinal);
                if (i > 0 && i < fullName.Length - 1)
                {
                    userName = fullName.Substring(i + 1);
                    domain = new string(fullName.Take(i).ToArray());
                }
                else
                {
                    // "usr@DOM" gives user "usr" and domain "DOM"; with no usable separator the
                    // whole string becomes the user name and the domain is empty.
                    i = fullName.IndexOf("@", StringComparison.Ordinal);
                    if (i > 0 && i < fullName.Length - 1)
                    {
                        userName = new string(fullName.Take(i).ToArray());
                        domain = fullName.Substring(i + 1);
                    }
                    else
                    {
                        userName = fullName;
                        domain = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// With no domain only the user name is returned, unlike ToString, which falls back to the
        /// machine name.
        /// </summary>
        public string FullUserName()
        {
            var d = Domain;
            if (string.IsNullOrEmpty(d))
                return UserName;
            return string.Format("{0}\\{1}", d, UserName);
        }

        public WindowsImpersonationContextFacade Impersonate()
        {
            // Returns null when no user name is set, so callers must check for null.
            if (string.IsNullOrEmpty(UserName))
                return null;
            return new WindowsImpersonationContextFacade(this);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            var domain = Domain;
            if (string.IsNullOrEmpty(domain))
                domain = Environment.MachineName;
            return string.Format("{0}\\{1}", domain, UserName);
        }
    }
}
