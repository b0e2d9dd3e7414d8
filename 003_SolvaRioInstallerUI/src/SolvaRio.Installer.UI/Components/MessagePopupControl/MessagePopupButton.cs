/*
 * Data for one MessagePopup button: its label, its foreground, background and border brushes, and
 * the action run on click.
 */
using System;
using System.Windows.Media;

namespace SolvaRio.Installer.UI.Components.MessagePopupControl;

public class MessagePopupButton
{
    public string ButtonText { get; set; }

    public Brush ButtonForegroundBrush { get; set; }

    public Brush ButtonBackgroundBrush { get; set; }

    public Brush ButtonBorderBrush { get; set; }

    public Action ButtonAction { get; set; }
}
