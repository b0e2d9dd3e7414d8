// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack), which no package registry serves here.
// Only the members InstallDirectoriesStep calls (it always picks a folder); the dialog itself is WPF's Microsoft.Win32.OpenFolderDialog.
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
        var folderDialog = new OpenFolderDialog { InitialDirectory = InitialDirectory };
        if (folderDialog.ShowDialog(ownerWindow) != true)
        {
            return CommonFileDialogResult.Cancel;
        }

        FileName = folderDialog.FolderName;
        return CommonFileDialogResult.Ok;
    }
}
