/*
 * View for the install directories step. The overload that takes an InstallDirectoriesStep sets it
 * as DataContext; the parameterless one leaves DataContext to be inherited.
 */
using SolvaRio.Installer.UI.ViewModels.Steps;
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Views.InstallerFlow.Steps
{
    /// <summary>
    /// Interaction logic for InstallDirectoriesView.xaml
    /// </summary>
    public partial class InstallDirectoriesView : BasicInstallerFlowView
    {
        public InstallDirectoriesView()
        {
            InitializeComponent();
        }

        public InstallDirectoriesView(InstallDirectoriesStep viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
        }
    }
}
