/*
 * Negates bool values in both directions, so Convert and ConvertBack share the same logic and suit
 * two-way bindings. Anything that is not a bool, null included, passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelviNia.ClientConfig.Controls
{
    public class BoolInverterConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool))
            {
                return value;
            }

            return !((bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool))
            {
                return value;
            }

            return !((bool)value);
        }
    }
}
