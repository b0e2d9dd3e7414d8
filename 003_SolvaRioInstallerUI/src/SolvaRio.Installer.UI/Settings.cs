/*
 * Holds the release channel, set during host setup and read by the UI.
 */
namespace SolvaRio.Installer.UI;

public static class Settings
{
    public static string? DefaultChannel { get; set; }
}
