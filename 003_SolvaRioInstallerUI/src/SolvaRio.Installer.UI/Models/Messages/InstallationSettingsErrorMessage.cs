/*
 * Message payload holding only a single message text string, with nothing else attached.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

public class InstallationSettingsErrorMessage
{
    public string MessageText { get; set; }
}
