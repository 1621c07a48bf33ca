// Stands in for Outlook's address book (Microsoft.Office.Interop.Outlook AddressLists, AddressList,
// AddressEntry, ExchangeUser) and Office's contact card (Microsoft.Office.Core.IMsoContactCard):
// plain objects a caller fills. AddressEntry.Details records that it was called.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlAddressListType
    {
        olExchangeGlobalAddressList,
        olExchangeContainer,
        olOutlookAddressList
    }

    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry,
        olExchangeRemoteUserAddressEntry
    }

    public enum OlDisplayType
    {
        olUser
    }

    public class AddressLists : List<AddressList>
    {
    }

    public class AddressEntries : List<AddressEntry>
    {
    }

    public class AddressList
    {
        private readonly MAPIFolder contactsFolder;

        /// <summary>An address list; an Outlook address list shows the contacts of contactsFolder.</summary>
        public AddressList(string name, OlAddressListType type, MAPIFolder contactsFolder = null)
        {
            Name = name;
            AddressListType = type;
            this.contactsFolder = contactsFolder;
        }

        public string Name { get; set; }
        public OlAddressListType AddressListType { get; set; }
        public bool IsReadOnly { get; set; }
        public AddressEntries AddressEntries { get; } = new AddressEntries();

        public MAPIFolder GetContactsFolder()
        {
            return contactsFolder;
        }
    }

    public class AddressEntry
    {
        public string ID { get; set; }
        public string Address { get; set; }
        public OlAddressEntryUserType AddressEntryUserType { get; set; }
        public OlDisplayType DisplayType { get; set; }
        /// <summary>The Exchange user behind the entry, or the contact it was made from.</summary>
        public ExchangeUser ExchangeUser { get; set; }
        public ContactItem Contact { get; set; }

        /// <summary>How many times the entry's details window was opened.</summary>
        public int DetailsCount { get; private set; }

        public ExchangeUser GetExchangeUser()
        {
            return ExchangeUser;
        }

        public ContactItem GetContact()
        {
            return Contact;
        }

        public void Details(object HWnd = null)
        {
            DetailsCount++;
        }
    }

    public class ExchangeUser
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoContactCardAddressType
    {
        msoContactCardAddressTypeOutlook,
        msoContactCardAddressTypeSMTP
    }

    /// <summary>The contact card a context menu is opened on.</summary>
    public interface IMsoContactCard
    {
        string Address { get; }
        MsoContactCardAddressType AddressType { get; }
    }
}
