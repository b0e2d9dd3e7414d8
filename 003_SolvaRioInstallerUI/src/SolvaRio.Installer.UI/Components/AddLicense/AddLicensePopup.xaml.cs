/*
 * Code-behind for the popup that offers two ways to add a licence. Cancel and the serial-number
 * button hide it at once, and the serial-number button then opens SerialNumberPopup through
 * TogglePopupWindow. The file button hides it only after a file is chosen, then broadcasts an
 * AddLicenseByFileMessage to whichever recipient is registered.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;

namespace SolvaRio.Installer.UI.Components.AddLicense;

public partial class AddLicensePopup : UserControl
{
    public AddLicensePopup()
    {
        InitializeComponent();
    }

    private async void SerialNumberButton_OnClick(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
        await TogglePopupWindow.Show(nameof(SerialNumberPopup));
    }

    private void FileButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "License (*.json)|*.json|All files (*.*)|*.*"
        };

        // ShowDialog returns bool?, so both cancel (false) and null count as no selection and
        // leave the popup visible.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            Visibility = Visibility.Collapsed;
            WeakReferenceMessenger.Default.Send(new AddLicenseByFileMessage { FileInfo = new FileInfo(dialog.FileName) });
        }
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
    }
}
