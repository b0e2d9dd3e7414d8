/*
 * One entry of DropDownButtonControl: its text, icon geometry and brush, and the action run on
 * click.
 */
using System;
using System.Windows.Media;

namespace SolvaRio.Installer.UI.Components.DropDownButtonControl;

public class DropDownButtonItem
{
    public string ItemText { get; set; }

    public Geometry ItemGeometry { get; set; }

    public Brush ItemBrush { get; set; }

    public Action ItemAction { get; set; }
}
