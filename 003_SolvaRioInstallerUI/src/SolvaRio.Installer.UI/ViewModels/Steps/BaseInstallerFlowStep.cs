/*
 * Base for flow steps. Subclasses supply the caption, view content and navigation checks. This
 * class holds the owning flow, the window used as owner for dialogs, and whether the step appears
 * when modifying an install, which is true by default.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaRio.Installer.UI.Models;

namespace SolvaRio.Installer.UI.ViewModels.Steps;

public abstract class BaseInstallerFlowStep : ObservableObject, IInstallerFlowStep
{
    public abstract string Caption { get; }
    public abstract IInstallerFlowItemContent Content { get; }
    public abstract bool CanStepUp();
    public abstract bool CanStepBack();

    public void RefreshData()
    {
        // An empty property name tells bindings that every property changed, so all computed
        // values are read again.
        OnPropertyChanged(string.Empty);
    }

    public Window OwnerWindow { get; set; }

    public InstallerFlow InstallerFlow { get; set; }

    private bool _showOnModify = true;

    public bool ShowOnModify
    {
        get => _showOnModify;
        set
        {
            _showOnModify = value;
            OnPropertyChanged("ShowOnModify");
        }
    }
}
