/*
 * Hosts the registration view: on load it fills the computer-name hint from XAML markup held in
 * ProductInfo, and it opens the view's hyperlinks in the system's default handler.
 */
using WelviNia.Provider.Business;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;

namespace WelviNia.ClientConfig
{
    /// <summary>
    /// Interaction logic for RegisterControl.xaml
    /// </summary>
    public partial class RegisterControl : UserControl
    {
        public RegisterControl()
        {
            InitializeComponent();
        }

        private static void LoadHintOfComputerName(TextBlock element)
        {
            // Clearing first keeps a repeated Loaded event from adding the hint twice.
            element.Inlines.Clear();

            TextBlock? res = XamlReader.Parse(ProductInfo.ComputerNameInfoMessage) as TextBlock;

            element.Inlines.Add(res);
        }

        private void cn_Loaded(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                LoadHintOfComputerName(sender as TextBlock);
            });
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opening a URL through the shell needs UseShellExecute; Handled stops further
            // handling of the navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
