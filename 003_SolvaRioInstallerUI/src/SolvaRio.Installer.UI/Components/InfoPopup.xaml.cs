/*
 * A popup that shows one message whose text colour follows its type. Message reads and writes the
 * text block directly, and setting InfoPopupType also recolours that text.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvaRio.Installer.UI.Components;

public partial class InfoPopup : UserControl
{
    private InfoPopupType _infoPopupType;

    public InfoPopup()
    {
        InitializeComponent();
    }

    public string Message
    {
        get => MessageText.Text;
        set => MessageText.Text = value;
    }

    public InfoPopupType InfoPopupType
    {
        get => _infoPopupType;
        set
        {
            _infoPopupType = value;
            // Success and any unlisted value fall through to green.
            MessageText.Foreground = value switch
            {
                InfoPopupType.Error => Brushes.Red,
                InfoPopupType.Warning => Brushes.DarkOrange,
                _ => Brushes.Green
            };
        }
    }
}
