using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CSPhoneControls
{
    /// <summary>
    /// The login page: phone number (DID), PIN and Remember Me, with the state of the connection
    /// to the server. Each button only raises its event; the window does the work.
    /// </summary>
    public partial class LoginPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Each event is raised with the page as sender and the original event args.
        /// </summary>
        public event EventHandler CancelClick;
        public event EventHandler AboutClick;
        public event EventHandler OptionsClick;
        public event EventHandler TryAgainClick;
        public event EventHandler LoginClick;
        public event EventHandler LogoClick;
        public event EventHandler HeaderDoubleClick;
        public event PropertyChangedEventHandler PropertyChanged;

        public LoginPage()
        {
            InitializeComponent();
            // Remember Me starts as stored (MainWindow keeps it in step from then on), so logging in
            // again after a logout does not silently turn it off.
            IsRememberMe = CSPhone.Common.SettingsContainer.GetSettingBool(CSPhone.Common.SettingType.IsRememberMe);
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Read from the labels on every get; no change notification is ever raised for it.
        /// </summary>
        public string Caption
        {
            get { return CSPhoneSettings.SettingsMain.Label["AppFullName"]; }
        }

        /// <summary>
        /// The page's header, so the window can subscribe to its drag and close events.
        /// </summary>
        public Header BackHeader
        {
            get { return backHeader; }
        }

        private string _phoneNumber = "";
        public string PhoneNumber
        {
            get { return _phoneNumber; }
            set
            {
                // Every set raises PhoneNumber, even with the same value, and null is stored as
                // given.
                _phoneNumber = value;
                OnPropertyChanged("PhoneNumber");
            }
        }

        /// <summary>
        /// A PasswordBox does not bind, so the PIN is read and written on the box itself.
        /// </summary>
        public string Pin
        {
            // No change notification is raised for the PIN, so read it when it is needed.
            get { return mPin.Password; }
            // A null value clears the box.
            set { mPin.Password = value ?? ""; }
        }

        private bool _isRememberMe;
        public bool IsRememberMe
        {
            get { return _isRememberMe; }
            set
            {
                // Only the page's copy changes here; the stored setting is not written.
                _isRememberMe = value;
                OnPropertyChanged("IsRememberMe");
            }
        }

        /// <summary>
        /// The page never sets these flags itself; they are set from outside and shown through
        /// bindings.
        /// </summary>
        private bool _isInvalidPin;
        public bool IsInvalidPin
        {
            get { return _isInvalidPin; }
            set
            {
                _isInvalidPin = value;
                OnPropertyChanged("IsInvalidPin");
            }
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get { return _isProcessing; }
            set
            {
                _isProcessing = value;
                OnPropertyChanged("IsProcessing");
            }
        }

        private bool _isServerUnavailable;
        public bool IsServerUnavailable
        {
            get { return _isServerUnavailable; }
            set
            {
                _isServerUnavailable = value;
                OnPropertyChanged("IsServerUnavailable");
            }
        }

        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        private string _serverAddress = "";
        public string ServerAddress
        {
            get { return _serverAddress; }
            set
            {
                _serverAddress = value;
                OnPropertyChanged("ServerAddress");
            }
        }

        private void mClose_Click(object sender, EventArgs e)
        {
            if (CancelClick != null)
                CancelClick(this, e);
        }

        private void backHeader_DoubleClick(object sender, EventArgs e)
        {
            if (HeaderDoubleClick != null)
                HeaderDoubleClick(this, e);
        }

        /// <summary>
        /// Raised on the release over the logo, not on the press.
        /// </summary>
        private void LogoImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (LogoClick != null)
                LogoClick(this, e);
        }

        private void mLogin_Click(object sender, RoutedEventArgs e)
        {
            if (LoginClick != null)
                LoginClick(this, e);
        }

        private void mTryAgain_Click(object sender, RoutedEventArgs e)
        {
            if (TryAgainClick != null)
                TryAgainClick(this, e);
        }

        private void mOptions_Click(object sender, RoutedEventArgs e)
        {
            if (OptionsClick != null)
                OptionsClick(this, e);
        }

        private void mAbout_Click(object sender, RoutedEventArgs e)
        {
            if (AboutClick != null)
                AboutClick(this, e);
        }
    }
}
