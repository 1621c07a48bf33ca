using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NLog;

namespace CSPhoneControls
{
    /// <summary>
    /// A message: Message, then Message2 as a link (a web address), then Message3.
    /// </summary>
    public partial class ErrorPage : UserControl, INotifyPropertyChanged
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public event EventHandler CancelClick;
        public event PropertyChangedEventHandler PropertyChanged;

        public ErrorPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read from the labels on every get; no change notification is ever raised for it.
        /// </summary>
        public string Caption
        {
            get { return CSPhoneSettings.SettingsMain.Label["AppFullName"]; }
        }

        /// <summary>
        /// All three messages start as empty strings, not null.
        /// </summary>
        private string _message = "";
        public string Message
        {
            get { return _message; }
            // Every set raises Message, even when the value is unchanged.
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        private string _message2 = "";
        public string Message2
        {
            get { return _message2; }
            set
            {
                _message2 = value;
                OnPropertyChanged("Message2");
            }
        }

        private string _message3 = "";
        public string Message3
        {
            get { return _message3; }
            set
            {
                _message3 = value;
                OnPropertyChanged("Message3");
            }
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private void mClose_Click(object sender, EventArgs e)
        {
            if (CancelClick != null)
            {
                CancelClick(this, e);
            }
        }

        private void Message2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Process.Start on a string hands it to the shell's default handler, so a web
                // address opens in the browser. Any failure is only logged.
                Process.Start(Message2);
            }
            catch (Exception ex)
            {
                logger.Warn("Cannot open <" + Message2 + ">: " + ex.Message);
            }
        }
    }
}
