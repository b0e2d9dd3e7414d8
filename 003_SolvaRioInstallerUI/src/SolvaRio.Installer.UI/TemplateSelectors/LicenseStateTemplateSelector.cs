/*
 * Chooses the overall license-state template from LicenseItemModel.LicenseStatus. Expired and
 * expiring licenses get their own templates, and every other status falls back to the valid one.
 * Items that aren't license rows, or containers that aren't FrameworkElements, get null.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.TemplateSelectors;

public class LicenseStateTemplateSelector : DataTemplateSelector
{
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (container is FrameworkElement element)
        {
            if (item is LicenseItemModel licenseItem)
            {
                switch (licenseItem.LicenseStatus)
                {
                    case LicenseStatus.LicenseExpired:
                        return element.FindResource("ExpiredLicense") as DataTemplate;

                    case LicenseStatus.LicenseExpiring:
                        return element.FindResource("ExpiringLicense") as DataTemplate;
                }

                return element.FindResource("ValidLicense") as DataTemplate;
            }
        }

        return null;
    }
}
