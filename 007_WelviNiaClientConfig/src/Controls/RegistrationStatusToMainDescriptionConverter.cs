/*
 * Maps a RegistrationStatus to the main description text from ProductMessages, with one message
 * for each status or group of statuses. In a designer it returns the status name instead. Unknown,
 * or any value without a case, gives an empty string, and ConvertBack always returns Unknown.
 */
using WelviNia.ClientConfig.Model;
using WelviNia.Provider.Business;
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelviNia.ClientConfig.Controls
{
    public class RegistrationStatusToMainDescriptionConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast needs a RegistrationStatus: null throws NullReferenceException and
            // any other type throws InvalidCastException.
            RegistrationStatus status = (RegistrationStatus)value;

            // Only outside a designer are ProductMessages texts used. In a designer the else
            // branch shows the raw name, for example "InProgress".
            if (!DesignTools.IsInDesign)
            {
                switch (status)
                {
                    case RegistrationStatus.Loading:
                        {
                            return ProductMessages.MainDescriptionLoading;
                        }
                    // Unregistered, Error and Cancelled share the welcome text, so a failed or
                    // cancelled registration shows the same description as a fresh start.
                    case RegistrationStatus.Unregistered:
                    case RegistrationStatus.Error:
                    case RegistrationStatus.Cancelled:
                        {
                            return ProductMessages.MainDescriptionWelcome;
                        }
                    case RegistrationStatus.InProgress:
                        {
                            return ProductMessages.MainDescriptionProgress;
                        }
                    case RegistrationStatus.Registered:
                        {
                            return ProductMessages.MainDescriptionRegistered;
                        }
                    case RegistrationStatus.Updating:
                        {
                            return ProductMessages.MainDescriptionUpdating;
                        }
                    case RegistrationStatus.UpdateCancelled:
                        {
                            return ProductMessages.MainDescriptionUpdateCancelled;
                        }
                    case RegistrationStatus.UpdateError:
                        {
                            return ProductMessages.MainDescriptionUpdateError;
                        }
                    case RegistrationStatus.Removing:
                        {
                            return ProductMessages.MainDescriptionRemoving;
                        }
                    case RegistrationStatus.NtServiceOffline:
                        {
                            return ProductMessages.MainDescriptionNtServiceOffline;
                        }
                }
            }
            else
            {
                return status.ToString();
            }

            // Reached for Unknown and for any number outside the named members, since the switch
            // has no case for them.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return RegistrationStatus.Unknown;
        }
    }
}
