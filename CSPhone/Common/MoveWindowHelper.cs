using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CSPhoneLib.Common
{
    /// <summary>
    /// Moves and measures a WPF window in device pixels, the unit of Screen.WorkingArea, through
    /// Win32 GetWindowRect and SetWindowPos on the window's handle.
    /// </summary>
    public static class MoveWindowHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        public static Rectangle RealWindowDimsFromWPF(Window window)
        {
            RECT rect;
            GetWindowRect(new WindowInteropHelper(window).EnsureHandle(), out rect);
            return new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        /// <summary>
        /// Skips the move or the resize that would leave currentDims unchanged.
        /// </summary>
        public static void SetWindowPos(Window window, Rectangle newDims, Rectangle currentDims)
        {
            uint flags = SWP_NOZORDER | SWP_NOACTIVATE;
            if (newDims.Location == currentDims.Location) flags |= SWP_NOMOVE;
            if (newDims.Size == currentDims.Size) flags |= SWP_NOSIZE;
            SetWindowPos(new WindowInteropHelper(window).EnsureHandle(), IntPtr.Zero, newDims.X, newDims.Y, newDims.Width, newDims.Height, flags);
        }
    }
}
