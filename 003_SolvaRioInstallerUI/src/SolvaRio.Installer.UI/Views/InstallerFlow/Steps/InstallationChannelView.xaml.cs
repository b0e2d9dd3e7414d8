/*
 * View for the installation channel step. The overload that takes an InstallationChannelStep sets
 * it as DataContext; the parameterless one leaves DataContext to be inherited.
 */
using SolvaRio.Installer.UI.ViewModels.Steps;
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Views.InstallerFlow.Steps
{
    /// <summary>
    /// Interaction logic for InstallationChannelView.xaml
    /// </summary>
    public partial class InstallationChannelView : BasicInstallerFlowView
    {
        public InstallationChannelView()
        {
            InitializeComponent();
        }

        public InstallationChannelView(InstallationChannelStep viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
