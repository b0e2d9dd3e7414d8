/*
 * Progress of an installation: idle, in progress or completed.
 */
namespace SolvaRio.Installer.UI.Models;

public enum InstallingState
{
    Idle,
    InProgress,
    Completed
}
