/*
 * Shows the SQL Server name "." (local-instance shorthand) as ProductInfo.SqlInstanceDefaultName.
 * Other strings pass through, and non-strings become null.
 */
using WelviNia.Provider.Business;
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelviNia.ClientConfig.Controls
{
    public class SqlInstanceNameValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string serverName = value as string;

            if (serverName == ".")
            {
                return ProductInfo.SqlInstanceDefaultName;
            }

            return serverName;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack passes the text back unchanged, so the display name is never turned back
            // into ".".
            return value;
        }
    }
}
