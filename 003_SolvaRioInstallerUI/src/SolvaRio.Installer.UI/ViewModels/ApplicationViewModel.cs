/*
 * Holds the installer window's app lists, licenses, hardware id and portable flag as bindable
 * properties that raise change notifications when they are replaced. Any change inside the
 * installed-apps collection re-raises the ShowInstalledTab notification. That property's getter
 * also switches the main window's "AppsTabs" tab control, so reading it changes the UI.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaRio.Installer.UI.Helpers;

namespace SolvaRio.Installer.UI.ViewModels;

public class ApplicationViewModel: ObservableObject
{
    #region Private vars

    private string _hardwareId;
    private bool _isPortable;
    private ObservableCollection<AppItemModel> _availableApps = new ObservableCollection<AppItemModel>();
    private ObservableCollection<AppItemModel> _installedApps = new ObservableCollection<AppItemModel>();
    private ObservableCollection<LicenseItemModel> _licensesList = new ObservableCollection<LicenseItemModel>();

    #endregion
    
    #region Constructors

    public ApplicationViewModel()
    {
        // Subscribes to the initial collection, so adding or removing installed apps refreshes
        // ShowInstalledTab even before the setter ever replaces the collection.
        InstalledApps.CollectionChanged += InstalledAppsOnCollectionChanged;
    }

    #endregion

    #region Public properties

    public ObservableCollection<AppItemModel> AvailableApps
    {
        get => _availableApps;
        set
        {
            _availableApps = value;
            OnPropertyChanged(nameof(AvailableApps));
        }
    }

    public ObservableCollection<AppItemModel> InstalledApps
    {
        get => _installedApps;
        set
        {
            // Unhooks the old collection before the swap so its later changes stop raising
            // notifications. The new value must not be null, or the next subscription throws.
            _installedApps.CollectionChanged -= InstalledAppsOnCollectionChanged;
            _installedApps = value;
            _installedApps.CollectionChanged += InstalledAppsOnCollectionChanged;
            OnPropertyChanged(nameof(InstalledApps));
        }
    }

    private void InstalledAppsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ShowInstalledTab));
    }

    public ObservableCollection<LicenseItemModel> LicensesList
    {
        get => _licensesList;
        set
        {
            _licensesList = value;
            OnPropertyChanged(nameof(LicensesList));
        }
    }

    public string HardwareId
    {
        get => _hardwareId;
        set
        {
            _hardwareId = value;
            OnPropertyChanged(nameof(HardwareId));
        }
    }

    public bool ShowInstalledTab
    {
        get
        {
            var show = InstalledApps.Any();
            // Needs a tab control named AppsTabs in the main window. With any installed app it
            // selects index 0; with an empty list it selects index 1, the second tab.
            var tabs = UIHelper.FindLogicalChild<TabControl>(Application.Current.MainWindow, "AppsTabs");            
            tabs.SelectedIndex = show ? 0 : 1;
            return show;
        }
        
    }

    public bool IsPortable
    {
        get => _isPortable;
        set
        {
            _isPortable = value;                                    
            OnPropertyChanged(nameof(IsPortable));
        }
    }
    #endregion
}
