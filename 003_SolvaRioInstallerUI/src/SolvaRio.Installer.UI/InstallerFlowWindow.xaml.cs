/*
 * Code-behind for the installer flow window. It binds to its view model and registers itself as
 * that view model's owner window. It shows settings errors received over the weak messenger,
 * routes close requests to the view model, and keeps the tab control on the current step while tab
 * navigation is disabled.
 */
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRio.Installer.UI;

/// <summary>
/// Interaction logic for InstallerFlowWindow.xaml
/// </summary>
public partial class InstallerFlowWindow : Window
{
    private InstallerFlowViewModel _viewModel;

    public InstallerFlowWindow(InstallerFlowViewModel viewModel)
    {
        InitializeComponent();
        this._viewModel = viewModel;
        this._viewModel.OwnerWindow = this;
        this.DataContext = _viewModel;
        WeakReferenceMessenger.Default.Register<InstallationSettingsErrorMessage>(this, HandleInstallationErrorMessage);

        // The channel is appended to the title only when it is not "primary", for example "
        // (beta)".
        this.Title += Settings.DefaultChannel != "primary" ? $" ({Settings.DefaultChannel})" : string.Empty;
    }


    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The close is always cancelled here, and the view model's CloseWindow decides what
        // happens next.
        e.Cancel = true;
        _viewModel.CloseWindow();
    }

    private void HandleInstallationErrorMessage(object recipient, InstallationSettingsErrorMessage message)
    {
        var vm = (InstallerFlowViewModel)this.DataContext;
        vm.ErrorMessage = message.MessageText;
    }

    private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var vm = (InstallerFlowViewModel)this.DataContext;

        // Only selection changes raised by a TabControl itself are checked, since nested selectors
        // bubble the same routed event. A different selection is reset to CurrentStep.
        if (e.OriginalSource is TabControl tabControl && !vm.IsTabNavigationEnabled)
        {
            if (tabControl.SelectedItem != vm.CurrentStep)
            {
                e.Handled = true;
                tabControl.SelectedValue = vm.CurrentStep;
            }
        }
    }
}
