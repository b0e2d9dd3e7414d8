/*
 * View for the auto-update step. The overload that takes an AutoUpdateStep sets it as DataContext;
 * the parameterless one leaves DataContext to be inherited.
 */
using SolvaRio.Installer.UI.ViewModels.Steps;

namespace SolvaRio.Installer.UI.Views.InstallerFlow.Steps
{
    /// <summary>
    /// Interaction logic for AutoUpdateView.xaml
    /// </summary>
    public partial class AutoUpdateView : BasicInstallerFlowView
    {
        public AutoUpdateView()
        {
            InitializeComponent();
        }

        public AutoUpdateView(AutoUpdateStep viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
