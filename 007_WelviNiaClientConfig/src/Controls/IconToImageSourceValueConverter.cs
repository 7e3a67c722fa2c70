/*
 * Turns a System.Drawing.Icon into a WPF BitmapSource for image bindings. Null or non-Icon input
 * gives null, and ConvertBack always returns null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace WelviNia.ClientConfig.Controls
{
    public class IconToImageSourceValueConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            Icon myIcon = value as Icon;
            if (myIcon == null)
            {
                return null;
            }

            // Int32Rect.Empty takes the whole icon, and FromEmptyOptions keeps the icon's own
            // pixel size.
            return Imaging.CreateBitmapSourceFromHIcon(
                myIcon.Handle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
