/*
 * The two modes of the installer flow: Install and Modify.
 */
namespace SolvaRio.Installer.UI.Models;

public enum InstallerFlowMode
{
    Install,
    Modify
}
