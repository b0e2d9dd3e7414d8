/*
 * Lifecycle states of an application, from available through installing to error.
 */
namespace SolvaRio.Installer.UI.Models;

public enum AppState
{
    Available,
    Installed,
    UpdateAvailable,
    Installing,
    Downloading,
    Error
}
