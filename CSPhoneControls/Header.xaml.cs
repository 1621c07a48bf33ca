using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CSPhoneControls
{
    /// <summary>
    /// The title bar of a page: its caption, a close button, and a double-click. A window without
    /// a frame is dragged through it: OnMoveWindow gives the new top-left corner of the window (in
    /// screen pixels) while the left button is held, OnEndMoveWindow follows the release.
    /// </summary>
    public partial class Header : UserControl
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(Header), new PropertyMetadata(""));

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public event EventHandler CloseClick;
        public event EventHandler DoubleClick;

        public event Action<Header, System.Drawing.Point> OnMoveWindow;
        public event Action OnEndMoveWindow;

        /// <summary>
        /// The mouse and the window (screen pixels) when the drag started or was last re-based by
        /// MoveWindowAtPosition. The window follows the mouse from there.
        /// </summary>
        public System.Drawing.Point mouseLocation;
        public System.Drawing.Point windowLocation;

        public Header()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-bases a running drag: the window is now at position, under the current mouse.
        /// </summary>
        public void MoveWindowAtPosition(System.Drawing.Point position)
        {
            windowLocation = position;
            mouseLocation = MouseOnScreen();
        }

        private System.Drawing.Point MouseOnScreen()
        {
            Point p = HeaderGrid.PointToScreen(Mouse.GetPosition(HeaderGrid));
            return new System.Drawing.Point((int)p.X, (int)p.Y);
        }

        private void mClose_Click(object sender, RoutedEventArgs e)
        {
            if (CloseClick != null)
                CloseClick(this, e);
        }

        private void HeaderGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if (DoubleClick != null)
                    DoubleClick(this, e);
                return;
            }

            Window window = Window.GetWindow(this);
            if (window != null && OnMoveWindow != null)
            {
                Point origin = window.PointToScreen(new Point(0, 0));
                MoveWindowAtPosition(new System.Drawing.Point((int)origin.X, (int)origin.Y));
                HeaderGrid.CaptureMouse();
            }
        }

        private void HeaderGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (HeaderGrid.IsMouseCaptured && OnMoveWindow != null)
            {
                System.Drawing.Point mouse = MouseOnScreen();
                OnMoveWindow(this, new System.Drawing.Point(windowLocation.X + mouse.X - mouseLocation.X, windowLocation.Y + mouse.Y - mouseLocation.Y));
            }
        }

        private void HeaderGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (HeaderGrid.IsMouseCaptured)
            {
                HeaderGrid.ReleaseMouseCapture();
                if (OnEndMoveWindow != null)
                    OnEndMoveWindow();
            }
        }
    }
}
