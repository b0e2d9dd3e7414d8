/*
 * A button that opens a popup list of actions held in the Items dependency property. Each click
 * refreshes the binding, reassigns the list and opens the popup. Clicking an entry closes the
 * popup before running that entry's ItemAction.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Components.DropDownButtonControl;

public partial class DropDownButtonControl : UserControl
{
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(
            "Items",
            typeof(ObservableCollection<DropDownButtonItem>),
            typeof(DropDownButtonControl),
            new FrameworkPropertyMetadata());

    public DropDownButtonControl()
    {
        InitializeComponent();
    }

    public ObservableCollection<DropDownButtonItem> Items
    {
        get { return (ObservableCollection<DropDownButtonItem>)GetValue(ItemsProperty); }
        set { SetValue(ItemsProperty, value); }
    }

    private void DropDownButton_OnClick(object sender, RoutedEventArgs e)
    {
        // пункты меню строятся владельцем по текущему состоянию, поэтому читаются заново при каждом открытии
        GetBindingExpression(ItemsProperty)?.UpdateTarget();
        // Reassigning ItemsSource makes the list show the collection just refreshed, even when
        // Items now points to a different instance.
        ItemsList.ItemsSource = Items;
        dropDownButtonList.IsOpen = true;
    }

    private void Item_OnClick(object sender, RoutedEventArgs e)
    {
        // Closing comes first, so the popup is already shut even if ItemAction throws.
        dropDownButtonList.IsOpen = false;
        ((DropDownButtonItem)((FrameworkElement)sender).DataContext).ItemAction?.Invoke();
    }
}
