/*
 * Step that lets the user switch automatic updates on or off, starting switched on. It always
 * allows moving in both directions. Its view is created on first access and reused, and the toggle
 * notifies bindings when it is set.
 */
using System.Windows;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Views.InstallerFlow.Steps;

namespace SolvaRio.Installer.UI.ViewModels.Steps;

public class AutoUpdateStep : BaseInstallerFlowStep
{
    private AutoUpdateView _content;
    private bool _enableAutoUpdate;

    public AutoUpdateStep()
    {
        EnableAutoUpdate = true;
    }
    
    public override string Caption => "Auto Update";

    public override IInstallerFlowItemContent Content =>
        _content ??= new AutoUpdateView(this);

    public override bool CanStepUp()
    {
        return true;
    }

    public override bool CanStepBack()
    {
        return true;
    }

    public bool EnableAutoUpdate
    {
        get => _enableAutoUpdate;
        set
        {
            _enableAutoUpdate = value;
            OnPropertyChanged("EnableAutoUpdate");
        }
    }
}
