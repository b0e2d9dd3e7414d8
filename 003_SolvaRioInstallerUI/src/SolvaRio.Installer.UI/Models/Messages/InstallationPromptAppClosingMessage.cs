/*
 * Request message whose receiver replies with a bool; it also carries a product code.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace SolvaRio.Installer.UI.Models.Messages;

public class InstallationPromptAppClosingMessage
    : RequestMessage<bool>
{
    public string ProductCode { get; set; }
}
