/*
 * Keeps an in-memory list of contacts read from Outlook and searches it on background threads,
 * handing results back through a SynchronizationContext. Update starts one collector thread that
 * walks the Outlook address books, builds a fresh list and posts it to FinishCollect, which swaps
 * it in as the cache and raises OnUpdated. FindContacts starts one thread per query; the threads
 * take turns under searchLock, filter and sort a snapshot of the cache, and post to
 * FinishFindContacts, which raises OnContactsFound. Check and GetPhones search the current cache
 * synchronously on the caller's thread. Dispose sets the collector's stop flag and joins it, then
 * joins the search threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSPhoneLib.Model;
using CSPhone.Model;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;
using System.Runtime.InteropServices;
using System.Collections;

namespace CSPhone
{
    public class ContactCache : IDisposable
    {
        //CONFIG
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receives every completion callback. FinishCollect and FinishFindContacts run through it,
        /// so the cache swap, the threadCollect reset and both events happen on the context's
        /// thread, not on a worker.
        /// </summary>
        private SynchronizationContext context;
        /// <summary>
        /// Raised after each collection pass with true only if no address book reported an error;
        /// it is also raised after a stopped or partly failed pass, with whatever was gathered.
        /// </summary>
        public Action<bool> OnUpdated;
        /// <summary>
        /// Called with the original search string, the original search parameter and the matching
        /// contacts.
        /// </summary>
        public Action<string, object, List<ContactWrapper>> OnContactsFound;

        //STATE
        private List<ContactWrapper> cache = new List<ContactWrapper>();
        /// <summary>
        /// Set to an empty list by the constructor and nowhere else in this class; search callers
        /// may pass their own favorites list as the search parameter instead.
        /// </summary>
        public List<ContactWrapper> Favorites { get; private set; }
        public List<RecentCall> Recents { get; private set; }
        /// <summary>
        /// Non-null from the start of a collection until FinishCollect runs on the context; while
        /// it is set, Update starts no new collector.
        /// </summary>
        private Thread threadCollect;
        /// <summary>
        /// Read by the collector after each address book, contact item and address entry, so a stop
        /// request ends the pass at the next such item rather than at once.
        /// </summary>
        private bool shouldStopThreadCollect;
        /// <summary>
        /// Maps each live search thread to a stop mark. Threads are added by FindContacts and
        /// removed by FinishFindContacts.
        /// </summary>
        private Dictionary<Thread, bool> threadFindContacts = new Dictionary<Thread, bool>();
        /// <summary>
        /// Held by a search thread for its whole filter, sort and post, so two searches never write
        /// OrderNumber on shared contacts at the same time.
        /// </summary>
        private readonly object searchLock = new object();
        /// <summary>
        /// Incremented only by Update and read by the collector only to label its log lines, so a
        /// pass and the request that started it can be matched.
        /// </summary>
        public int updateSequence;
        private Outlook._Application OutlookApp;

        /// <summary>
        /// Favorites and Recents start as empty lists and the cache starts empty; nothing is read
        /// from Outlook until Update is called.
        /// </summary>
        public ContactCache(SynchronizationContext context, Outlook._Application OutlookApp)
        {
            this.context = context;
            this.OutlookApp = OutlookApp;
            this.UpdateFavorites();
            this.UpdateRecents();
        }

        /// <summary>
        /// Returns at once without blocking. If another caller is inside Update, or a collection is
        /// still running, the request is only logged and dropped, not queued.
        /// </summary>
        public void Update()
        {
            // TryEnter, not lock, so a second caller logs and returns instead of waiting for the
            // first.
            if (Monitor.TryEnter(this))
            {
                try
                {
                    ++updateSequence;
                    logger.Trace("Firing contacts cache update command... N " + updateSequence);

                    if (threadCollect == null)
                    {
                        threadCollect = new Thread(CollectContactsRun);
                        // Cleared before Start so that a stop flag left over from an earlier stop
                        // does not end the new pass at once.
                        shouldStopThreadCollect = false;
                        threadCollect.Start(this);
                        logger.Debug("Contacts cache update command fired");
                    }
                    else
                    {
                        logger.Debug("Can't fire to update contact cache, because previous update is still running");
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            else
            {
                logger.Debug("Can't fire to update contact cache, because previous firing is still running");
            }
        }

        /// <summary>
        /// Non-blocking. The thread gets the cache list as it is at this call, so a later Update or
        /// Clean that swaps the list does not change what this search looks through.
        /// </summary>
        public void FindContacts(string searchString, object searchParam = null)
        {
            var arg = new SearchContact();
            Thread t = new Thread(FindContactsRun);
            arg.t = t;
            arg.contactCache = this;
            arg.contactScope = this.cache;
            arg.searchString = searchString;
            arg.searchParam = searchParam;
            this.threadFindContacts.Add(t, false);
            t.Start(arg);
        }

        /// <summary>
        /// Argument bag passed to the search thread and then posted back to the context;
        /// contactScope holds the list to search at first and is replaced by the results before
        /// posting.
        /// </summary>
        private class SearchContact
        {
            public ContactCache contactCache;
            public String searchString;
            public object searchParam;
            public List<ContactWrapper> contactScope;
            public Thread t;
        }

        /// <summary>
        /// The search parameter chooses the mode. A non-null value that is not a
        /// List&lt;ContactWrapper&gt; means the string is matched with LookForNormalizedNumber
        /// against the scope alone. A List&lt;ContactWrapper&gt;, or null, means the string is
        /// classed as digits, blank or name text; a list is searched before the scope. Every mode
        /// except the blank one drops repeats by Id and sorts by name.
        /// </summary>
        private static void FindContactsRun(object obj)
        {
            SearchContact arg = (SearchContact)obj;
            List<ContactWrapper> favorites = arg.searchParam as List<ContactWrapper>;
            List<ContactWrapper> contacts = new List<ContactWrapper>();
            bool emptySearchString = false;
            lock (arg.contactCache.searchLock)
            {
                if (arg.searchParam != null && favorites == null)
                {
                    foreach (var contact in arg.contactScope)
                    {
                        if (contact.LookForNormalizedNumber(arg.searchString))
                        {
                            contacts.Add(contact);
                        }
                    }
                }
                else
                {
                    // Trimmed first, so " 123 " counts as digits while "12-34" and "+123" fall to
                    // name matching.
                    bool lookForNumbersOnly = Regex.IsMatch(arg.searchString.Trim(), @"^\d+$");
                    string normalizedSearchString = arg.searchString.Trim();
                    // Lowercased but not trimmed, so for name matching the spaces around the text
                    // are part of the substring looked for.
                    string searchStringLowerCase = arg.searchString.ToLower();
                    if (lookForNumbersOnly)
                    {
                        if (favorites != null)
                        {
                            foreach (var contact in favorites)
                            {
                                // OrderNumber is written on contacts shared with the cache and with
                                // other search threads. Searches hold searchLock until their result
                                // is posted, so results are posted in the order the numbers were
                                // written and the last one shown carries its own number.
                                contact.OrderNumber = normalizedSearchString;
                                if (contact.LookForDigitalNumber(normalizedSearchString))
                                {
                                    contacts.Add(contact);
                                }
                            }
                        }
                        foreach (var contact in arg.contactScope)
                        {
                            contact.OrderNumber = normalizedSearchString;
                            if (contact.LookForDigitalNumber(normalizedSearchString))
                            {
                                contacts.Add(contact);
                            }
                        }
                    }
                    else if (String.IsNullOrWhiteSpace(searchStringLowerCase))
                    {
                        // Marks that repeats by Id are kept and the sort is by group, so a
                        // favorite that is also in the cache appears twice.
                        emptySearchString = true;
                        if (favorites != null)
                        {
                            foreach (var contact in favorites)
                            {
                                contact.OrderNumber = "";
                                contacts.Add(contact);
                            }
                        }
                        foreach (var contact in arg.contactScope)
                        {
                            contact.OrderNumber = "";
                            contacts.Add(contact);
                        }
                    }
                    else
                    {
                        // Case-insensitive substring match on the lowercased name; for example
                        // "ann" matches "Joanna Smith".
                        if (favorites != null)
                        {
                            foreach (var contact in favorites)
                            {
                                contact.OrderNumber = "";
                                if (contact.NameLowerCase.Contains(searchStringLowerCase))
                                {
                                    contacts.Add(contact);
                                }
                            }
                        }
                        foreach (var contact in arg.contactScope)
                        {
                            contact.OrderNumber = "";
                            if (contact.NameLowerCase.Contains(searchStringLowerCase))
                            {
                                contacts.Add(contact);
                            }
                        }
                    }
                }

                if (emptySearchString)
                {
                    // Groups come first, then names within a group, so contacts from one address
                    // book stay together.
                    contacts.Sort((contact1, contact2) =>
                    {
                        int groupComparison = contact1.GroupName.CompareTo(contact2.GroupName);
                        if (groupComparison != 0)
                        {
                            return groupComparison;
                        }
                        return contact1.NameLowerCase.CompareTo(contact2.NameLowerCase);
                    });
                }
                else
                {
                    // Keeps the first contact seen for each Id. Favorites are added before the
                    // scope, so the favorite's object wins when both hold the same contact.
                    contacts = contacts.GroupBy(contact => contact.Id).Select(grp => grp.First()).ToList();
                    contacts.Sort((contact1, contact2) => contact1.NameLowerCase.CompareTo(contact2.NameLowerCase));
                }

                // Reuses the argument object so FinishFindContacts gets the results together with
                // the original string and parameter.
                arg.contactScope = contacts;
                arg.contactCache.context.Post(FinishFindContacts, arg);
            }
        }

        /// <summary>
        /// Runs on the collector thread. The new list is built separately, so searches keep using
        /// the old cache until FinishCollect swaps it on the context. Only Outlook contact lists
        /// and the Exchange global list are read. An error in one address book clears success but
        /// does not stop the others.
        /// </summary>
        private static void CollectContactsRun(object obj)
        {
            ContactCache contactCache = (ContactCache)obj;
            int sequence = contactCache.updateSequence;
            List<ContactWrapper> newCache = new List<ContactWrapper>();
            logger.Trace("Updating contacts cache... N " + sequence);
            Outlook.AddressLists addressLists = contactCache.OutlookApp.Session.AddressLists;
            bool success = true;
            if (addressLists != null)
            {
                try
                {
                    foreach (Outlook.AddressList addressList in addressLists)
                    {
                        if (addressList != null)
                        {
                            try
                            {
                                logger.Debug("Found Outlook address book \"{0}\" of type {1}, {2}", addressList.Name, addressList.AddressListType, !addressList.IsReadOnly ? "writable " : "readonly");
                                if (addressList.AddressListType == Outlook.OlAddressListType.olOutlookAddressList
                                    || addressList.AddressListType == Outlook.OlAddressListType.olExchangeGlobalAddressList)
                                {
                                    // &= keeps success false once any address book fails, whatever
                                    // the later ones return.
                                    success &= contactCache.CollectAddressList(addressList, newCache);
                                }
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                logger.Warn(ex, "Top level exception happen while working with Outlook address book: ");
                            }
                            // Each address list is released after use whether it succeeded or
                            // threw, so the COM reference is not left to the finalizer.
                            Marshal.ReleaseComObject(addressList);
                        }
                        if (contactCache.shouldStopThreadCollect)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    logger.Warn(ex, "Exception iterating Outlook address books: ");
                }
                Marshal.ReleaseComObject(addressLists);
            }
            // FinishCollect reads the entries by position: cache, then new list, then success.
            // Even a stopped or failed pass is posted, so threadCollect is cleared and the partial
            // list becomes the cache.
            contactCache.context.Post(FinishCollect, new ArrayList() { contactCache, newCache, success });
            logger.Debug("Contacts cache update finished.  N " + sequence);
        }

        /// <summary>
        /// Gathers into a local list and appends it to newCache only at the end, with repeats by Id
        /// removed. An exception outside the per-item handlers drops that address book's contacts
        /// and returns false. A failure reading the contacts folder is logged but does not clear
        /// success.
        /// </summary>
        private bool CollectAddressList(Outlook.AddressList addressList, List<ContactWrapper> newCache)
        {
            bool success = true;
            try
            {
                List<ContactWrapper> contacts = new List<ContactWrapper>();
                if (addressList.AddressListType == Outlook.OlAddressListType.olOutlookAddressList)
                {
                    try
                    {
                        Outlook.MAPIFolder folder = addressList.GetContactsFolder();
                        Outlook.Items items = folder.Items;
                        if (items != null)
                        {
                            logger.Debug("Fetching {0} items from folder \"{1}\" of store \"{2}\"...", items.Count, folder.Name, folder.Store.DisplayName);
                            // Items that are not ContactItem are released here; ContactItem
                            // objects are released inside ExtractContactItem.
                            foreach (object item in items)
                            {
                                Outlook.ContactItem contactItem = item as Outlook.ContactItem;
                                if (contactItem != null)
                                {
                                    try
                                    {
                                        ContactWrapper contact = ExtractContactItem(contactItem, addressList.Name);
                                        if (contact != null)
                                        {
                                            contacts.Add(contact);
                                            logger.Trace("ContactItem Name: " + contact.Name + ", ID: " + contact.Id);
                                        }
                                        else
                                        {
                                            logger.Debug("ContactItem of type is NULL");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.Warn(ex, "Exception fetching contact object from Outlook address book: " + addressList.Name);
                                    }
                                }
                                else
                                {
                                    logger.Debug("Can't cast Item to ContactItem");
                                    Marshal.ReleaseComObject(item);
                                }
                                if (shouldStopThreadCollect)
                                {
                                    break;
                                }
                            }
                            Marshal.ReleaseComObject(items);
                        }
                        else
                        {
                            logger.Debug("Can't get items of folder for address book: " + addressList.Name);
                        }
                        Marshal.ReleaseComObject(folder);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Can't fetch contacts from contacts from folder for address book: " + addressList.Name);
                    }
                }
                // Exchange lists are read entry by entry; only Exchange user and remote user
                // entries become contacts, and distribution lists or other entry types are
                // skipped.
                if (addressList.AddressListType == Outlook.OlAddressListType.olExchangeGlobalAddressList
                    || addressList.AddressListType == Outlook.OlAddressListType.olExchangeContainer)
                {
                    Outlook.AddressEntries entries = addressList.AddressEntries;
                    logger.Debug("Fetching {0} entries from address book \"{1}\"...", entries.Count, addressList.Name);
                    foreach (Outlook.AddressEntry entry in entries)
                    {
                        if (entry != null)
                        {
                            try
                            {
                                Outlook.OlAddressEntryUserType userType = entry.AddressEntryUserType;
                                if (userType == Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry
                                    || userType == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry)
                                {
                                    // ExtractExchangeUser returns null when GetExchangeUser gives
                                    // null, which lands in the else branch and is only logged.
                                    ContactWrapper contact = ExtractExchangeUser(entry.GetExchangeUser(), addressList.Name);
                                    if (contact != null)
                                    {
                                        contacts.Add(contact);
                                        logger.Trace("ExchangeContact Name: " + contact.Name + ", DisplayType: " + entry.DisplayType + ", ID: " + contact.Id);
                                    }
                                    else
                                    {
                                        logger.Debug("ExchangeContact of type " + userType.ToString() + " is NULL");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Warn(ex, "Exception releasing contact object: ");
                            }
                            Marshal.ReleaseComObject(entry);
                        }
                        else
                        {
                            logger.Debug("Unexpected: Entry is NULL");
                        }
                        if (shouldStopThreadCollect)
                        {
                            break;
                        }
                    }
                    Marshal.ReleaseComObject(entries);
                }
                // Repeats by Id are removed within this one address book only; the same Id from
                // two books is kept twice in newCache.
                newCache.AddRange(contacts.GroupBy(contact => contact.Id).Select(grp => grp.First()).ToList());
            }
            catch (Exception ex)
            {
                success = false;
                logger.Warn(ex, "Exception iterating Outlook address book: ");
            }
            return success;
        }

        /// <summary>
        /// The Exchange user's primary SMTP address becomes LyncAddress, and only the business and
        /// mobile numbers are taken. Because the user object is released before returning, the
        /// caller must not use it afterward.
        /// </summary>
        private ContactWrapper ExtractExchangeUser(Outlook.ExchangeUser user, string groupName)
        {
            ContactWrapper contact = null;
            if (user != null)
            {
                contact = new ContactWrapper(user.Name == null ? "" : user.Name, groupName, user.ID);
                contact.IsOutlookContact = true;
                contact.LyncAddress = user.PrimarySmtpAddress;
                try
                {
                    CheckAndAdd(contact, PhoneType.Business, user.BusinessTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Mobile, user.MobileTelephoneNumber);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Exception adding phones from Outlook user: ");
                }
                Marshal.ReleaseComObject(user);
            }
            return contact;
        }

        /// <summary>
        /// The name falls back to Email1DisplayName when FullName is empty. The contact's EntryID
        /// becomes the Id used to remove repeats.
        /// </summary>
        private ContactWrapper ExtractContactItem(Outlook.ContactItem contactItem, string groupName)
        {
            ContactWrapper contact = null;
            if (contactItem != null)
            {
                string name = contactItem.FullName == null ? "" : contactItem.FullName;
                if (name == "")
                {
                    name = contactItem.Email1DisplayName == null ? "" : contactItem.Email1DisplayName;
                }
                contact = new ContactWrapper(name, groupName, contactItem.EntryID);
                contact.IsOutlookContact = true;
                contact.LyncAddress = "";
                List<string> addresses = new List<string>();
                addresses.Add(contactItem.IMAddress);
                addresses.Add(contactItem.Email1Address);
                addresses.Add(contactItem.Email2Address);
                addresses.Add(contactItem.Email3Address);
                // Picks the first non-blank address in the order IM, Email1, Email2, Email3.
                // Example: IM null and Email1 "a@x" gives null after the first pass, then "a@x",
                // then a break on the third pass. If all four are blank, the Email3 value is left
                // in place.
                foreach (string address in addresses)
                {
                    if (!String.IsNullOrWhiteSpace(contact.LyncAddress))
                    {
                        break;
                    }
                    contact.LyncAddress = address;
                }
                // One try covers all the number fields, so an exception on one field skips the
                // ones after it while the numbers already added stay.
                try
                {
                    CheckAndAdd(contact, PhoneType.Primary, contactItem.PrimaryTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Business, contactItem.BusinessTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Business2, contactItem.Business2TelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Home, contactItem.HomeTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Home2, contactItem.Home2TelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Mobile, contactItem.MobileTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Other, contactItem.OtherTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Callback, contactItem.CallbackTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Car, contactItem.CarTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.CompanyMain, contactItem.CompanyMainTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Assistant, contactItem.AssistantTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.Radio, contactItem.RadioTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.TTY_DDT, contactItem.TTYTDDTelephoneNumber);
                    CheckAndAdd(contact, PhoneType.BusinessFax, contactItem.BusinessFaxNumber);
                    CheckAndAdd(contact, PhoneType.HomeFax, contactItem.HomeFaxNumber);
                    CheckAndAdd(contact, PhoneType.OtherFax, contactItem.OtherFaxNumber);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Exception adding phones from Outlook contact: ");
                }
                Marshal.ReleaseComObject(contactItem);
            }
            return contact;
        }

        /// <summary>
        /// Blank and whitespace-only numbers are skipped. The PhoneWrapper built here is not kept
        /// by this method; it is given the contact, and anything further is up to its constructor.
        /// </summary>
        private void CheckAndAdd(ContactWrapper contact, PhoneType key, string value)
        {
            if (value != null && !value.Trim().Equals(""))
            {
                new PhoneWrapper(contact, key, value);
            }
        }

        private void UpdateFavorites()
        {
            Favorites = new List<ContactWrapper>();
        }

        private void UpdateRecents()
        {
            Recents = new List<RecentCall>();
        }

        /// <summary>
        /// Runs on the context. Clearing threadCollect is what lets the next Update start a
        /// collector, and the cache is replaced as a whole rather than merged.
        /// </summary>
        private static void FinishCollect(object obj)
        {
            ArrayList args = (ArrayList)obj;
            ContactCache contactCache = (ContactCache)args[0];
            List<ContactWrapper> newCache = (List<ContactWrapper>)args[1];
            bool success = (bool)args[2];
            contactCache.threadCollect = null;
            contactCache.cache = newCache;
            // The message reads "without" on success and "with" on failure.
            logger.Debug("Replace contacts cache with updated version collected with" + (success ? "out" : "") + " errors");
            if (contactCache.OnUpdated != null)
            {
                contactCache.OnUpdated(success);
            }
        }

        /// <summary>
        /// Runs on the context, so the thread map is changed here and in FindContacts but not by
        /// the search threads themselves.
        /// </summary>
        private static void FinishFindContacts(object obj)
        {
            SearchContact arg = (SearchContact)obj;
            arg.contactCache.threadFindContacts.Remove(arg.t);
            if (arg.contactCache.OnContactsFound != null)
            {
                arg.contactCache.OnContactsFound(arg.searchString, arg.searchParam, arg.contactScope);
            }
        }

        /// <summary>
        /// Synchronous form of the search over the current cache alone, with no favorites, no lock,
        /// no removal of repeats and no sorting. Passing true forces digit matching even for
        /// strings that are not all digits. Like the threaded search, it writes OrderNumber on the
        /// contacts it visits.
        /// </summary>
        public List<ContactWrapper> Check(string searchString, bool lookForNumbersOnly = false)
        {
            List<ContactWrapper> contacts = new List<ContactWrapper>();
            bool numbersOnly = lookForNumbersOnly || Regex.IsMatch(searchString.Trim(), @"^\d+$");
            string normalizedSearchString = searchString.Trim();
            string searchStringLowerCase = searchString.ToLower();
            if (numbersOnly)
            {
                foreach (var contact in cache)
                {
                    contact.OrderNumber = normalizedSearchString;
                    if (contact.LookForDigitalNumber(normalizedSearchString))
                    {
                        contacts.Add(contact);
                    }
                }
            }
            else if (String.IsNullOrWhiteSpace(searchStringLowerCase))
            {
                foreach (var contact in cache)
                {
                    contact.OrderNumber = "";
                    contacts.Add(contact);
                }
            }
            else
            {
                foreach (var contact in cache)
                {
                    contact.OrderNumber = "";
                    if (contact.NameLowerCase.Contains(searchStringLowerCase))
                    {
                        contacts.Add(contact);
                    }
                }
            }
            return contacts;
        }

        /// <summary>
        /// Exact string match on each phone's NormalizedNumber, so the caller must pass the number
        /// already in that normalized form. Several phones across different contacts can match.
        /// </summary>
        public List<PhoneWrapper> GetPhones(string searchNumber)
        {
            List<PhoneWrapper> phones = new List<PhoneWrapper>();
            foreach (var contact in cache)
            {
                foreach (PhoneWrapper phone in contact.Phones.Values)
                {
                    if (phone.NormalizedNumber.Equals(searchNumber))
                    {
                        phones.Add(phone);
                    }
                }
            }
            return phones;
        }

        /// <summary>
        /// Blocks the calling thread until the collector reaches its next stop check and returns.
        /// </summary>
        private void stopThreadCollect()
        {
            if (threadCollect != null)
            {
                logger.Debug("Thread of collect is still runing, stop it and wait for join...");
                shouldStopThreadCollect = true;
                threadCollect.Join();
                logger.Debug("Thread of collect joined.");
                threadCollect = null;
            }
        }

        /// <summary>
        /// Walks a copy of the keys so that writing an entry does not disturb the enumeration. Each
        /// thread is marked and then joined one at a time, and the map is emptied at the end.
        /// </summary>
        private void stopAllThreadsFindName()
        {
            foreach (Thread thread in new List<Thread>(threadFindContacts.Keys))
            {
                if (threadFindContacts.Keys.Contains(thread))
                {
                    threadFindContacts[thread] = true;
                    thread.Join();
                }
            }
            threadFindContacts.Clear();
        }

        /// <summary>
        /// Swaps in an empty list; searches already started keep the list they were given.
        /// </summary>
        public void Clean()
        {
            cache = new List<ContactWrapper>();
        }

        /// <summary>
        /// The collector is stopped before the search threads are joined.
        /// </summary>
        public void Dispose()
        {
            logger.Trace("Disposing...");
            stopThreadCollect();
            stopAllThreadsFindName();
            logger.Debug("Disposed");
        }
    }
}
