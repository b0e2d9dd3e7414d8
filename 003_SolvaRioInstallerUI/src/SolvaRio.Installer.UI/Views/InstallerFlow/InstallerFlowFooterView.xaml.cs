/*
 * Code-behind for the installer flow footer; it only loads its XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Views.InstallerFlow
{
    /// <summary>
    /// Interaction logic for InstallerFlowFooterView.xaml
    /// </summary>
    public partial class InstallerFlowFooterView : UserControl
    {
        public InstallerFlowFooterView()
        {
            InitializeComponent();
        }
    }
}
