/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Components;

public partial class CircularProgressBar : UserControl
{
    public CircularProgressBar()
    {
        InitializeComponent();
    }
}
