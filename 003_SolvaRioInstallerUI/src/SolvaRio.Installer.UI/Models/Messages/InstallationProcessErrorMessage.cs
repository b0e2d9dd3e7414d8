/*
 * Message payload pairing a product code with a message text for the receiver.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

public class InstallationProcessErrorMessage
{ 
    public string ProductCode { get; set; }
    
    public string MessageText { get; set; }
}
