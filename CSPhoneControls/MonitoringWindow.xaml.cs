/*
 * Shows a monitoring page in a window that is registered with PadWindow.HideOnUserClose and hides
 * itself when the page raises its cancel event. Showing the window starts the fade-in storyboard,
 * and hiding it stops both storyboards.
 */
using CSPhoneSettings;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CSPhoneControls
{
    /// <summary>
    /// Logique d'interaction pour MonitoringWindow.xaml
    /// </summary>
    public partial class MonitoringWindow : Window
    {
        /// <summary>
        /// Both storyboards are loaded in the constructor by FindResource, which throws if a key is
        /// missing, so a constructed window never holds null here.
        /// </summary>
        private Storyboard sbFadeIn;
        private Storyboard sbFadeOut;

        public MonitoringPage MonitoringPage
        {
            get
            {
                return MonitoringView;
            }
        }

        public MonitoringWindow()
        {
            InitializeComponent();
            PadWindow.HideOnUserClose(this);

            // Load the storyboards.
            sbFadeIn = (Storyboard)this.FindResource("FadeIn");
            sbFadeOut = (Storyboard)this.FindResource("FadeOut");
        }

        /// <summary>
        /// Cancel only hides the window, so the same instance can be shown again.
        /// </summary>
        private void MonitoringView_CancelClick(object sender, EventArgs e)
        {
            Hide();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The window has appeared.
            if (IsVisible == true)
            {
                // Fade in.
                sbFadeIn.Begin();
            }
            else // Not visible
            {
                // Stop the animation
                sbFadeIn.Stop();
                // Fade-out is stopped as well, although nothing in this class begins it.
                sbFadeOut.Stop();
            }
        }

        private void FadeIn_Completed(object sender, EventArgs e)
        {
        }

        private void FadeOut_Completed(object sender, EventArgs e)
        {
        }
    }
}
