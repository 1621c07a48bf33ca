/*
 * Wraps one phone number of a contact for data binding. The raw, normalized, digits-only and
 * display forms are computed once in the constructor, while the extension, type and status can
 * change and raise PropertyChanged. Status is held as a basic PhoneStatus plus a ringing flag, and
 * ExtendedPhoneStatus combines the two. A wrapper built with a contact stores itself in that
 * contact's Phones under its type and then asks the contact to update its hash.
 */
using System.ComponentModel;
using CSPhone.Model;
using System.Text.RegularExpressions;
using CSPhone.Controller;

namespace CSPhoneLib.Model
{
    public class PhoneWrapper : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// DisplayNumberExt has no setter of its own, so the Ext setter raises its change
        /// notification too.
        /// </summary>
        public string Ext { get { return _ext;} set { _ext = value; OnPropertyChanged("Ext"); OnPropertyChanged("DisplayNumberExt"); } }
        public ContactWrapper Contact { get; private set; }
        public string Number { get; private set; }
        public string NormalizedNumber { get; private set; }
        public string DigitalNumber { get; private set; }
        public string DisplayNumber { get; private set; }
        public string DisplayNumberExt { get { return DisplayNumber + "  " + Ext; } }
        public PhoneType Type 
        { 
            get { return _phoneType; } 
            set 
            { 
                _phoneType = value;
                OnPropertyChanged("Type");
                OnPropertyChanged("TypeString");
            } 
        }
        public string TypeString { get { return Type.ToString(); } }
        public string Puid { get { return _puid; } set { _puid = value; } }
        private string _puid = "";
        public PhoneStatusType PhoneStatus
        {
            get { return _phoneStatusType; }
            set
            {
                _phoneStatusType = value;
                // Becoming Available always clears the extension, which in turn notifies Ext and
                // DisplayNumberExt.
                if (_phoneStatusType == PhoneStatusType.Available)
                {
                    Ext = "";
                }
                OnPropertyChanged("PhoneStatus");
                OnPropertyChanged("ExtendedPhoneStatus");
            }
        }
        public bool IsRinging 
        { 
            get { return _isRinging; } 
            private set 
            { 
                _isRinging = value; 
                OnPropertyChanged("ExtendedPhoneStatus"); 
            } 
        }
        public ExtendedPhoneStatusType ExtendedPhoneStatus
        {
            get
            {
                // A ringing phone reads as Ringing whatever its stored status is. Otherwise the
                // basic status is cast to the extended enum, which maps by numeric value.
                if (IsRinging)
                { return ExtendedPhoneStatusType.Ringing; }
                else
                { return (ExtendedPhoneStatusType) _phoneStatusType;}
            }
            set
            {
                // Ringing is stored as Busy plus the ringing flag. So PhoneStatus reports Busy
                // while ExtendedPhoneStatus reads back Ringing. The flag is written to the field
                // rather than through IsRinging, so both notifications are raised here.
                if (value == ExtendedPhoneStatusType.Ringing)
                {
                    PhoneStatus = PhoneStatusType.Busy;
                    _isRinging = true;
                    OnPropertyChanged("ExtendedPhoneStatus");
                    OnPropertyChanged("IsRinging");
                }
                else
                {
                    PhoneStatus = (PhoneStatusType)value;
                    _isRinging = false;
                    OnPropertyChanged("ExtendedPhoneStatus");
                    OnPropertyChanged("IsRinging");
                }
            }
        }
        public PhoneWrapper(ContactWrapper contact, PhoneType type, string number)
        {
            Contact = contact;
            Type = type;
            Number = number;
            NormalizedNumber = PhoneManager.NormalizePhoneNoException(Number);
            // If normalization gives a blank result, the raw number is shown unchanged.
            DisplayNumber = string.IsNullOrWhiteSpace(NormalizedNumber) ? Number : PhoneManager.DisplayPhoneNoException(NormalizedNumber);
            // Keeps only digits, so "(555) 123-4567" becomes "5551234567".
            DigitalNumber = Regex.Replace(Number, @"[^0-9]+", "");
            PhoneStatus = PhoneStatusType.None;
            // Setting the status to None does not clear Ext, so Ext is set separately here.
            Ext = "";
            if (contact != null)
            {
                contact.Phones[type] = this;
                contact.UpdateHash();
            }
        }
        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local so a subscriber leaving between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        private string _ext;
        private PhoneStatusType _phoneStatusType;
        private PhoneType _phoneType;
        private bool _isRinging;
    }
}
