using System.Windows;

namespace SolvaRio.Installer.UI.Views
{
    /// <summary>
    /// Interaction logic for SplashScreenWindow.xaml
    /// </summary>
    public partial class SplashScreenWindow : Window
    {
        /// <summary>
        /// Content and behaviour come from the XAML.
        /// </summary>
        public SplashScreenWindow()
        {
            InitializeComponent();
        }
    }
}
