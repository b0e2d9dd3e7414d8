/*
 * A popup with a caption, text and a row of buttons. Each property reads and writes its element
 * directly, and Buttons serves as the list's ItemsSource.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace SolvaRio.Installer.UI.Components.MessagePopupControl;

public partial class MessagePopup : UserControl
{
    public MessagePopup()
    {
        InitializeComponent();
    }

    public string Caption
    {
        get => CaptionText.Text;
        set => CaptionText.Text = value;
    }

    public string Text
    {
        get => MessageText.Text;
        set => MessageText.Text = value;
    }

    public ObservableCollection<MessagePopupButton> Buttons
    {
        get => (ObservableCollection<MessagePopupButton>)ButtonsList.ItemsSource;
        set => ButtonsList.ItemsSource = value;
    }

    /// <summary>
    /// Each button's DataContext is its MessagePopupButton; its action runs only when set, and the
    /// popup is not closed here.
    /// </summary>
    private void Button_OnClick(object sender, RoutedEventArgs e)
    {
        ((MessagePopupButton)((FrameworkElement)sender).DataContext).ButtonAction?.Invoke();
    }
}
