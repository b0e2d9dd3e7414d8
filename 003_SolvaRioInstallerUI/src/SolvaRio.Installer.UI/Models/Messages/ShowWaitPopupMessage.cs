/*
 * Message payload holding a single header string, with nothing else attached.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

public class ShowWaitPopupMessage
{
    public string Header { get; set; }
}
