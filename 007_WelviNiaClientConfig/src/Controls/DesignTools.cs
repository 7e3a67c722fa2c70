/*
 * Reports whether code runs inside a XAML designer by reading IsInDesignMode on a fresh
 * DependencyObject, so no visual element is needed.
 */
using System.ComponentModel;
using System.Windows;

namespace WelviNia.ClientConfig.Controls
{
    internal static class DesignTools
    {
        public static bool IsInDesign
        {
            get
            {
                return DesignerProperties.GetIsInDesignMode(new DependencyObject());
            }
        }
    }
}
