/*
 * Hosts the details view for one license, taking the license item through the LicenseDetails
 * dependency property so XAML can bind it.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.Views;

/// <summary>
/// Interaction logic for LicenseDetailsView.xaml
/// </summary>
public partial class LicenseDetailsView : UserControl
{
    /// <summary>
    /// With no default in its metadata, LicenseDetails reads null until bound or set.
    /// </summary>
    public static readonly DependencyProperty LicenseDetailsProperty =
        DependencyProperty.Register(
            "LicenseDetails",
            typeof(LicenseItemModel),
            typeof(LicenseDetailsView),
            new FrameworkPropertyMetadata());
    
    public LicenseDetailsView()
    {
        InitializeComponent();
    }

    public LicenseItemModel LicenseDetails
    {
        get { return (LicenseItemModel)GetValue(LicenseDetailsProperty); }
        set { SetValue(LicenseDetailsProperty, value); }
    }
}
