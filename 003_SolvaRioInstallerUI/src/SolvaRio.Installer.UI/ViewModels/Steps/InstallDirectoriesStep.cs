/*
 * Step for choosing the application and cache directories and showing the required and free space
 * for each. Both paths default to the product's target and cache paths on first read, so the
 * flow's Product must be set by then. Required sizes are pushed in through SetRequiredSpace. Free
 * space is recomputed from the drive holding each path whenever it is read. The select command
 * opens a folder picker and writes the result through the matching setter, which refreshes that
 * directory's free space.
 */
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Views.InstallerFlow.Steps;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace SolvaRio.Installer.UI.ViewModels.Steps;

public partial class InstallDirectoriesStep : BaseInstallerFlowStep, IInstallerFlowDisabledOnModifyStep
{
    private InstallDirectoriesView _content;
    private string _appInstallDirectory;
    private string _cacheInstallDirectory;
    private long _appRequiredSpace;
    private long _cacheRequiredSpace;

    public override string Caption => "Install Directories";

    public override IInstallerFlowItemContent Content =>
        _content ??= new InstallDirectoriesView(this);

    public override bool CanStepUp()
    {
        return true;
    }

    public override bool CanStepBack()
    {
        return true;
    }

    public string AppInstallDirectory
    {
        get
        {
            // The default applies only while the field is null, so once the user sets a path, that
            // choice wins.
            _appInstallDirectory ??= InstallerFlow.Product.TargetPath;
            return _appInstallDirectory;
        }
        set
        {
            _appInstallDirectory = value;
            OnPropertyChanged(nameof(AppInstallDirectory));
            // Free space comes from this path's drive, so it is refreshed together with the path.
            OnPropertyChanged(nameof(AppFreeSpace));
        }
    }

    public string CacheInstallDirectory
    {
        get
        {
            return _cacheInstallDirectory ??= InstallerFlow.Product.CachePath;
        }
        set
        {
            _cacheInstallDirectory = value;
            OnPropertyChanged(nameof(CacheInstallDirectory));
            OnPropertyChanged(nameof(CacheFreeSpace));
        }
    }

    public string AppRequiredSpace => _appRequiredSpace.FormatSize();

    public string CacheRequiredSpace => _cacheRequiredSpace.FormatSize();

    /// <summary>
    /// Both sizes arrive together from outside the step, and their display strings change only
    /// through this call.
    /// </summary>
    internal void SetRequiredSpace(long appRequiredSpace, long cacheRequiredSpace)
    {
        _appRequiredSpace = appRequiredSpace;
        _cacheRequiredSpace = cacheRequiredSpace;

        OnPropertyChanged(nameof(AppRequiredSpace));
        OnPropertyChanged(nameof(CacheRequiredSpace));
    }

    public string AppFreeSpace => GetTotalFreeSpace(AppInstallDirectory);

    public string CacheFreeSpace => GetTotalFreeSpace(CacheInstallDirectory);

    /// <summary>
    /// Source generation exposes this method as SelectInstallDirectoryCommand. The parameter is a
    /// property name, "AppInstallDirectory" or "CacheInstallDirectory", which picks the dialog's
    /// starting folder and the property that receives the choice. Any other name starts at the app
    /// directory and changes nothing.
    /// </summary>
    [RelayCommand]
    public void SelectInstallDirectory(string directoryType)
    {
        var dilogSelector = new CommonOpenFileDialog
        {
            InitialDirectory = directoryType == nameof(CacheInstallDirectory) ? CacheInstallDirectory : AppInstallDirectory,
            IsFolderPicker = true,
        };

        // A cancelled dialog leaves both paths untouched.
        if (dilogSelector.ShowDialog(OwnerWindow) == CommonFileDialogResult.Ok)
        {
            if (directoryType == nameof(AppInstallDirectory))
            {
                AppInstallDirectory = dilogSelector.FileName;
            }

            if (directoryType == nameof(CacheInstallDirectory))
            {
                CacheInstallDirectory = dilogSelector.FileName;
            }
        }
    }

    /// <summary>
    /// Matches the path's root to a drive name without regard to case, so "c:\Apps" matches drive
    /// "C:\". With no match, a null size is passed to FormatSize.
    /// </summary>
    private string GetTotalFreeSpace(string path) => (DriveInfo.GetDrives()
        .FirstOrDefault(x => string.Equals(x.Name, Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase))?.TotalFreeSpace).FormatSize();
}
