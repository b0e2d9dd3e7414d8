/*
 * Marker interface for installer flow content; it declares no members.
 */
namespace SolvaRio.Installer.UI.Models;

public interface IInstallerFlowItemContent
{
}
