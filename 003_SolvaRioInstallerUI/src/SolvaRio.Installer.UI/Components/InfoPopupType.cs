/*
 * Message kinds of InfoPopup; each one selects a text colour there.
 */
namespace SolvaRio.Installer.UI.Components;

public enum InfoPopupType
{
    Success,
    Error,
    Warning
}
