/*
 * Hosts a list of licenses through the LicensesList dependency property, so a parent can bind an
 * observable collection of license items for this control's XAML to display. It reads null until a
 * value is set.
 */
using SolvaRio.Installer.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Views
{
    /// <summary>
    /// Interaction logic for LicensesView.xaml
    /// </summary>
    public partial class LicensesView : UserControl
    {
        public static readonly DependencyProperty LicensesListProperty = DependencyProperty.Register(
            "LicensesList", typeof(System.Collections.ObjectModel.ObservableCollection<LicenseItemModel>), typeof(LicensesView), new FrameworkPropertyMetadata(null));
        public LicensesView()
        {
            InitializeComponent();
        }

        public System.Collections.ObjectModel.ObservableCollection<LicenseItemModel> LicensesList
        {
            get => (System.Collections.ObjectModel.ObservableCollection<LicenseItemModel>)GetValue(LicensesListProperty);
            set => SetValue(LicensesListProperty, value);
        }
    }
}
