/*
 * Builds the main status line (connected, not connected or offline) from ProductMessages, with the
 * product version embedded unless the converter parameter is false.
 */
using WelviNia.ClientConfig.Model;
using WelviNia.Provider.Business;
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelviNia.ClientConfig.Controls
{
    public class RegistrationStatusToMainTextConverter : IValueConverter
    {
        private readonly object _syncRoot;

        public RegistrationStatusToMainTextConverter()
        {
            _syncRoot = new object();
        }

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            RegistrationStatus status = (RegistrationStatus)value;
            string version;
            // A missing parameter counts as true. A parameter that is given must be a boxed bool,
            // because the cast throws for anything else, a string included.
            if (parameter == null || (bool)parameter)
            {
                // If reading the product version fails, the version is left empty and the status
                // text is still returned.
                try
                {
                    version = AppDataModel.GetProductVersionSimple().ToString();
                }
                catch (Exception)
                {
                    version = string.Empty;
                }
            }
            else
            {
                version = string.Empty;
            }
            switch (status)
            {
                // Loading and the update and remove states count as connected. InProgress counts
                // as not connected, because only Registered and later states are grouped here.
                case RegistrationStatus.Loading:
                case RegistrationStatus.Registered:
                case RegistrationStatus.Updating:
                case RegistrationStatus.UpdateCancelled:
                case RegistrationStatus.UpdateError:
                case RegistrationStatus.Removing:
                    {
                        return ProductMessages.MainTextConnected(version);
                    }
                case RegistrationStatus.Unregistered:
                case RegistrationStatus.InProgress:
                case RegistrationStatus.Cancelled:
                case RegistrationStatus.Error:
                    {
                        return ProductMessages.MainTextNotConnected(version);
                    }
                case RegistrationStatus.NtServiceOffline:
                    {
                        return ProductMessages.MainTextOffline;
                    }
            }
            // Unknown and any unnamed value give an empty string, and ConvertBack always returns
            // Unknown.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return RegistrationStatus.Unknown;
        }
    }
}
