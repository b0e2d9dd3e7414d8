/*
 * Picks the hardware-ID template for a license row by checking conditions in order. A Floating
 * license model gets the not-needed template whatever its hardware-ID flag says. Next, a missing
 * hardware ID gets the incorrect-or-empty template, and otherwise the correct one is used.
 * Non-license items get null.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.TemplateSelectors;

internal class LicenseHardwareIdTemplateSelector : DataTemplateSelector
{
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (container is FrameworkElement element)
        {
            if (item is LicenseItemModel licenseItem)
            {
                if (licenseItem.LicenseModel == "Floating")
                {
                    return element.FindResource("UnnecessaryHardwareId") as DataTemplate;
                }

                if (licenseItem.LicenseHardwareIdExists == false)
                {
                    return element.FindResource("IncorrectOrEmptyHardwareId") as DataTemplate;
                }

                return element.FindResource("CorrectHardwareId") as DataTemplate;
            }
        }

        return null;
    }
}
