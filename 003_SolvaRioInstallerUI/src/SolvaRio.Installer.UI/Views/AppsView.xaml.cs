/*
 * Shows a list of apps and a loading flag, both exposed as dependency properties so a parent can
 * bind them; beyond the wrappers over GetValue and SetValue the control holds no logic.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.Views;

/// <summary>
/// Interaction logic for AppsView.xaml
/// </summary>
public partial class AppsView : UserControl
{
    /// <summary>
    /// With no default given, AppsList is null until bound or set.
    /// </summary>
    public static readonly DependencyProperty AppsListProperty =
        DependencyProperty.Register(
            "AppsList",
            typeof(ObservableCollection<AppItemModel>),
            typeof(AppsView),
            new FrameworkPropertyMetadata());

    /// <summary>
    /// Reads false until set, the default for a bool dependency property whose metadata gives no
    /// value.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(
            "IsLoading",
            typeof(bool),
            typeof(AppsView),
            new FrameworkPropertyMetadata());

    public AppsView()
    {
        InitializeComponent();
    }

    public ObservableCollection<AppItemModel> AppsList
    {
        get { return (ObservableCollection<AppItemModel>)GetValue(AppsListProperty); }
        set { SetValue(AppsListProperty, value); }
    }

    public bool IsLoading
    {
        get { return (bool)GetValue(IsLoadingProperty); }
        set { SetValue(IsLoadingProperty, value); }
    }
}
