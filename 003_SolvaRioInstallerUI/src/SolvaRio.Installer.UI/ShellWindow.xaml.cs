/*
 * Turns messages from the weak-reference messenger into work. Install, update, offline-download,
 * uninstall and license requests become calls on the installer and license controllers, and
 * progress and error messages are written back onto the app entries in the application view model.
 * Popups are filled from message data and shown by name through TogglePopupWindow. One
 * cancellation source field is shared by every cancellable call: it is created before the call,
 * disposed and cleared afterward, and cancelled by either stop message. The app and license lists
 * load after the first render, and closing the window shuts down the application.
 */
using SolvaRio.Installer.UI.Components.AddLicense;
using SolvaRio.Installer.UI.Components;
using SolvaRio.Installer.UI.Components.MessagePopupControl;
using SolvaRio.Installer.UI.Helpers;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Text;

namespace SolvaRio.Installer.UI
{
    public partial class ShellWindow
    {
        /// <summary>
        /// Data context of the window; its InstalledApps and AvailableApps collections are what the
        /// progress and error handlers update, and it also carries the portable flag and the
        /// hardware ID.
        /// </summary>
        private readonly ApplicationViewModel _applicationViewModel;
        /// <summary>
        /// Dialog view model and window used by the open-install-dialog handler; the same window
        /// instance is shown again on each request.
        /// </summary>
        private readonly InstallerFlowViewModel _installerViewModel;
        private readonly InstallerFlowWindow _installerWindow;

        private readonly IController _installerController;
        private readonly ILicenseController _licenseController;

        /// <summary>
        /// Source for the operation now running, or null when none is running. Each cancellable
        /// handler replaces it at start and disposes and clears it in finally, and both stop
        /// handlers cancel whatever it holds.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _inProcess;

        /// <summary>
        /// BlobPath is the offline download location, used both in the download popup text and as
        /// the folder opened in Explorer.
        /// </summary>
        private readonly IOptions<OfflineBlobSourceOptions> _blobSourceOptions;
        /// <summary>
        /// Value read once in the constructor; its installed-products list decides whether the
        /// window counts as portable.
        /// </summary>
        protected readonly LocalConfiguration _localConfiguration;

        public ShellWindow(
            ApplicationViewModel applicationViewModel,
            IController installerController,
            ILicenseController licenseController,
            InstallerFlowViewModel installerViewModel,
            InstallerFlowWindow installerWindow,
            IOptions<OfflineBlobSourceOptions> blobSourceOptions,
            ICurrentUser currentUser,
            IOptionsSnapshot<LocalConfiguration> localConfigurationOptions)
        {
            // Must run before anything else so the named popups and lists exist before any handler
            // can touch them.
            InitializeComponent();

            _applicationViewModel = applicationViewModel;
            _installerViewModel = installerViewModel;
            _installerWindow = installerWindow;
            _installerController = installerController;
            _licenseController = licenseController;
            _blobSourceOptions = blobSourceOptions;
            _localConfiguration = localConfigurationOptions.Value;

            DataContext = _applicationViewModel;

            // Send on this messenger calls the handler synchronously on the sending thread, and
            // the weak registration does not by itself keep the window alive; each message type
            // maps to one handler below.
            WeakReferenceMessenger.Default.Register<InstallationProgressMessage>(this, HandleInstallationProgressMessage);
            WeakReferenceMessenger.Default.Register<InstallationProcessStartedMessage>(this, HandleInstallationProcessStartedMessage);
            WeakReferenceMessenger.Default.Register<InstallationProcessErrorMessage>(this, HandleInstallationErrorMessage);
            WeakReferenceMessenger.Default.Register<OpenInstallDialogMessage>(this, HandleOpenInstallDialogMessage);
            WeakReferenceMessenger.Default.Register<StopInstallationMessage>(this, HandleStopInstallationMessage);
            WeakReferenceMessenger.Default.Register<AddLicenseBySerialNumberMessage>(this, HandleAddLicenseBySerialNumberMessage);
            WeakReferenceMessenger.Default.Register<AddLicenseByFileMessage>(this, HandleAddLicenseByFileMessage);
            WeakReferenceMessenger.Default.Register<RemoveLicenseMessage>(this, HandleRemoveLicenseMessage);
            WeakReferenceMessenger.Default.Register<DownloadButtonClickMessage>(this, HandleDownloadButtonClickMessageAsync);
            WeakReferenceMessenger.Default.Register<AddHardwareIdMessage>(this, HandleAddHardwareIdMessage);
            WeakReferenceMessenger.Default.Register<RenewLicenseMessage>(this, HandleRenewLicenseMessage);
            WeakReferenceMessenger.Default.Register<StopLicenseOperationMessage>(this, HandleStopLicenseOperationMessage);
            WeakReferenceMessenger.Default.Register<ShowMessagePopupMessage>(this, HandleShowMessagePopupMessageAsync);
            WeakReferenceMessenger.Default.Register<ShowInfoPopupMessage>(this, HandleShowInfoWindowMessage);
            WeakReferenceMessenger.Default.Register<ShowWaitPopupMessage>(this, HandleShowWaitPopupMessage);
            WeakReferenceMessenger.Default.Register<OpenDownloadFolderMessage>(this, HandleOpenDownloadFolderMessage);

            // Example: channel "beta", an elevated user and a portable run give "<title> (beta)
            // Administrator/Portable"; channel "primary" adds no suffix.
            Title += Settings.DefaultChannel != "primary" ? " (" + Settings.DefaultChannel + ")" : string.Empty;
            Title += currentUser.IsElevated ? " Administrator" : "";
            Title += CheckPortable() ? "/Portable" : "";
        }

        /// <summary>
        /// Looks up the product entry with code "InstallerUI" and compares its recorded target path
        /// to the running directory, setting IsPortable to the same value it returns. A missing
        /// products list or missing entry counts as portable.
        /// </summary>
        private bool CheckPortable()
        {
            var installerUI = _localConfiguration.InstalledProducts?
                .FirstOrDefault(p => p.Code == "InstallerUI");

            if(installerUI is null)
            {
                _applicationViewModel.IsPortable = true;
                return true;
            }

            // Assumes the entry's Properties holds a "targetPath" key; the value is compared as
            // text.
            string installerUITargetPath = installerUI.Properties["targetPath"].ToString();
            string currentLocation = AppDomain.CurrentDomain.BaseDirectory;

            // String.Compare with no options is culture-aware and case-sensitive, so any
            // difference in the text, including letter case or a trailing separator, gives
            // portable; only an exact match gives installed.
            if(String.Compare(installerUITargetPath, currentLocation) == 0)
            {
                _applicationViewModel.IsPortable = false;
                return false;
            }
            _applicationViewModel.IsPortable = true;
            return true;


        }

        private void HandleOpenDownloadFolderMessage(object recipient, OpenDownloadFolderMessage message)
        {
            // Opens Explorer on the folder holding BlobPath, taken as everything before the last
            // backslash: "D:\Offline\blobs" opens "D:\Offline". BlobPath must contain a backslash,
            // because a -1 from LastIndexOf makes Substring throw.
            Process.Start("explorer.exe", _blobSourceOptions.Value.BlobPath.Substring(0, _blobSourceOptions.Value.BlobPath.LastIndexOf('\\')));
        }

        #region Offline mode
        /// <summary>
        /// The message text is awaited before the popup message is built, so the popup appears only
        /// after the product lookup completes.
        /// </summary>
        private async void HandleDownloadButtonClickMessageAsync(object recipient, DownloadButtonClickMessage message)
        {
            WeakReferenceMessenger.Default.Send(
                   new ShowMessagePopupMessage
                   {
                       Caption = "Prepare offline install",
                       MessagePopupButtons = DownloadMessageButtons(message.ProductCode),
                       MessageText = await GetDownloadMessageTextAsync(message.ProductCode, CancellationToken.None)
                   });
        }

        /// <summary>
        /// Builds two buttons. Confirm sends a MakeOffline start message for the product, which
        /// this window's own start handler receives, and then hides the popup; Cancel only hides
        /// it. Brushes come from application resources, and a key that is not found leaves the
        /// brush null through the as-cast.
        /// </summary>
        public ObservableCollection<MessagePopupButton> DownloadMessageButtons(string productCode)
        {
            var buttons = new List<MessagePopupButton>();

            buttons.Add(new MessagePopupButton()
            {
                ButtonText = "Confirm",
                ButtonForegroundBrush = System.Windows.Media.Brushes.White,
                ButtonBackgroundBrush = (Application.Current.TryFindResource("LightAccentBase")) as System.Windows.Media.Brush,
                ButtonBorderBrush = (Application.Current.TryFindResource("LightAccentBase")) as System.Windows.Media.Brush,
                ButtonAction = new Action(() =>
                {
                    WeakReferenceMessenger.Default.Send(new InstallationProcessStartedMessage { ProductCode = productCode, ProcessType = ProcessType.MakeOffline });
                    TogglePopupWindow.Hide(nameof(MessagePopup));
                })
            });

            buttons.Add(new MessagePopupButton()
            {
                ButtonText = "Cancel",
                ButtonForegroundBrush = (Application.Current.TryFindResource("TextIconsBackgroundPrimary")) as System.Windows.Media.Brush,
                ButtonBackgroundBrush = (Application.Current.TryFindResource("LightControlsSolidPrimary")) as System.Windows.Media.Brush,
                ButtonBorderBrush = (Application.Current.TryFindResource("LightStrokesSecondary")) as System.Windows.Media.Brush,
                ButtonAction = new Action(() =>
                {
                    TogglePopupWindow.Hide(nameof(MessagePopup));
                })
            });

            return new ObservableCollection<MessagePopupButton>(buttons);
        }
        /// <summary>
        /// The text is the download path, a blank line and the required space. Space is the sum of
        /// Length over every blob of the product: blobs of 100 MB and 50 MB give 150 MB, formatted
        /// by FormatSize. A null product gives 0.
        /// </summary>
        private async Task<string> GetDownloadMessageTextAsync(string productCode, CancellationToken ct)
        {
            string blobPath = _blobSourceOptions.Value.BlobPath;

            var result = new StringBuilder();

            result.AppendLine("Download path: ");
            result.AppendLine(blobPath);

            var product = await _installerController.GetProductAsync(productCode, null, null, ct);
            var requiredSpace = product is null ? 0 : product.Blobs.Sum(x => x.Value.Length);

            result.AppendLine();
            result.AppendLine("Required Space: " + DirectoryExt.FormatSize(requiredSpace));

            return result.ToString();
        }
        #endregion

        #region MessageControl
        /// <summary>
        /// All popup messages share the single MessagePopup, so a newer message overwrites caption,
        /// text and buttons before it is shown.
        /// </summary>
        private async void HandleShowMessagePopupMessageAsync(object recipient, ShowMessagePopupMessage message)
        {
            MessagePopup.Caption = message.Caption;
            MessagePopup.Text = message.MessageText;
            MessagePopup.Buttons = message.MessagePopupButtons;

            await TogglePopupWindow.Show(nameof(MessagePopup));
        }

        /// <summary>
        /// Cancels whatever operation currently owns _cts, the same as the installation stop
        /// handler, and does nothing when _cts is null.
        /// </summary>
        private void HandleStopLicenseOperationMessage(object recipient, StopLicenseOperationMessage message)
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// A fresh source lets StopLicenseOperationMessage cancel the renewal; finally disposes and
        /// clears it whether the call succeeds, throws or is cancelled.
        /// </summary>
        private async void HandleRenewLicenseMessage(object recipient, RenewLicenseMessage message)
        {
            try
            {
                _cts = new CancellationTokenSource();
                await _licenseController.RenewAsync(message.SerialNumber, _cts.Token);
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Same pattern as renewal, for attaching the hardware ID to the given serial number.
        /// </summary>
        private async void HandleAddHardwareIdMessage(object recipient, AddHardwareIdMessage message)
        {
            try
            {
                _cts = new CancellationTokenSource();

                await _licenseController.AttachAsync(message.SerialNumber, _cts.Token);
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
            }
        }
          
        private async void HandleShowWaitPopupMessage(object recipient, ShowWaitPopupMessage message)
        {
            // The header is set before showing so the popup opens with the new text.
            WaitPopup.Header = message.Header;
            await TogglePopupWindow.Show(nameof(WaitPopup));
        }

        private async void HandleShowInfoWindowMessage(object recipient, ShowInfoPopupMessage message)
        {
            // The result popup hides itself after 0.75 seconds for success and 5 seconds for
            // errors and warnings; any other type shows nothing.
            switch (message.InfoPopupType)
            {
                case InfoPopupType.Success:
                    ResultMessagePopup.Message = message.MessageText;
                    ResultMessagePopup.InfoPopupType = InfoPopupType.Success;
                    await TogglePopupWindow.Show(nameof(ResultMessagePopup), delayHideSeconds: 0.75);
                    break;
                case InfoPopupType.Error:
                    ResultMessagePopup.Message = message.MessageText;
                    ResultMessagePopup.InfoPopupType = InfoPopupType.Error;
                    await TogglePopupWindow.Show(nameof(ResultMessagePopup), delayHideSeconds: 5);
                    break;
                case InfoPopupType.Warning:
                    ResultMessagePopup.Message = message.MessageText;
                    ResultMessagePopup.InfoPopupType = InfoPopupType.Warning;
                    await TogglePopupWindow.Show(nameof(ResultMessagePopup), delayHideSeconds: 5);
                    break;
            }
        }

        private async void HandleRemoveLicenseMessage(object recipient, RemoveLicenseMessage message)
        {
            // Runs with CancellationToken.None, so neither stop message can cancel a removal; the
            // file-based add below works the same way.
            await _licenseController.RemoveAsync(message.SerialNumber, CancellationToken.None);
        }

        private async void HandleAddLicenseByFileMessage(object recipient, AddLicenseByFileMessage message)
        {
            await _licenseController.AddAsync(message.FileInfo, CancellationToken.None);
        }

        /// <summary>
        /// Adding by serial number uses the shared source, so it can be cancelled by the license
        /// stop message.
        /// </summary>
        private async void HandleAddLicenseBySerialNumberMessage(object recipient, AddLicenseBySerialNumberMessage message)
        {
            try
            {
                _cts = new CancellationTokenSource();

                await _licenseController.AddAsync(message.SerialNumber, _cts.Token);
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
            }
        }
        #endregion

        private async void HandleInstallationProcessStartedMessage(object recipient,
            InstallationProcessStartedMessage message)
        {
            // Install and MakeOffline are cancellable through _cts, while Update and Uninstall run
            // with CancellationToken.None.
            switch (message.ProcessType)
            {
                case ProcessType.Install:
                    {
                        // Selects the first tab of the logical child named "AppsTabs" before the
                        // install begins.
                        var appsTabs = UIHelper.FindLogicalChild<TabControl>(this, "AppsTabs");
                        appsTabs.SelectedIndex = 0;

                        try
                        {
                            _cts = new CancellationTokenSource();

                            await _installerController.InstallAsync(
                                productCode: message.ProductCode,
                                productVersion: null,
                                channel: message.Channel,
                                modules: message.Modules,
                                properties: message.Properties,
                                exePathToStartOnCompleted: null,
                                requiredProduct: null,
                                ct: _cts.Token);
                        }
                        finally
                        {
                            _cts.Dispose();
                            _cts = null;
                        }

                        break;
                    }
                case ProcessType.Update:
                    // The fourth argument is true only when the product being updated is the one
                    // with code "InstallerUI".
                    await _installerController.UpdateAsync(
                        message.ProductCode, null,
                        null, message.ProductCode == "InstallerUI",
                        null, false, false, CancellationToken.None);
                    break;
                // Reached from the Confirm button of the offline-download popup.
                case ProcessType.MakeOffline:
                        try
                        {
                            _cts = new CancellationTokenSource();

                            await _installerController.MakeOfflineAsync(message.ProductCode, null, null, _cts.Token);
                        }
                        finally
                        {
                            _cts.Dispose();
                            _cts = null;
                        }

                    break;
                // Every process type not listed above is treated as an uninstall.
                default:
                    await _installerController.UninstallAsync(
                        message.ProductCode, false, CancellationToken.None);
                    break;
            }
        }

        /// <summary>
        /// Installed apps are searched first, then available apps. For an installed app the
        /// progress state is always stored, and completion moves Installing to Installed, or
        /// Downloading to Installed for MakeOffline. For an available app only MakeOffline progress
        /// is applied, moving Downloading to Available on completion. Unknown product codes are
        /// ignored.
        /// </summary>
        private void HandleInstallationProgressMessage(object recipient, InstallationProgressMessage message)
        {
            var app = _applicationViewModel.InstalledApps.FirstOrDefault(x => x.ProductCode == message.ProductCode);

            if (app is not null)
            {
                if (message.State.ProcessType == ProcessType.MakeOffline)
                {
                    if (app.AppState == AppState.Downloading && message.State.InstallingState == InstallingState.Completed)
                    {
                        app.AppState = AppState.Installed;
                    }
                    app.InstallProcessState = message.State;
                    return;
                }

                // Example: state Installing with Completed becomes Installed; any other
                // combination changes only InstallProcessState.
                if (app.AppState == AppState.Installing && message.State.InstallingState == InstallingState.Completed)
                {
                    app.AppState = AppState.Installed;
                }

                app.InstallProcessState = message.State;
                return;
            }

            app = _applicationViewModel.AvailableApps.FirstOrDefault(x => x.ProductCode == message.ProductCode);

            if (app is not null)
            {
                if(message.State.ProcessType == ProcessType.MakeOffline)
                {
                    if (app.AppState == AppState.Downloading && message.State.InstallingState == InstallingState.Completed)
                    {
                        app.AppState = AppState.Available;
                    }
                    app.InstallProcessState = message.State;
                }
            }
        }

        /// <summary>
        /// Marks the first matching app, installed list first, as Error and rewrites its
        /// description. Example: "Disk full" + NewLine + "Retry" becomes "Error - Disk full Retry".
        /// Unmatched codes are ignored.
        /// </summary>
        private void HandleInstallationErrorMessage(object recipient, InstallationProcessErrorMessage message)
        {
            var app = _applicationViewModel.InstalledApps.FirstOrDefault(x => x.ProductCode == message.ProductCode);

            if (app is not null)
            {
                app.AppState = AppState.Error;
                app.AppDescription = "Error - " + message.MessageText.Replace(Environment.NewLine, " ");
                return;
            }

            app = _applicationViewModel.AvailableApps.FirstOrDefault(x => x.ProductCode == message.ProductCode);

            if (app is not null)
            {
                app.AppState = AppState.Error;
                app.AppDescription = "Error - " + message.MessageText.Replace(Environment.NewLine, " ");
            }
        }

        private async void HandleOpenInstallDialogMessage(object recipient, OpenInstallDialogMessage message)
        {
            // The channel falls back to Settings.DefaultChannel when the message carries none.
            // StartAsync is called before the dialog appears, and ShowDialog then shows the reused
            // window modally, blocking this handler until it closes.
            _installerViewModel.StartAsync(
                message.ProductCode,
                message.Channel ?? Settings.DefaultChannel,
                message.Mode,
                CancellationToken.None);

            _installerWindow.Owner = this;
            _installerWindow.ShowDialog();
        }

        private void HandleStopInstallationMessage(object recipient, StopInstallationMessage message)
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// Loading starts after first render, so the window is already visible with its loading
        /// indicators while the lists load.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            await RefreshAppsListAsync();
        }

        /// <summary>
        /// Both lists show as loading until apps for the default channel, then licenses, have been
        /// fetched; finally clears the flags even if a call throws.
        /// </summary>
        public async Task RefreshAppsListAsync()
        {
            try
            {
                AvailableAppsList.IsLoading = true;
                InstalledAppsList.IsLoading = true;

                await _installerController.ViewAllAsync(Settings.DefaultChannel, CancellationToken.None);
                await _licenseController.ViewAsync(CancellationToken.None);
            }
            finally
            {
                AvailableAppsList.IsLoading = false;
                InstalledAppsList.IsLoading = false;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing this window ends the whole application, including the separate installer
            // window.
            Application.Current.Shutdown();
        }

        #region Account
        /// <summary>
        /// Copies the hardware ID to the clipboard and confirms with a success popup that hides
        /// after 0.75 seconds.
        /// </summary>
        private async void CopyHardwareIdButton_OnClick(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_applicationViewModel.HardwareId);

            ResultMessagePopup.Message = "The Hardware ID have been copied to the clipboard";
            ResultMessagePopup.InfoPopupType = InfoPopupType.Success;
            await TogglePopupWindow.Show(nameof(ResultMessagePopup), delayHideSeconds: 0.75);
        }
        #endregion

        #region Licensing
        private async void AddLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The popup opens empty; its own controls send the add-license messages handled above.
            await TogglePopupWindow.Show(nameof(AddLicensePopup));
        }

        private void OpenDalviViaPassport_OnClick(object sender, RoutedEventArgs e)
        {
            var url = "https://portal.example/";
            // UseShellExecute lets the system open the address in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        #endregion
    }
}
