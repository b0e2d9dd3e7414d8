/*
 * Converts booleans to Visibility by giving the BooleanConverter base Visible and Collapsed as its
 * two outcomes.
 */
using System.Windows;

namespace SolvaRio.Installer.UI.Converters;

public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
{
    public BooleanToVisibilityConverter(): base(Visibility.Visible, Visibility.Collapsed)
    {
    }
}
