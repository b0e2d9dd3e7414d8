/*
 * Carries the popup's InfoPopupType together with the message text to show in it.
 */
using SolvaRio.Installer.UI.Components;

namespace SolvaRio.Installer.UI.Models.Messages;

public class ShowInfoPopupMessage
{
    public InfoPopupType InfoPopupType { get; set; }
    public string MessageText { get; set; }
    
}
