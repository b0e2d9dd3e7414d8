/*
 * Hosts the details view for one app, taking the app item through the AppDetails dependency
 * property so a parent can bind it from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.Views;

/// <summary>
/// Interaction logic for AppDetailsView.xaml
/// </summary>
public partial class AppDetailsView : UserControl
{
    /// <summary>
    /// Registered with no default value, so AppDetails reads null until it is bound or set.
    /// </summary>
    public static readonly DependencyProperty AppDetailsProperty =
        DependencyProperty.Register(
            "AppDetails",
            typeof(AppItemModel),
            typeof(AppDetailsView),
            new FrameworkPropertyMetadata());

    public AppDetailsView()
    {
        InitializeComponent();
    }

    public AppItemModel AppDetails
    {
        get { return (AppItemModel)GetValue(AppDetailsProperty);}
        set { SetValue(AppDetailsProperty, value); }
    }
}
