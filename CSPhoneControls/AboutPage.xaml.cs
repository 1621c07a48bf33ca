/*
 * Exposes the About screen's caption, about text and contact email as read-only strings looked up
 * in CSPhoneSettings.SettingsMain.Label on each read. It also exposes a Version string that raises
 * PropertyChanged when set, so bindings refresh. Button handlers pass clicks on to the host
 * through the CancelClick, CheckForUpdates, ReportProblem and ReportLogs events, with this control
 * as sender and the original event args passed through.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CSPhoneControls
{
    /// <summary>
    /// Interaction logic for AboutPage.xaml
    /// </summary>
    public partial class AboutPage : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Recomputed on every get, so a changed label is picked up at the next binding read, but
        /// no change notification is raised for it.
        /// </summary>
        public string Caption
        {
            get
            {
                return " About " + CSPhoneSettings.SettingsMain.Label["AppFullName"];
            }
        }


        public string Report
        {
            get
            {
                return CSPhoneSettings.SettingsMain.Label["TextAbout"];
            }
        }

        public string Email
        {
            get
            {
                return CSPhoneSettings.SettingsMain.Label["Email"];
            }
        }

        /// <summary>
        /// Starts empty until the host assigns a value through the Version setter.
        /// </summary>
        private string _version = "";
        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
                OnPropertyChanged("Version");
            }
        }


        public event EventHandler CancelClick;
        public event EventHandler CheckForUpdates;
        public event EventHandler ReportProblem;
        public event EventHandler ReportLogs;

        public AboutPage()
        {
            InitializeComponent();
        }

        private void mClose_Click(object sender, EventArgs e)
        {
            if (CancelClick != null)
            {
                CancelClick(this, e);
            }
        }

        private void Button_CheckForUpdates(object sender, RoutedEventArgs e)
        {
            if (CheckForUpdates != null)
            {
                CheckForUpdates(this, e);
            }
        }

        private void ReportProblem_Click(object sender, RoutedEventArgs e)
        {
            // The email is put on the clipboard before the event is raised, so it is copied
            // whether or not any handler is attached.
            Clipboard.SetText(Email);

            if (ReportProblem != null)
            {
                ReportProblem(this, e);
            }
        }


        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local first, so a handler detaching between the null
            // check and the call cannot cause a null invocation.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        #endregion

        private void ReportLogs_Click(object sender, RoutedEventArgs e)
        {
            if (ReportLogs != null)
            {
                ReportLogs(this, e);
            }
        }
    }
}
