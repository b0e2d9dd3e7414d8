/*
 * Message payload carrying only the product code string it concerns, nothing else.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

public class InstallationAppClosedMessage
{
    public string ProductCode { get; set; }
}
