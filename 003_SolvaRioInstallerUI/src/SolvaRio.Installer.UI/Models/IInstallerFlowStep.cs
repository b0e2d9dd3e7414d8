/*
 * Contract for one installer flow step: caption, content, navigation checks, data refresh, owner
 * window, flow, and visibility on modify.
 */
using System.Windows;

namespace SolvaRio.Installer.UI.Models;

public interface IInstallerFlowStep
{
    string Caption { get; }
    IInstallerFlowItemContent Content { get; }
    bool CanStepUp();
    bool CanStepBack();
    void RefreshData();
    Window OwnerWindow { get; set; }
    InstallerFlow InstallerFlow { get; set; }
    bool ShowOnModify { get; set; }
}
