/*
 * Maps an app's state to the details template shown for it, looking each template up by key in the
 * container's resources. Installing, Available, Error and Downloading each have their own key, and
 * Downloading uses the offline-details template. Any other state falls through to the
 * installed-app details. Items that aren't an AppState, or containers that aren't
 * FrameworkElements, yield null.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.Models;

namespace SolvaRio.Installer.UI.TemplateSelectors
{
    public class AppDetailsTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (container is FrameworkElement element && item is AppState state)
            {
                switch (state)
                {
                    case AppState.Installing:
                        return element.FindResource("InstallingAppDetails") as DataTemplate;
                    case AppState.Available:
                        return element.FindResource("AvailableAppDetails") as DataTemplate;
                    case AppState.Error:
                        return element.FindResource("ErrorAppDetails") as DataTemplate;
                    case AppState.Downloading:
                        return element.FindResource("MakeOfflineDetails") as DataTemplate;
                }

                return element.FindResource("InstalledAppDetails") as DataTemplate;
            }

            return null;
        }
    }
}
