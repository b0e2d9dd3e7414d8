using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SolvaRio.Installer.UI.Helpers;

namespace SolvaRio.Installer.UI.Models;

/// <summary>
/// Класс для открытия и закрытия информационных всплывающих окон
/// основываясь на имени (name) их основных контролов - UserControl
/// </summary>
public static class TogglePopupWindow
{
    /// <summary>
    /// Открывает всплывающее окно основываясь на имени (name) его основного контрола - UserControl
    /// </summary>
    /// <param name="name">Имя основного контрола</param>
    /// <param name="parent">Родитель в котором ищется контрол</param>
    /// <param name="delayHideSeconds">Время через которое закрывается окно</param>
    public static async Task Show(string name,
        DependencyObject parent = null,
        double delayHideSeconds = 0)
    {
        // With no parent, the control is searched for under the application's main window.
        ChangeControlVisibility(name, parent, true);

        // Zero keeps the popup open until Hide is called. A negative delay makes Task.Delay throw
        // before the popup is hidden.
        if (delayHideSeconds != 0)
        {
            // When Show is awaited on the UI thread, the code after this resumes there, so Hide
            // changes Visibility on that thread.
            await Task.Delay(TimeSpan.FromSeconds(delayHideSeconds));
            Hide(name, parent);
        }
    }

    /// <summary>
    /// Закрывает всплывающее окно основываясь на имени (name) его основного контрола - UserControl
    /// </summary>
    /// <param name="name">Имя основного контрола</param>
    /// <param name="parent">Родитель в котором ищется контрол</param>
    public static void Hide(string name, DependencyObject parent = null)
    {
        ChangeControlVisibility(name, parent, false);
    }

    /// <summary>
    /// Метод, в котором происходят фактические действия для открытия и закрытия окна
    /// </summary>
    /// <param name="name">Имя основного контрола</param>
    /// <param name="parent">Родитель в котором ищется контрол</param>
    /// <param name="needOpen">Нужно ли открывать/закрывать окно</param>
    private static void ChangeControlVisibility(string name, DependencyObject parent, bool needOpen)
    {
        // Only a UserControl whose name matches is used. Collapsed, rather than Hidden, frees the
        // popup's layout space.
        var popupControl = UIHelper
            .FindVisualChild<UserControl>(parent is null ? Application.Current.MainWindow : parent, name);
        
        popupControl.Visibility = needOpen ? Visibility.Visible : Visibility.Collapsed;
    }
}
