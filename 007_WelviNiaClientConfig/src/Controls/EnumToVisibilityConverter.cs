/*
 * Works like EnumToBoolConverter, but each item names a Visibility, as in
 * "Registered:Collapsed;#Default:Visible". No matching item, no default, or text that will not
 * parse all fall back to Visible.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace WelviNia.ClientConfig.Controls
{
    /// <summary>
    /// The struct constraint limits T to value types such as RegistrationStatus, so casting value
    /// to T throws for null or for another type.
    /// </summary>
    public class EnumToVisibilityConverter<T> : IValueConverter
        where T : struct, IConvertible
    {
        private const string DefaultItemPrefix = "#Default:";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = parameter as string;

            if (!string.IsNullOrEmpty(s))
            {
                string prefix = $"{(T)value}:";
                string[] items = s.Split(';');

                string valueItem = items.FirstOrDefault(x => x.StartsWith(prefix));
                if (string.IsNullOrEmpty(valueItem))
                {
                    string defaultItem = items.FirstOrDefault(x => x.StartsWith(DefaultItemPrefix));
                    if (string.IsNullOrEmpty(defaultItem))
                    {
                        return Visibility.Visible;
                    }
                    if (!Enum.TryParse(defaultItem.Split(':')[1].Trim(), out Visibility result2))
                    {
                        return Visibility.Visible;
                    }
                    return result2;
                }
                // This Enum.TryParse overload is case-sensitive, so "collapsed" fails and gives
                // Visible. A numeric string such as "2" also parses and maps to Collapsed.
                if (!Enum.TryParse(valueItem.Split(':')[1].Trim(), out Visibility result))
                {
                    return Visibility.Visible;
                }
                return result;
            }

            return Visibility.Visible;
        }

        /// <summary>
        /// ConvertBack always returns default(T), whatever the bound control sends back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return default(T);
        }
    }
}
