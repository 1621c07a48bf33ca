/*
 * Backs the add/edit contact form by holding a name and phone number and deriving whether Save is
 * enabled and whether the invalid-number label shows. A number counts as valid when PhoneManager's
 * normalize-then-display chain yields a non-blank string. Values arrive either through the
 * ContactName and PhoneNumber setters or through the text boxes' TextChanged handlers. Both paths
 * re-raise PropertyChanged for the derived flags, so bindings follow each keystroke. Save and
 * cancel clicks are passed to the host as SaveClick and CancelClick.
 */
using CSPhone.Controller;
using System;
using System.Windows;
using System.Windows.Input;

namespace CSPhoneControls
{
    /// <summary>
    /// Interaction logic for AddEditContactPage.xaml
    /// </summary>
    public partial class AddEditContactPage : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event EventHandler CancelClick;
        public event EventHandler SaveClick;

        private string _headerCaption = "Add New Contact";
        public string HeaderCaption
        {
            get
            {
                return _headerCaption;
            }
            set
            {
                _headerCaption = value;
                OnPropertyChanged("HeaderCaption");
            }
        }

        private string _contactName = "";
        private string _phoneNumber = "";
        /// <summary>
        /// Cached validity of _phoneNumber, recomputed only where the phone number is written and
        /// never on read.
        /// </summary>
        private bool _IsPhoneNumberValid;

        public AddEditContactPage()
        {
            InitializeComponent();
        }

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        #endregion

        private void mClose_Click(object sender, EventArgs e)
        {
            if (CancelClick != null)
            {
                CancelClick(this, e);
            }
        }

        private void mSave_Click(object sender, RoutedEventArgs e)
        {
            if (SaveClick != null)
            {
                SaveClick(this, e);
            }
        }

        public bool IsButtonEnabled
        {
            get
            {
                // True only when the number passed validation and neither field is blank, so an
                // empty name keeps Save disabled even with a valid number.
                return IsPhoneNumberValid && !string.IsNullOrWhiteSpace(ContactName) && !string.IsNullOrWhiteSpace(PhoneNumber);
            }
        }

        public bool IsLabelVisible
        {
            get
            {
                // Shows the invalid-number hint only once both fields have text, so an empty form
                // shows no error. For example, name "Ann" with a number whose display form is
                // blank gives true, while an empty number gives false.
                return !string.IsNullOrWhiteSpace(ContactName) && !IsPhoneNumberValid && !string.IsNullOrWhiteSpace(PhoneNumber);
            }
        }

        public bool IsPhoneNumberValid
        {
            get { return _IsPhoneNumberValid; }
        }

        public string ContactName
        {
            get
            {
                return _contactName;
            }
            set
            {
                _contactName = value;
                OnPropertyChanged("ContactName");
                OnPropertyChanged("IsButtonEnabled");
                OnPropertyChanged("IsLabelVisible");
            }
        }

        public string PhoneNumber
        {
            get
            {
                return _phoneNumber;
            }
            set
            {
                _phoneNumber = value;
                // Validity is computed from the value just stored, before the notifications go
                // out, so listeners reading IsButtonEnabled see the new result.
                _IsPhoneNumberValid = !string.IsNullOrWhiteSpace(PhoneManager.DisplayPhoneNoException(PhoneManager.NormalizePhoneNoException(PhoneNumber)));
                OnPropertyChanged("PhoneNumber");
                OnPropertyChanged("IsPhoneNumberValid");
                OnPropertyChanged("IsButtonEnabled");
                OnPropertyChanged("IsLabelVisible");
            }
        }

        private void mContactName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Writes the backing field directly rather than through the setter, so no ContactName
            // notification is raised; only the derived flags are announced again.
            _contactName = mContactName.Text;

            OnPropertyChanged("IsButtonEnabled");
            OnPropertyChanged("IsLabelVisible");
        }

        private void mPhoneNumber_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Validity is worked out from the box's current text in the same way as in the
            // PhoneNumber setter.
            _IsPhoneNumberValid = !string.IsNullOrWhiteSpace(PhoneManager.DisplayPhoneNoException(PhoneManager.NormalizePhoneNoException(mPhoneNumber.Text)));
            _phoneNumber = mPhoneNumber.Text;

            OnPropertyChanged("IsPhoneNumberValid");
            OnPropertyChanged("IsButtonEnabled");
            OnPropertyChanged("IsLabelVisible");
        }

        public void SetActiveFocus()
        {
            Keyboard.Focus(mContactName);
            // Selecting the existing text means typing replaces a prefilled name instead of
            // appending to it.
            mContactName.SelectAll();
        }
    }
}
