// Stands in for Hardcodet.Wpf.TaskbarNotification (the WPF NotifyIcon library): only the TaskbarIcon
// members CSPhone's MainWindow and CallPopupBalloon call. The tray icon itself, its context menu,
// custom balloons, balloon tips and balloon events are those of an H.NotifyIcon.Wpf TaskbarIcon
// that this element holds (as its child, so it loads, and takes the DataContext, with it).
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using H.NotifyIcon.Core;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The icon shown by ShowBalloonTip.
    /// </summary>
    public enum BalloonIcon
    {
        Info
    }

    public class TaskbarIcon : FrameworkElement
    {
        private readonly H.NotifyIcon.TaskbarIcon icon = new H.NotifyIcon.TaskbarIcon();

        public TaskbarIcon()
        {
            AddLogicalChild(icon);
            AddVisualChild(icon);
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return icon;
        }

        protected override IEnumerator LogicalChildren
        {
            get { return new object[] { icon }.GetEnumerator(); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            icon.Measure(availableSize);
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            icon.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// The ContextMenu set on this element is the tray icon's menu.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ContextMenuProperty)
                icon.ContextMenu = ContextMenu;
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add { icon.TrayMouseDoubleClick += value; }
            remove { icon.TrayMouseDoubleClick -= value; }
        }

        public event RoutedEventHandler TrayContextMenuOpen
        {
            add { icon.TrayContextMenuOpen += value; }
            remove { icon.TrayContextMenuOpen -= value; }
        }

        public string ToolTipText
        {
            get { return icon.ToolTipText; }
            set { icon.ToolTipText = value; }
        }

        public System.Drawing.Icon Icon
        {
            get { return icon.Icon; }
            set { icon.Icon = value; }
        }

        /// <summary>
        /// Shows balloon above the tray icon; it closes itself after timeout milliseconds, if given.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            icon.ShowCustomBalloon(balloon, animation, timeout);
        }

        public void CloseBalloon()
        {
            icon.CloseBalloon();
        }

        /// <summary>
        /// Shows a standard balloon tip (a system notification) with a title, a message and the
        /// H.NotifyIcon symbol of the same name.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            icon.ShowNotification(title, message, (NotificationIcon)Enum.Parse(typeof(NotificationIcon), symbol.ToString()));
        }

        /// <summary>
        /// The tray icon hosting element in a custom balloon, or null when it is not in one.
        /// </summary>
        public static TaskbarIcon GetParentTaskbarIcon(DependencyObject element)
        {
            H.NotifyIcon.TaskbarIcon parent = H.NotifyIcon.TaskbarIcon.GetParentTaskbarIcon(element);
            return parent == null ? null : parent.Parent as TaskbarIcon;
        }

        /// <summary>
        /// Raised on a custom balloon when it is shown.
        /// </summary>
        public static void AddBalloonShowingHandler(DependencyObject element, RoutedEventHandler handler)
        {
            H.NotifyIcon.TaskbarIcon.AddBalloonShowingHandler(element, handler);
        }

        /// <summary>
        /// Raised on a custom balloon when it is closed.
        /// </summary>
        public static void AddBalloonClosingHandler(DependencyObject element, RoutedEventHandler handler)
        {
            H.NotifyIcon.TaskbarIcon.AddBalloonClosingHandler(element, handler);
        }
    }
}
