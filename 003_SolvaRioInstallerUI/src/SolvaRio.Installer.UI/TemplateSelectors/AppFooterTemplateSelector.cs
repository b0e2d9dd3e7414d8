/*
 * Chooses the footer button template for an app from its state, looking templates up by key in the
 * container's resources. Installing and Downloading share the installing buttons. An Error state
 * is split by the container's DataContext text: "Installing" shows the installation-error buttons
 * and "Available" shows the available-app buttons. Everything else, including Error under any
 * other context, gets the installed buttons.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.Models;

namespace SolvaRio.Installer.UI.TemplateSelectors
{
    public class AppFooterTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (container is FrameworkElement element && item is AppState state)
            {
                switch (state)
                {
                    case AppState.Available:
                        return element.FindResource("AvailableAppsButtons") as DataTemplate;
                    case AppState.Installing or AppState.Downloading:
                        return element.FindResource("InstallingButtons") as DataTemplate;
                    case AppState.Error when element.DataContext.ToString() == "Installing":
                        return element.FindResource("InstallationErrorButtons") as DataTemplate;
                    case AppState.Error when element.DataContext.ToString() == "Available":
                        return element.FindResource("AvailableAppsButtons") as DataTemplate;
                }

                return element.FindResource("InstalledButtons") as DataTemplate;
            }

            return null;
        }
    }
}
