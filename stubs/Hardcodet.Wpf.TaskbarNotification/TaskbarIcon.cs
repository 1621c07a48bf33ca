// Stands in for Hardcodet.Wpf.TaskbarNotification (the WPF NotifyIcon library): only the TaskbarIcon
// members CSPhone's MainWindow and CallPopupBalloon call. The tray icon itself, its context menu,
// custom balloons and balloon events come from H.NotifyIcon.Wpf, which this class derives from.
using System.Windows;
using System.Windows.Markup;
using H.NotifyIcon.Core;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The icon shown by ShowBalloonTip.
    /// </summary>
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// TrayMouseDoubleClick, TrayContextMenuOpen, ContextMenu, ToolTipText, Icon, ShowCustomBalloon,
    /// CloseBalloon, AddBalloonShowingHandler and AddBalloonClosingHandler are H.NotifyIcon's.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>
        /// The tray icon hosting a custom balloon, or null when the element is not in one.
        /// </summary>
        public static new TaskbarIcon GetParentTaskbarIcon(DependencyObject element)
        {
            return H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon(element) as TaskbarIcon;
        }

        /// <summary>
        /// Shows a standard balloon tip (a system notification) with a title and a message.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            NotificationIcon icon;
            switch (symbol)
            {
                case BalloonIcon.Info: icon = NotificationIcon.Info; break;
                case BalloonIcon.Warning: icon = NotificationIcon.Warning; break;
                case BalloonIcon.Error: icon = NotificationIcon.Error; break;
                default: icon = NotificationIcon.None; break;
            }
            ShowNotification(title, message, icon);
        }
    }
}
