// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack), which no package registry serves here.
// Only the members InstallDirectoriesStep calls; the dialog itself is WPF's Microsoft.Win32.OpenFolderDialog
// (or OpenFileDialog when IsFolderPicker is off).
using System.Windows;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs;

public enum CommonFileDialogResult
{
    Ok,
    Cancel
}

public class CommonOpenFileDialog
{
    public string InitialDirectory { get; set; }

    public bool IsFolderPicker { get; set; }

    public string FileName { get; private set; }

    public CommonFileDialogResult ShowDialog(Window ownerWindow)
    {
        if (IsFolderPicker)
        {
            var folderDialog = new OpenFolderDialog { InitialDirectory = InitialDirectory };
            if (folderDialog.ShowDialog(ownerWindow) != true)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileName = folderDialog.FolderName;
            return CommonFileDialogResult.Ok;
        }

        var fileDialog = new OpenFileDialog { InitialDirectory = InitialDirectory };
        if (fileDialog.ShowDialog(ownerWindow) != true)
        {
            return CommonFileDialogResult.Cancel;
        }

        FileName = fileDialog.FileName;
        return CommonFileDialogResult.Ok;
    }
}
