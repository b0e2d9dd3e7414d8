/*
 * Drives the action buttons for one app: install, open, update, stop, try again, and drop-down
 * menus for download, modify and uninstall. No work runs here; each user action becomes a
 * WeakReferenceMessenger message carrying AppDetails.ProductCode, and the last action started is
 * kept in _tryAgainAction so TryAgain can resend it. Incoming close-prompt and app-closed messages
 * are filtered by product code, so only the footer bound to that app reacts. The close prompt
 * stores the request message so a popup button can reply to it later. Menu and popup button
 * collections are rebuilt from the current AppDetails on every property read.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.UI.Components.DropDownButtonControl;
using SolvaRio.Installer.UI.Components.MessagePopupControl;
using SolvaRio.Installer.UI.Helpers;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.Views;

public partial class AppFooterView : UserControl
{
    /// <summary>
    /// Bound app whose ProductCode filters incoming messages and tags outgoing ones; every handler
    /// and button reads it, so it must be set before any of them run.
    /// </summary>
    public static readonly DependencyProperty AppDetailsProperty =
        DependencyProperty.Register(
            "AppDetails",
            typeof(AppItemModel),
            typeof(AppFooterView),
            new FrameworkPropertyMetadata());

    /// <summary>
    /// Close-prompt request held between showing the popup and the user's answer; the
    /// PromptClosingAppButtons actions reply to whichever message was stored last.
    /// </summary>
    private InstallationPromptAppClosingMessage _message = null!;
    /// <summary>
    /// Last action started from this footer, one of "install", "modify", "uninstall", "update" or
    /// "makeoffline"; TryAgain switches on it and falls to opening the install dialog for any other
    /// value, including the unset starting value.
    /// </summary>
    private string _tryAgainAction = null!;

    public AppFooterView()
    {
        InitializeComponent();

        // The default messenger holds this view only weakly, so registration alone does not keep
        // the control alive; every footer receives each broadcast and filters it by product code.
        WeakReferenceMessenger.Default.Register<InstallationPromptAppClosingMessage>(this, HandleInstallationPromptAppClosingMessage);
        WeakReferenceMessenger.Default.Register<InstallationAppClosedMessage>(this, HandleInstallationAppClosedMessage);
    }

    private void HandleInstallationPromptAppClosingMessage(object recipient, InstallationPromptAppClosingMessage message)
    {
        // Only the footer for the app named in the message shows the prompt, so one message yields
        // one popup even when many footers exist.
        if (message.ProductCode == AppDetails.ProductCode)
        {
            WeakReferenceMessenger.Default.Send(new ShowMessagePopupMessage()
            {
                Caption = @"Close App to continue",
                MessageText = @"In order to perform update or uninstall " + AppDetails.AppTitle 
                                + @" must be closed. Do you want to close it now?",
                MessagePopupButtons = PromptClosingAppButtons
            });

            // Stored after the popup is requested; the answer is given later by the Confirm or
            // Cancel button, not here.
            _message = message;
        }
    }

    private void HandleInstallationAppClosedMessage(object recipient, InstallationAppClosedMessage message)
    {
        // Once the app for this product has closed, the interrupted action is resent as if Try
        // again had been pressed.
        if (message.ProductCode == AppDetails.ProductCode)
        {
            TryAgain();
        }
    }

    public AppItemModel AppDetails
    {
        get { return (AppItemModel)GetValue(AppDetailsProperty); }
        set { SetValue(AppDetailsProperty, value); }
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        // "install" has no case in TryAgain, so a retry reaches the default branch, which opens
        // the install dialog again.
        _tryAgainAction = "install";

        WeakReferenceMessenger.Default.Send(new OpenInstallDialogMessage()
        {
            ProductCode = AppDetails.ProductCode,
            Mode = InstallerFlowMode.Install
        });
    }

    /// <summary>
    /// Each read builds a new collection, a snapshot of AppOfflineInstallerState at that moment.
    /// </summary>
    public ObservableCollection<DropDownButtonItem> InstalledDropDownButtonItems
    {
        get
        {
            return GetInstalledDropDownButtonItems();
        }
    }

    private ObservableCollection<DropDownButtonItem> GetInstalledDropDownButtonItems()
    {
        var observableCollection = new ObservableCollection<DropDownButtonItem>();

        // The label follows the installer state: IncorrectOrNotExists gives "Download", any other
        // state "Update Offline"; both labels run the same DownloadAction.
        var needMakeOfflineItem = new DropDownButtonItem()
        {
            ItemText = AppDetails.AppOfflineInstallerState == AppOfflineInstallerState.IncorrectOrNotExists
                ? "Download"
                : "Update Offline",
            ItemBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as Brush,
            ItemAction = DownloadAction
        };

        var modifyItem = new DropDownButtonItem()
        {
            ItemText = "Modify",
            ItemGeometry = Application.Current.TryFindResource("GearIcon") as Geometry,
            ItemBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as Brush,
            ItemAction = () =>
            {
                // Recorded before sending so a retry reopens the modify dialog with the same
                // product and channel.
                _tryAgainAction = "modify";

                WeakReferenceMessenger.Default.Send(new OpenInstallDialogMessage()
                {
                    ProductCode = AppDetails.ProductCode,
                    Channel = AppDetails.Channel,
                    Mode = InstallerFlowMode.Modify
                });
            }
        };

        var uninstallItem = new DropDownButtonItem()
        {
            ItemText = "Uninstall",
            ItemGeometry = Application.Current.TryFindResource("TrashIcon") as Geometry,
            ItemBrush = Application.Current.TryFindResource("StateNegative") as Brush,
            ItemAction = () =>
            {
                // Choosing Uninstall only asks for confirmation; the uninstall itself is started
                // by the popup's Uninstall button.
                WeakReferenceMessenger.Default.Send(new ShowMessagePopupMessage()
                {
                    Caption = @"Uninstall App",
                    MessageText = @"Are you sure you want to uninstall the "
                                  + AppDetails.AppTitle
                                  + @" app? This action cannot be undone.",
                    MessagePopupButtons = UninstallAppButtons
                });

                // Closes the drop-down list after the choice so it does not stay open behind the
                // confirmation popup.
                var popup = UIHelper.FindVisualChild<Popup>(this, "dropDownButtonList");
                popup.IsOpen = false;
            }
        };

        // Correct or NotSet gives two items, Modify and Uninstall; any other state, such as
        // IncorrectOrNotExists, puts the download item first for three items, e.g. "Download",
        // "Modify", "Uninstall".
        if (AppDetails.AppOfflineInstallerState == AppOfflineInstallerState.Correct
            || AppDetails.AppOfflineInstallerState == AppOfflineInstallerState.NotSet)
        {
            observableCollection.Add(modifyItem);
            observableCollection.Add(uninstallItem);
        }
        else
        {
            observableCollection.Add(needMakeOfflineItem);
            observableCollection.Add(modifyItem);
            observableCollection.Add(uninstallItem);
        }
        
        return observableCollection;
    }

    /// <summary>
    /// Buttons for the uninstall confirmation: Uninstall hides the popup, records the retry action
    /// and starts the uninstall; Cancel only hides it, leaving _tryAgainAction unchanged.
    /// </summary>
    public ObservableCollection<MessagePopupButton> UninstallAppButtons
    {
        get
        {
            var messageBoxButtons = new List<MessagePopupButton>();

            messageBoxButtons.Add(new MessagePopupButton()
            {
                ButtonText = @"Uninstall",
                ButtonForegroundBrush = Brushes.White,
                ButtonBackgroundBrush = Application.Current.TryFindResource("StateNegative") as Brush,
                ButtonBorderBrush = Application.Current.TryFindResource("StateNegative") as Brush,
                ButtonAction = () =>
                {
                    TogglePopupWindow.Hide("MessagePopup");

                    _tryAgainAction = "uninstall";

                    WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage()
                    {
                        ProductCode = AppDetails.ProductCode,
                        ProcessType = ProcessType.Uninstall
                    });
                }
            });

            messageBoxButtons.Add(new MessagePopupButton()
            {
                ButtonText = @"Cancel",
                ButtonForegroundBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as Brush,
                ButtonBackgroundBrush = Application.Current.TryFindResource("LightControlsSolidPrimary") as Brush,
                ButtonBorderBrush = Application.Current.TryFindResource("LightStrokesSecondary") as Brush,
                ButtonAction = () =>
                {
                    TogglePopupWindow.Hide("MessagePopup");
                }
            });

            return new ObservableCollection<MessagePopupButton>(messageBoxButtons);
        }
    }

    /// <summary>
    /// Buttons for the close-app prompt: Confirm replies true and Cancel replies false to the
    /// stored message, and each then hides the popup.
    /// </summary>
    public ObservableCollection<MessagePopupButton> PromptClosingAppButtons
    {
        get
        {
            var messageBoxButtons = new List<MessagePopupButton>();

            messageBoxButtons.Add(new MessagePopupButton()
            {
                ButtonText = @"Confirm",
                ButtonForegroundBrush = Brushes.White,
                ButtonBackgroundBrush = Application.Current.TryFindResource("LightAccentBase") as Brush,
                ButtonBorderBrush = Application.Current.TryFindResource("LightAccentBase") as Brush,
                ButtonAction = () =>
                {
                    _message.Reply(true);
                    TogglePopupWindow.Hide("MessagePopup");
                }
            });

            messageBoxButtons.Add(new MessagePopupButton()
            {
                ButtonText = @"Cancel",
                ButtonForegroundBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as Brush,
                ButtonBackgroundBrush = Application.Current.TryFindResource("LightControlsSolidPrimary") as Brush,
                ButtonBorderBrush = Application.Current.TryFindResource("LightStrokesSecondary") as Brush,
                ButtonAction = () =>
                {
                    _message.Reply(false);
                    TogglePopupWindow.Hide("MessagePopup");
                }
            });

            return new ObservableCollection<MessagePopupButton>(messageBoxButtons);
        }
    }

    private void OpenAppButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a start file; arguments are passed only when non-empty,
        // otherwise the file is started alone.
        if (AppDetails.StartFile != null)
        {
            if (!string.IsNullOrEmpty(AppDetails.StartFileArguments))
            {
                Process.Start(AppDetails.StartFile, AppDetails.StartFileArguments);
            }
            else
            {
                Process.Start(AppDetails.StartFile);
            }
        }
    }

    private void StopInstallingButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The message carries no product code, so it does not name this footer's app.
        WeakReferenceMessenger.Default.Send(new StopInstallationMessage());
    }

    private void TryAgainButton_OnClick(object sender, RoutedEventArgs e)
    {
        TryAgain();
    }

    /// <summary>
    /// Resends the message for the last recorded action with the current product code; update,
    /// uninstall and makeoffline restart the process directly, while modify and any other value
    /// reopen the install dialog.
    /// </summary>
    private void TryAgain()
    {
        switch (_tryAgainAction)
        {
            case "update":
                WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage()
                {
                    ProductCode = AppDetails.ProductCode,
                    ProcessType = ProcessType.Update
                });
                break;
            case "modify":
                WeakReferenceMessenger.Default.Send(new OpenInstallDialogMessage()
                {
                    ProductCode = AppDetails.ProductCode,
                    Channel = AppDetails.Channel,
                    Mode = InstallerFlowMode.Modify
                });
                break;
            case "uninstall":
                WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage()
                {
                    ProductCode = AppDetails.ProductCode,
                    ProcessType = ProcessType.Uninstall
                });
                break;
            case "makeoffline":
                WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage()
                {
                    ProductCode = AppDetails.ProductCode,
                    ProcessType = ProcessType.MakeOffline
                });
                break;
            default:
                WeakReferenceMessenger.Default.Send(new OpenInstallDialogMessage()
                {
                    ProductCode = AppDetails.ProductCode,
                    Channel = AppDetails.Channel,
                    Mode = InstallerFlowMode.Install
                });
                break;
        }
    }

    private void UpdateButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Recorded first so TryAgain resends an update for this product.
        _tryAgainAction = "update";

        WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage()
        {
            ProductCode = AppDetails.ProductCode,
            ProcessType = ProcessType.Update
        });
    }

    /// <summary>
    /// Menu for the general state: a single download item, labelled by the same rule as in
    /// GetInstalledDropDownButtonItems.
    /// </summary>
    public ObservableCollection<DropDownButtonItem> GeneralDropDownButtonItems
    {
        get
        {
            var observableCollection = new List<DropDownButtonItem>();

            observableCollection.Add(new DropDownButtonItem()
            {
                ItemText = AppDetails.AppOfflineInstallerState == AppOfflineInstallerState.IncorrectOrNotExists
                    ? "Download"
                    : "Update Offline",
                ItemBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as Brush,
                ItemAction = DownloadAction
            });

            return new ObservableCollection<DropDownButtonItem>(observableCollection);
        }
    }

    /// <summary>
    /// Shared by both menus: records "makeoffline" for retries, asks for this product's download
    /// and closes the drop-down list. A retry sends a MakeOffline process message rather than
    /// another download click message.
    /// </summary>
    private void DownloadAction()
    {
        _tryAgainAction = "makeoffline";

        WeakReferenceMessenger.Default.Send(new DownloadButtonClickMessage()
        {
            ProductCode = AppDetails.ProductCode
        });

        var popup = UIHelper.FindVisualChild<Popup>(this, "dropDownButtonList");
        popup.IsOpen = false;
    }
}
