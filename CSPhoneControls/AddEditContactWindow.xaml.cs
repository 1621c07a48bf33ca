/*
 * Dialog window that hosts an AddEditContactPage. The page's Save and Cancel events close it with
 * DialogResult true or false, and each time it becomes visible, focus moves into the page's name
 * box.
 */
using System.Windows;

namespace CSPhoneControls
{
    /// <summary>
    /// Interaction logic for AddEditContactWindow.xaml
    /// </summary>
    public partial class AddEditContactWindow : Window
    {
        public AddEditContactPage AddEditContactPage
        {
            get
            {
                return AddEditContactView;
            }
        }

        public AddEditContactWindow()
        {
            InitializeComponent();
        }

        void AddEditContactView_CancelClick(object sender, System.EventArgs e)
        {
            DialogResult = false;
            Close();
        }

        void AddEditContactView_SaveClick(object sender, System.EventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Queued at Input priority so it runs after higher-priority work already queued,
                // such as layout and rendering of the newly shown window.
                Dispatcher.BeginInvoke(new System.Action(() => { AddEditContactView.SetActiveFocus(); }), System.Windows.Threading.DispatcherPriority.Input, null);
            }
        }
    }
}
