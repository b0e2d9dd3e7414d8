/*
 * Code-behind that checks a typed serial number and starts the licence request through messages.
 * An invalid entry raises an error info popup and keeps this popup open with its text intact. A
 * valid GUID hides the popup, clears the box, asks for the wait popup and then sends the serial
 * number.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.UI.Models.Messages;

namespace SolvaRio.Installer.UI.Components.AddLicense;

public partial class SerialNumberPopup : UserControl
{
    public SerialNumberPopup()
    {
        InitializeComponent();
    }

    private void AddButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Trim lets surrounding spaces through; any format Guid.TryParse accepts is taken.
        if (!Guid.TryParse(SerialNumberTextBox.Text.Trim(), out var serialNumber))
        {
            WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
            {
                InfoPopupType = InfoPopupType.Error,
                MessageText = "Serial Number is incorrect"
            });
            return;
        }

        Visibility = Visibility.Collapsed;
        SerialNumberTextBox.Text = string.Empty;

        // The wait popup is requested before the licence message is sent, because Send delivers to
        // recipients in call order.
        WeakReferenceMessenger.Default.Send(new ShowWaitPopupMessage { Header = "Add License..." });
        WeakReferenceMessenger.Default.Send(new AddLicenseBySerialNumberMessage { SerialNumber = serialNumber });
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        Visibility = Visibility.Collapsed;
    }
}
