/*
 * Shows a message window titled with the application's full-name label and sized from settings. It
 * closes itself once a configured timeout passes, or at once when the message view's cancel is
 * clicked. A one-shot timer drives the automatic close, and its callback posts the close to the
 * window's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CSPhone.Common;
using CSPhoneSettings;

namespace CSPhone
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        System.Threading.Timer timer;

        public string WindowTitle
        {
            get
            {
                return SettingsMain.Label["AppFullName"];
            }
        }

        public CSPhoneControls.ErrorPage ErrorPage
        {
            get
            {
                return this.MessageView;
            }
        }

        public MessageWindow()
        {
            this.InitializeComponent();
            this.Title = WindowTitle;
            this.Width = SettingsContainer.GetSettingInt(SettingType.MESSAGE_WINDOW_WIDTH);
            this.Height = SettingsContainer.GetSettingInt(SettingType.MESSAGE_WINDOW_HEIGHT);
            // The timeout setting is the due time, and an Infinite period makes the timer fire
            // only once.
            timer = new System.Threading.Timer(TimerTick, null, SettingsContainer.GetSettingInt(SettingType.ErrorMessageTimeout, false), System.Threading.Timeout.Infinite);
            if ((Application.Current as PluginApplication) != null)
            {
                // The message is set only when the application is a PluginApplication.
                MessageView.Message = (Application.Current as PluginApplication).Message;
            }
        }

        void TimerTick(object state)
        {
            // Disposes the timer so a late or repeated tick cannot queue a second close.
            timer.Dispose();
            // Timer callbacks run on a thread-pool thread, so Close is queued on the UI
            // dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() => this.Close()), System.Windows.Threading.DispatcherPriority.Input, null);
        }

        private void MessageView_CancelClick(object sender, EventArgs e)
        {
            // Stops the pending automatic close before closing now.
            timer.Dispose();
            this.Close();
        }
    }
}
