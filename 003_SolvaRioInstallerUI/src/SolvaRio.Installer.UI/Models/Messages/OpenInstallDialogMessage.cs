
/*
 * Carries a product code, an InstallerFlowMode value and a channel string together.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

public class OpenInstallDialogMessage
{
    public string ProductCode { get; set; }
    public InstallerFlowMode Mode { get; set; }
    public string Channel { get; set; }
}
