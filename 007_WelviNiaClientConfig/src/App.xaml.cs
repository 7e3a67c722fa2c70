using WelviNia.Defs;
using System.Windows;

namespace WelviNia.ClientConfig;

/// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
}
