/*
 * A popup shown while a licence operation runs. It hides itself when a CloseWaitPopupMessage
 * arrives, and its stop button sends StopLicenseOperationMessage and then hides it.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.UI.Models.Messages;

namespace SolvaRio.Installer.UI.Components;

public partial class WaitPopup : UserControl
{
    public WaitPopup()
    {
        InitializeComponent();

        // The weak messenger holds this control only weakly, so the registration does not keep it
        // alive.
        WeakReferenceMessenger.Default.Register<CloseWaitPopupMessage>(this, HandleCloseWaitPopupMessage);
    }

    public string Header
    {
        get => HeaderText.Text;
        set => HeaderText.Text = value;
    }

    private void HandleCloseWaitPopupMessage(object recipient, CloseWaitPopupMessage message)
    {
        Visibility = Visibility.Collapsed;
    }

    private void StopButton_OnClick(object sender, RoutedEventArgs e)
    {
        WeakReferenceMessenger.Default.Send(new StopLicenseOperationMessage());
        Visibility = Visibility.Collapsed;
    }
}
