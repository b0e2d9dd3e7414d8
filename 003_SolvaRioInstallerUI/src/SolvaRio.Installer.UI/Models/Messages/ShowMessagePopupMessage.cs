/*
 * Carries a caption, the body text and an observable collection of MessagePopupButton items for a
 * message popup.
 */
using System.Collections.ObjectModel;
using SolvaRio.Installer.UI.Components.MessagePopupControl;

namespace SolvaRio.Installer.UI.Models.Messages;

public class ShowMessagePopupMessage
{
    public string Caption {get;set; }
    public string MessageText { get; set; }
    public ObservableCollection<MessagePopupButton> MessagePopupButtons { get; set; }


}
