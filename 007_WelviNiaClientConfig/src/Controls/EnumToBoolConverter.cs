/*
 * Turns an enum value into a bool using a ConverterParameter of semicolon-separated "Name:bool"
 * items, such as "Registered:true;#Default:false". An optional "#Default:bool" item covers values
 * not listed. A missing parameter, a missing item or text that will not parse all give false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace WelviNia.ClientConfig.Controls
{
    public class EnumToBoolConverter<T> : IValueConverter
    {
        private const string DefaultItemPrefix = "#Default:";

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string s = parameter as string;

            if (!string.IsNullOrEmpty(s))
            {
                // The colon in the prefix stops a name from matching a longer one: "Update:" does
                // not match "UpdateError:true". The value must be a boxed T, since unboxing
                // anything else throws.
                string prefix = $"{(T)value}:";
                string[] items = s.Split(';');

                string valueItem = items.FirstOrDefault(x => x.StartsWith(prefix));
                if (string.IsNullOrEmpty(valueItem))
                {
                    string defaultItem = items.FirstOrDefault(x => x.StartsWith(DefaultItemPrefix));
                    if (string.IsNullOrEmpty(defaultItem))
                    {
                        return false;
                    }
                    // Both prefixes end in a colon, so index 1 always exists. A bare "#Default:"
                    // gives an empty part, which TryParse rejects, so the result is false.
                    if (!bool.TryParse(defaultItem.Split(':')[1].Trim(), out bool result2))
                    {
                        return false;
                    }
                    return result2;
                }
                if (!bool.TryParse(valueItem.Split(':')[1].Trim(), out bool result))
                {
                    return false;
                }
                return result;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return default(T);
        }
    }
}
