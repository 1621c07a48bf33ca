/*
 * Hosts a DialPadPage in a window that hides instead of closing, focuses the number field each
 * time it is shown and clears the number whenever it is hidden.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CSPhoneControls {
    /// <summary>
    /// Interaction logic for DialPadWindow.xaml
    /// </summary>
    public partial class DialPadWindow : Window {
        public DialPadPage DialPadPage {
            get {
                return DialPadView;
            }
        }
        public DialPadWindow() {
            InitializeComponent();
            PadWindow.HideOnUserClose(this);
        }

        private void DialPadView_CancelClick(object sender, EventArgs e) {
            Hide();
        }
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if ((bool)e.NewValue) {
                // Posted at Input priority so focus is set after the window has finished becoming
                // visible.
                this.Dispatcher.BeginInvoke(new Action(() => {
                    DialPadView.SetActiveFocus();
                }), DispatcherPriority.Input, null);
            }
            else {
                // Clearing through the setter also resets the validity flag and notifies bindings.
                DialPadView.PhoneNumber = "";
            }
        }
    }
}
