/*
 * Chooses how a license's expiration date is drawn, using the item's computed LicenseStatus.
 * Expired and expiring-soon licenses get their own templates, and every other status gets the
 * valid one. Anything that isn't a LicenseItemModel inside a FrameworkElement gets null.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.TemplateSelectors;

public class LicenseDateTemplateSelector : DataTemplateSelector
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
                        return element.FindResource("ExpiredLicenseDate") as DataTemplate;

                    case LicenseStatus.LicenseExpiring:
                        return element.FindResource("ExpiringLicenseDate") as DataTemplate;
                }

                return element.FindResource("ValidLicenseDate") as DataTemplate;
            }
        }

        return null;
    }
}
