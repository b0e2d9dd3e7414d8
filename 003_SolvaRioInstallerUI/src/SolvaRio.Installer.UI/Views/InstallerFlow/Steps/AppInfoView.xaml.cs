/*
 * View for the app info step. The overload that takes an AppInfoStep sets it as DataContext; the
 * parameterless one leaves DataContext to be inherited.
 */
using SolvaRio.Installer.UI.ViewModels.Steps;

namespace SolvaRio.Installer.UI.Views.InstallerFlow.Steps
{
    /// <summary>
    /// Interaction logic for AppInfoView.xaml
    /// </summary>
    public partial class AppInfoView : BasicInstallerFlowView
    {
        public AppInfoView()
        {
            InitializeComponent();
        }

        public AppInfoView(AppInfoStep viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
