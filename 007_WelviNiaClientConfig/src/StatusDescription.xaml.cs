using System.Windows.Controls;

namespace WelviNia.ClientConfig
{
    /// <summary>
    /// Interaction logic for StatusDescription.xaml
    /// </summary>
    public partial class StatusDescription : UserControl
    {
        /// <summary>
        /// Markup-only control; the constructor just loads its XAML.
        /// </summary>
        public StatusDescription()
        {
            InitializeComponent();
        }
    }
}
