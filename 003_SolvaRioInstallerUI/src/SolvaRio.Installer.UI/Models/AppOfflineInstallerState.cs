/*
 * Possible states of an application's offline installer, starting at NotSet.
 */
namespace SolvaRio.Installer.UI.Models;

public enum AppOfflineInstallerState
{
    NotSet,
    Correct,
    Outdated,
    IncorrectOrNotExists,
    DownloadBlocked
}
