/*
 * Bindable view model for one license row. Each setter raises change notifications for its own
 * property and for every value computed from it, so derived text, status and visibility refresh in
 * the UI. The string getters show "-" in place of null.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaRio.Installer.UI.Models;

namespace SolvaRio.Installer.UI.ViewModels;

public class LicenseItemModel : ObservableObject
{
    private string _licenseTitle;
    private DateTime? _licenseExpirationDate;
    private Guid _licenseSerialNumber;
    private bool _licenseHardwareIdExists;
    private string _licenseProducts;
    private string _licenseInfo;
    private string _licenseModel;

    /// <summary>
    /// Recomputed from the expiration date on every read. A date before now is expired, and one
    /// less than 14 days ahead is expiring: 10 days left gives LicenseExpiring and 20 gives
    /// LicenseValid. A null date makes both lifted comparisons false, so it counts as valid.
    /// </summary>
    public LicenseStatus LicenseStatus
    {
        get
        {
            if (LicenseExpirationDate < DateTime.Now)
            {
                return LicenseStatus.LicenseExpired;
            }

            if (LicenseExpirationDate - DateTime.Now < TimeSpan.FromDays(14))
            {
                return LicenseStatus.LicenseExpiring;
            }

            return LicenseStatus.LicenseValid;
        }
    }

    public string LicenseTitle
    {
        get => _licenseTitle;
        set
        {
            _licenseTitle = value;
            OnPropertyChanged("LicenseTitle");
        }
    }

    /// <summary>
    /// A null date is shown as "-".
    /// </summary>
    public string LicenseExpirationDateText => LicenseExpirationDate != null
        ? $"{LicenseExpirationDate:MM/dd/yyyy}"
        : "-";

    public DateTime? LicenseExpirationDate
    {
        get => _licenseExpirationDate;
        set
        {
            _licenseExpirationDate = value;
            // The text and the status are both derived from this date, so their notifications are
            // raised here too.
            OnPropertyChanged("LicenseExpirationDate");
            OnPropertyChanged("LicenseExpirationDateText");
            OnPropertyChanged("LicenseStatus");
        }
    }

    public Guid LicenseSerialNumber
    {
        get => _licenseSerialNumber;
        set
        {
            _licenseSerialNumber = value;
            OnPropertyChanged("LicenseSerialNumber");
        }
    }

    public bool LicenseHardwareIdExists
    {
        get => _licenseHardwareIdExists;
        set
        {
            _licenseHardwareIdExists = value;
            OnPropertyChanged("LicenseHardwareIdExists");
        }
    }

    public string LicenseProducts
    {
        get => _licenseProducts != null ? _licenseProducts : "-";
        set
        {
            _licenseProducts = value;
            OnPropertyChanged("LicenseProducts");
        }
    }

    public string LicenseInfo
    {
        get => _licenseInfo != null ? _licenseInfo : "-";
        set
        {
            _licenseInfo = value;
            OnPropertyChanged("LicenseInfo");
        }
    }

    public string LicenseModel
    {
        get => _licenseModel != null ? _licenseModel : "-";
        set
        {
            _licenseModel = value;
            OnPropertyChanged("LicenseModel");
            // HardwareIdVisibility depends on the model, so it is notified together with it.
            OnPropertyChanged("HardwareIdVisibility");
        }
    }

    /// <summary>
    /// Reads the raw field, so a null model is not "Floating" and keeps the hardware ID visible.
    /// Hidden keeps the layout space reserved.
    /// </summary>
    public Visibility HardwareIdVisibility => _licenseModel != "Floating"
        ? Visibility.Visible
        : Visibility.Hidden;
}
