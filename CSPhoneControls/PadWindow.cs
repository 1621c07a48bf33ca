using System;
using System.Windows;
using System.Windows.Interop;

namespace CSPhoneControls
{
    /// <summary>
    /// The dial, drop and monitoring pads are created once and shown again and again.
    /// </summary>
    internal static class PadWindow
    {
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;

        /// <summary>
        /// The user's close (the close box, Alt+F4, the taskbar's Close: all SC_CLOSE) only hides the
        /// window, so it can be shown again. Close() from code still closes it for good.
        /// </summary>
        public static void HideOnUserClose(Window window)
        {
            window.SourceInitialized += (s, e) =>
                HwndSource.FromHwnd(new WindowInteropHelper(window).Handle).AddHook(
                    (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                    {
                        if (msg == WM_SYSCOMMAND && (wParam.ToInt64() & 0xFFF0) == SC_CLOSE)
                        {
                            window.Hide();
                            handled = true;
                        }
                        return IntPtr.Zero;
                    });
        }
    }
}
