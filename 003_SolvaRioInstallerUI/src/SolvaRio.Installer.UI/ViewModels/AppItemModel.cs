/*
 * Holds the display state of one installed or installable app, keyed by a product code fixed at
 * construction. Unset text values read as "-" instead of null. Every setter raises a change
 * notification. Setters whose value feeds a computed flag also notify for that flag: AppState for
 * IsUpdateAvailable, StartFile for StartFileDefined, and Icon for HasIcon. Without those extra
 * notifications, bindings to the flags would keep their old value.
 */
using SolvaRio.Installer.UI.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Windows.Media.Imaging;

namespace SolvaRio.Installer.UI.ViewModels
{
    public class AppItemModel : ObservableObject
    {
        /// <summary>
        /// These fields start as null, so their getters show "-" until a value is assigned.
        /// </summary>
        private string? _appTitle = null;
        private string? _appDescription = null;
        private string? _channel = null;
        private string? _startFile = null;
        private string? _startFileArguments = null;
        private string? _appVersion = null;
        private string? _availableAppVersion = null;
        private BitmapImage? _icon = null;

        private DateTime _installationDate;
        private AppState _appState;
        private AppOfflineInstallerState _offlineInstallerState;
        private InstallProcessState _installProcessState;

        /// <summary>
        /// Set only in the constructor; it is the one value of this item that cannot change later.
        /// </summary>
        public string ProductCode { get; }

        public AppItemModel(string productCode)
        {
            ProductCode = productCode;
        }

        public string AppTitle
        {
            // For example, before any assignment AppTitle reads "-". Assigning null afterwards
            // also brings back "-".
            get => _appTitle ?? "-";
            set { _appTitle = value; OnPropertyChanged(nameof(AppTitle)); }
        }

        public string AppVersion
        {
            get => _appVersion ?? "-";
            set { _appVersion = value; OnPropertyChanged(nameof(AppVersion)); }
        }

        public string AvailableAppVersion
        {
            get => _availableAppVersion ?? "-";
            set { _availableAppVersion = value; OnPropertyChanged(nameof(AvailableAppVersion)); }
        }

        public bool IsUpdateAvailable
        {
            // No backing field; it is recomputed from AppState on each read, which is why the
            // AppState setter notifies for it.
            get => AppState == AppState.UpdateAvailable;
        }

        public string AppDescription
        {
            get => _appDescription ?? "-";
            set { _appDescription = value; OnPropertyChanged(nameof(AppDescription)); }
        }

        public bool ShowMakeOfflineDropdownMenu
        {
            // True for only two offline installer states: IncorrectOrNotExists and Outdated. Any
            // other state hides the menu.
            get => (AppOfflineInstallerState == AppOfflineInstallerState.IncorrectOrNotExists)
                 || (AppOfflineInstallerState == AppOfflineInstallerState.Outdated);
        }

        public AppState AppState
        {
            get => _appState;
            set
            {
                _appState = value;
                OnPropertyChanged(nameof(AppState));
                // IsUpdateAvailable has no setter, so its notification must come from here.
                OnPropertyChanged(nameof(IsUpdateAvailable));
            }
        }

        public AppOfflineInstallerState AppOfflineInstallerState
        {
            get => _offlineInstallerState;
            set
            {
                _offlineInstallerState = value;
                OnPropertyChanged(nameof(AppOfflineInstallerState));
            }
        }

        public string Channel
        {
            get => _channel;
            set { _channel = value; OnPropertyChanged(nameof(Channel)); }
        }

        public DateTime InstallationDate
        {
            get => _installationDate;
            set { _installationDate = value; OnPropertyChanged(nameof(InstallationDate)); }
        }

        public string StartFile
        {
            get => _startFile;
            // Also notifies StartFileDefined, because that flag is computed from StartFile.
            set { _startFile = value; OnPropertyChanged(nameof(StartFile)); OnPropertyChanged(nameof(StartFileDefined)); }
        }

        public string StartFileArguments
        {
            get => _startFileArguments;
            set { _startFileArguments = value; OnPropertyChanged(nameof(StartFileArguments)); }
        }

        public InstallProcessState InstallProcessState
        {
            get => _installProcessState;
            set
            {
                _installProcessState = value;
                OnPropertyChanged(nameof(InstallProcessState));
            }
        }

        public BitmapImage Icon
        {
            get => _icon;
            // Also notifies HasIcon, because that flag is computed from Icon.
            set { _icon = value; OnPropertyChanged(nameof(Icon)); OnPropertyChanged(nameof(HasIcon)); }
        }

        public bool HasIcon
        {
            get => Icon is not null;
        }

        public bool StartFileDefined
        {
            // An empty string counts as undefined, the same as null.
            get => !string.IsNullOrEmpty(StartFile);
        }    
    }
}
