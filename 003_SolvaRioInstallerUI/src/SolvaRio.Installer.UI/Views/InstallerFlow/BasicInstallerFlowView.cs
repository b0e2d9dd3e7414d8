/*
 * Common base for installer step views, which makes them IInstallerFlowItemContent; it adds no
 * behaviour.
 */
using SolvaRio.Installer.UI.Models;
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Views.InstallerFlow
{
    public class BasicInstallerFlowView : UserControl, IInstallerFlowItemContent
    {
        public BasicInstallerFlowView()
        {
        }
    }
}
