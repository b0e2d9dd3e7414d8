/*
 * First step of a flow, showing the product's title, version, date, description and icon. It
 * allows moving forward but not back. Values are read from the owning flow on every access, so the
 * flow's Product must be set before binding. The view is built once and then reused.
 */
using System.Windows.Media.Imaging;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Views.InstallerFlow.Steps;

namespace SolvaRio.Installer.UI.ViewModels.Steps;

public class AppInfoStep : BaseInstallerFlowStep
{
    private AppInfoView _content;

    public override string Caption => "Description";

    public override IInstallerFlowItemContent Content =>
        _content ??= new AppInfoView(this);

    public override bool CanStepUp()
    {
        return true;
    }

    public override bool CanStepBack()
    {
        return false;
    }

    public string AppName => InstallerFlow.Product.Title;

    public string AppVersion => InstallerFlow.Product.Version;

    public string AppVersionDate => InstallerFlow.Product?.VersionDate.ToString("MM/dd/yyyy");

    public string AppDetails => InstallerFlow.Product.Description;

    public BitmapImage Icon => InstallerFlow.Icon;

    public bool HasIcon => InstallerFlow.Icon != null;
}
