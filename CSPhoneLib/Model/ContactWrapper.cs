/*
 * Wraps one contact for a data-bound phone list: its name, its numbers in Phones keyed by
 * PhoneType, a chat address, and flags for grouping, favourites, filtering and monitoring. Setters
 * for Name and the four filter and monitor flags raise PropertyChanged so bound views refresh.
 * FirstPhone picks one number, and IsRinging builds on that choice. The LookFor methods test a
 * typed or incoming number against each phone, loosely or exactly, and Hash digests the name and
 * numbers.
 */
using CSPhoneLib.Model;
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.ComponentModel;

namespace CSPhone.Model
{
    
    /// <summary>
    /// LabelName and LabelNameItems are virtual, and IsGroup and IsRecent have protected setters,
    /// so a subclass can change the label and mark a contact as a group or recent entry.
    /// </summary>
    public class ContactWrapper : INotifyPropertyChanged
    {
        protected string _name;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                // LabelName reads _name in this class, so a rename must also notify bindings on
                // LabelName.
                OnPropertyChanged("Name");
                OnPropertyChanged("LabelName");
            }
        }

        protected string _secondName = "";
        public string SecondName
        {
            get
            {
                return _secondName;
            }
            set
            {
                // Unlike Name, this setter raises no PropertyChanged, so bound views are not told
                // of the change.
                _secondName = value;
            }
        }


        public virtual string LabelName
        {
            get
            {

                    return _name;
                

            }
        }

        public virtual string LabelNameItems
        {
            get
            {

                // Empty in this class; being virtual, a subclass can return its own text.
                return "";


            }
        }


        public string Id { get; private set; }
        public string GroupName { get; private set; }
        public string NameLowerCase { get; private set; } 
        /// <summary>
        /// Keyed by PhoneType, so a contact holds at most one number per type, and every loop over
        /// Values visits them in PhoneType order.
        /// </summary>
        public SortedDictionary<PhoneType, PhoneWrapper> Phones { get; private set; }
        private SortedDictionary<PhoneType, PhoneWrapper> emptyPhones = new SortedDictionary<PhoneType, PhoneWrapper>();


        public SortedDictionary<PhoneType, PhoneWrapper> PhonesNoneOrMulti
        {
            get
            {
                // With zero or one number this yields the empty dictionary, so a bound list shows
                // numbers only when there are two or more to choose from.
                if (Phones.Count > 1)
                {
                    return Phones;
                } else
                {
                    return emptyPhones ;
                }

            }
        }

        /// <summary>
        /// Picks the number to show or dial. It takes the first number whose digits start or end
        /// with OrderNumber, so "0123" picks "5550123". Failing that, it takes the first number
        /// whose status is known (not None), and then the first in PhoneType order. It returns null when
        /// there are no phones.
        /// </summary>
        public PhoneWrapper FirstPhone
        {
            get {
                PhoneWrapper first = null;
                PhoneWrapper extMatch = null;
                PhoneWrapper statusMatch = null;
                foreach (PhoneWrapper pw in Phones.Values)
                {
                    if (first == null)
                    {
                        first = pw;
                    }
                    if (statusMatch == null)
                    {
                        if (pw.PhoneStatus != PhoneStatusType.None)
                        {
                            statusMatch = pw;
                        }
                    }
                    // All three candidates come from one pass, so with phone A (status None)
                    // before phone B (status set) and no OrderNumber match, B is returned.
                    // OrderNumber starts empty, so this test is off until a caller sets it.
                    if (extMatch == null) {
                        if (!String.IsNullOrWhiteSpace(OrderNumber)) {
                            if (pw.DigitalNumber.StartsWith(OrderNumber) || pw.DigitalNumber.EndsWith(OrderNumber)) 
                                extMatch = pw;
                        }
                    }
                }
                if (extMatch != null) {
                    return extMatch;
                } else if (statusMatch != null) {
                    return statusMatch;
                } else {
                    return first;
                }
            }
        }

        public bool IsRinging
        {
            get
            {
                // Follows FirstPhone, so a second number of this contact that is ringing is not
                // reported here.
                PhoneWrapper pw = FirstPhone;
                if (pw != null)
                {
                    return pw.IsRinging;
                } else
                {
                    return false;
                }
            }
        }


        public bool IsAnyNumber
        {
            get
            {
                return Phones.Count > 0;
            }
        }

        public bool IsManyNumbers
        {
            get
            {
                return Phones.Count > 1;
            }
        }

        public bool IsGroup { get; protected set; }
        public bool IsRecent { get; protected set; }
        public bool IsEnterprise { get; set; }
        public bool IsOutlookContact { get; set; }

        protected string _lyncaddress = "";
        public string LyncAddress
        {
            get
            {
                return _lyncaddress;
            }
            set
            {
                // Stored lowercased, so "Ann@X" and "ann@x" give the same value; null becomes
                // empty, which HasLyncAddress reports as false.
                if (value != null)
                {
                    _lyncaddress = value.ToLower();
                }
                else
                {
                    _lyncaddress = "";
                }
            }
        }

        public bool HasLyncAddress
        {
            get
            {
                return !String.IsNullOrEmpty(_lyncaddress);
            }
        }

        /// <summary>
        /// Digits FirstPhone prefers when they start or end a number; empty or whitespace turns
        /// that preference off.
        /// </summary>
        public string OrderNumber { get; set; }
        private String hash;
        private bool hashNeedsToBeUpdated = true;
        
        public string Hash
        {
            get
            {
                // The digest covers Name plus each phone's TypeString and Number in PhoneType order,
                // so a change to the group, chat address or any flag leaves it unchanged. It comes
                // out as 32 lowercase hex characters, two for each of the 16 MD5 bytes.
                if (hashNeedsToBeUpdated)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Name);
                    foreach (PhoneWrapper pw in Phones.Values)
                    {
                        sb.Append(pw.TypeString);
                        sb.Append(pw.Number);
                    }
                   
                    var md5 = MD5.Create();
                    var data = Encoding.Default.GetBytes(sb.ToString());
                    var hashBytes = md5.ComputeHash(data);
                    md5.Dispose();

                    var text = new StringBuilder();
                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        // x2 pads each byte to two lowercase digits, so byte 10 becomes "0a" and
                        // the string length stays fixed.
                        text.Append(hashBytes[i].ToString("x2"));
                    }
                    hash = text.ToString();

                }
                return hash;
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// Loose match for partial input: prefix or suffix of a phone's digits or extension, or
        /// suffix of its normalized form. An empty trimNumber matches any contact with a phone,
        /// since every string starts with "", and a null one throws from StartsWith.
        /// </summary>
        public bool LookForDigitalNumber(string trimNumber)
        {
            foreach (PhoneWrapper pw in Phones.Values)
            {
                if (pw.DigitalNumber.StartsWith(trimNumber)
                    || pw.DigitalNumber.EndsWith(trimNumber)
                    || pw.NormalizedNumber.EndsWith(trimNumber)
                    || pw.Ext.StartsWith(trimNumber)
                    || pw.Ext.EndsWith(trimNumber)
                    )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Exact equality against NormalizedNumber or Ext, so "0123" no longer finds "5550123"; a
        /// null argument returns false. The test is the same as in
        /// LookForNormalizedNumberOrExtension.
        /// </summary>
        public bool LookForDigitalNumberStrong(string trimNumber)
        {
            foreach (PhoneWrapper pw in Phones.Values)
            {
                if (pw.NormalizedNumber.Equals(trimNumber) || pw.Ext.Equals(trimNumber))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ignores extensions, so a number that equals only a phone's Ext returns false here.
        /// </summary>
        public bool LookForNormalizedNumber(string trimNumber)
        {
            foreach (PhoneWrapper pw in Phones.Values)
            {
                if (pw.NormalizedNumber.Equals(trimNumber))
                {
                    return true;
                }
            }
            return false;
        }

        public bool LookForNormalizedNumberOrExtension(string trimNumber)
        {
            foreach (PhoneWrapper pw in Phones.Values)
            {
                if (pw.NormalizedNumber.Equals(trimNumber) || pw.Ext.Equals(trimNumber))
                {
                    return true;
                }
            }
            return false;
        }



        public long FavoriteOrder { get; set; }
        public bool IsMyContact { get; set; }

        private bool _isFiltered = false;
        public bool IsFiltered
        {
            get
            {
                return _isFiltered;
            }
            set
            {
                _isFiltered = value;
                OnPropertyChanged("IsFiltered");
            }
        }

        /// <summary>
        /// The temporal flags start true while IsFiltered and IsMonitored start false; each setter
        /// raises only its own property name.
        /// </summary>
        private bool _isFilteredTemporal = true;
        public bool IsFilteredTemporal
        {
            get
            {
                return _isFilteredTemporal;
            }
            set
            {
                _isFilteredTemporal = value;
                OnPropertyChanged("IsFilteredTemporal");
            }
        }

        private bool _isMonitored = false;
        public bool IsMonitored
        {
            get
            {
                return _isMonitored;
            }
            set
            {
                _isMonitored = value;
                OnPropertyChanged("IsMonitored");
            }
        }

        private bool _isMonitoredTemporal = true;
        public bool IsMonitoredTemporal
        {
            get
            {
                return _isMonitoredTemporal;
            }
            set
            {
                _isMonitoredTemporal = value;
                OnPropertyChanged("IsMonitoredTemporal");
            }
        }

        /// <summary>
        /// name must not be null, since ToLower is called on it. NameLowerCase is taken once here
        /// and the Name setter does not refresh it.
        /// </summary>
        public ContactWrapper(string name, string groupName, String id)
        {
            Name = name;
            Id = id;
            GroupName = groupName;
            NameLowerCase = name.ToLower();
            Phones = new SortedDictionary<PhoneType, PhoneWrapper>();
            OrderNumber = "";
            FavoriteOrder = 0;
            IsGroup = false;
            IsEnterprise = false;
            IsOutlookContact = false;
            IsMyContact = false;
            IsRecent = false;
            UpdateHash();
        }

       

        /// <summary>
        /// Only sets the flag that Hash checks before rebuilding; neither the Name setter nor
        /// changes to Phones call this.
        /// </summary>
        public void UpdateHash()
        {
            hashNeedsToBeUpdated = true;
        }



    }
}
