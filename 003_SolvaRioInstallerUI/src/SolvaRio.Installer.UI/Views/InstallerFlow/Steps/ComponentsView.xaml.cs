/*
 * View for the components step. The overload that takes a ComponentsStep sets it as DataContext;
 * the parameterless one leaves DataContext to be inherited.
 */
using SolvaRio.Installer.UI.ViewModels.Steps;

namespace SolvaRio.Installer.UI.Views.InstallerFlow.Steps
{
    /// <summary>
    /// Interaction logic for ComponentsView.xaml
    /// </summary>
    public partial class ComponentsView : BasicInstallerFlowView
    {
        public ComponentsView()
        {
            InitializeComponent();
        }

        public ComponentsView(ComponentsStep viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
