/*
 * Hosts a DropPage in a window that hides instead of closing, asks the page to take focus when
 * shown, and empties its text when hidden.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CSPhoneControls {
    /// <summary>
    /// Interaction logic for DropWindow.xaml
    /// </summary>
    public partial class DropWindow : Window {
        public DropPage DropPage {
            get {
                return DropView;
            }
        }
        public DropWindow() {
            InitializeComponent();
            PadWindow.HideOnUserClose(this);
        }
        private void DropView_CancelClick(object sender, EventArgs e) {
            Hide();
        }
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if ((bool)e.NewValue) {
                // Posted at Input priority so it runs after the window has become visible.
                this.Dispatcher.BeginInvoke(new Action(() => {
                    DropView.SetActiveFocus();
                }), DispatcherPriority.Input, null);
            }
            else {
                // Empties the text box, so the next drop starts from a blank document.
                DropView.SetText("");
            }
        }
    }
}
