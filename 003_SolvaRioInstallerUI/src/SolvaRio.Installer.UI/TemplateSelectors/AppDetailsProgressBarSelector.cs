/*
 * Picks the progress-bar template for a command stage, looked up by key in the container's
 * resources. The download stage gets the downloading bar and every other stage gets the regular
 * bar. Anything that isn't a CommandStage shown in a FrameworkElement gets null.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.Commands;

namespace SolvaRio.Installer.UI.TemplateSelectors
{
    public class AppDetailsProgressBarSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (container is FrameworkElement element && item is CommandStage stage)
            {
                switch (stage)
                {
                    case CommandStage.Download:
                        return element.FindResource("InstallationDownloadingProgressBar") as DataTemplate;
                    default:
                        return element.FindResource("InstallationRegularProgressBar") as DataTemplate;
                }
            }

            return null;
        }
    }
}
