/*
 * Holds the in-memory contact list alongside locally stored favorites, my contacts, recent calls
 * and filtered and monitored phone lists, and runs contact searches on worker threads.
 * FindContacts and FindAllContacts start a thread that scans the cache plus an optional extra list
 * under findLock. The result is posted back through the SynchronizationContext given to the
 * constructor, where OnContactsFound or OnAllContactsFound receive it. The cache is swapped whole,
 * by ReplaceGroup(s) on the calling thread or by Update through a collector thread, and those
 * swaps raise OnUpdated on the context. Dispose joins the collector and any search threads still
 * registered.
 */
using CSPhone.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using NLog;
using System.Collections;
using CSPhone.Controller;
using CSPhoneLib.Model;

namespace CSPhone.Model
{
    public class AContactCache : IDisposable
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Callbacks and result handoffs are posted here, so subscribers run wherever this context
        /// dispatches rather than on the worker threads.
        /// </summary>
        private SynchronizationContext context;

        public Action OnUpdated;
        public Action<string, object, List<ContactWrapper>> OnContactsFound;
        public Action<string, List<ContactWrapper>> OnAllContactsFound;

        /// <summary>
        /// Collector thread started by Update; stopThreadCollect sets shouldStopThreadCollect and
        /// then joins it.
        /// </summary>
        private Thread threadCollect;
        private bool shouldStopThreadCollect;

        /// <summary>
        /// Carries one search's inputs to its worker thread and its results back: contactScope
        /// starts as the cache snapshot and is overwritten with the found contacts before
        /// FinishFindContacts reads it.
        /// </summary>
        private class SearchContact
        {
            public AContactCache contactCache;
            private string _searchString;
            public object searchParam;
            public List<ContactWrapper> additionalList;
            public bool notVisual;
            public string reference;

            public string searchString
            {
                get { return _searchString; }
                set
                {
                    _searchString = value;
                    // Splitting on runs of commas or semicolons with surrounding whitespace and
                    // dropping blank pieces turns "Smith, 123;; Jones" into Smith, 123 and Jones;
                    // an empty value gives an empty list.
                    string[] strings = Regex.Split(value, @"\s*[,;]+\s*", RegexOptions.IgnoreCase);
                    _searchStrings = new List<string>();
                    foreach (string s in strings)
                    {
                        if (!String.IsNullOrWhiteSpace(s))
                            _searchStrings.Add(s);
                    }
                }
            }
            public List<string> searchStrings
            {
                get { return _searchStrings; }
            }
            private List<string> _searchStrings = new List<string>();
            public List<ContactWrapper> contactScope;
            public Thread SearchThread;
        }

        /// <summary>
        /// Maps each registered search thread to a stop flag; the Find methods add entries and
        /// FinishFindContacts removes them on the context thread.
        /// </summary>
        private Dictionary<Thread, bool> threadFindContacts = new Dictionary<Thread, bool>();

        /// <summary>
        /// Searches write OrderNumber on contacts they share, so one search scans at a time.
        /// </summary>
        private readonly object findLock = new object();

        /// <summary>
        /// Type of sort by - ATTENTION - values must be equal
        /// SettingsContainer.SortContactsViewBy enum values
        /// </summary>
        private int _sortContactsViewBy = SettingsContainer.GetSettingInt(SettingType.SortContactsViewBy, false);
        /// <summary>
        /// The backing field is read from settings once, when the cache is created; later changes
        /// reach searches only through this property.
        /// </summary>
        public int SortContactsViewBy
        {
            get { return _sortContactsViewBy; }
            set { _sortContactsViewBy = value; }
        }

        /// <summary>
        /// Kept ordered by group name, which _replaceGroup relies on to splice one group in place.
        /// Searches hold the reference they started with, so a later swap does not alter a running
        /// scan.
        /// </summary>
        private List<ContactWrapper> cache = new List<ContactWrapper>();

        public Dictionary<string, long> Favorites { get; private set; }
        public List<ContactWrapper> MyContacts { get; private set; }
        public List<RecentCall> Recents { get; private set; }
        public List<string> FilteredPhones { get; private set; }
        public List<string> MonitoredPhones { get; private set; }

        /// <summary>
        /// Loads the five locally stored lists synchronously; the contact cache itself stays empty
        /// until Update, ReplaceGroup or ReplaceGroups fills it.
        /// </summary>
        public AContactCache(SynchronizationContext context)
        {
            this.context = context;
            UpdateFavorites();
            UpdateMyContacts();
            UpdateRecents();
            UpdateFilteredPhones();
            UpdateMonitoredPhones();
        }

        /// <summary>
        /// Updates contact cache asynchronously
        /// The only case it should be called - we must update the whole
        /// contact list information for some connected reason
        /// </summary>
        public void Update()
        {
            logger.Trace("Starting contacts cache update procedure...");

            // Joins any previous collector before starting a new one, so at most one collector
            // thread is registered at a time.
            stopThreadCollect();

            threadCollect = new Thread(CollectContactsRun);
            shouldStopThreadCollect = false;
            // The instance is passed as the thread argument because CollectContactsRun is static.
            threadCollect.Start(this);
            
            logger.Debug("Contacts cache update procedure started");
        }

        /// <summary>
        /// Replaces one group of contacts in cache - synchronously
        /// </summary>
        public void ReplaceGroup(ProtoGroupWrapper group)
        {
            logger.Trace("Firing replace group in contacts cache commnad...");
            // The group is spliced into a fresh list and the field is replaced in one assignment,
            // so searches already holding the old list keep scanning a consistent copy.
            List<ContactWrapper> newCache = new List<ContactWrapper>();
            _replaceGroup(group, newCache);
            cache = newCache;
            // OnUpdated runs on the context thread; an exception from a subscriber is logged
            // instead of escaping into the context.
            context.Post(delegate (object param)
            {
                try
                {
                    if (OnUpdated != null)
                        OnUpdated();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unexpected exception in ReplaceGroup->OnUpdated");
                }
            }, null);
            logger.Debug("Replace group in contacts cache command fired");
        }

        /// <summary>
        /// Replaces several groups of contacts in cache - synchronously
        /// </summary>
        public void ReplaceGroups(IList<ProtoGroupWrapper> groups)
        {
            logger.Trace("Firing replace groups in contacts cache command...");
            // Each group is spliced into the result of the previous one, so after the loop the
            // cache holds every replaced group; OnUpdated is posted once for the whole batch.
            foreach (ProtoGroupWrapper group in groups)
            {
                List<ContactWrapper> newCache = new List<ContactWrapper>();
                _replaceGroup(group, newCache);
                cache = newCache;
            }
            context.Post(delegate (object param)
            {
                try
                {
                    if (OnUpdated != null)
                        OnUpdated();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unexpected exception in ReplaceGroups->OnUpdated");
                }
            }, null);
            logger.Debug("Replace groups in contacts cache command fired");
        }

        /// <summary>
        /// Builds the new list as the contacts whose group name sorts before the group, then the
        /// group's new contacts, then those sorting after it. Contacts with exactly the group's
        /// name are dropped, which removes the old version of the group. With groups A, B, C
        /// cached, replacing B gives A, new B, C; a new group D lands at the end.
        /// </summary>
        private void _replaceGroup(ProtoGroupWrapper group, List<ContactWrapper> newCache)
        {
            newCache.AddRange(cache.Where(contact => contact.GroupName.CompareTo(group.Name) < 0));
            foreach (ProtoContactWrapper protoContact in group.ContactsList)
            {
                ContactWrapper contactWrapper = new ContactWrapper(protoContact.Name, group.Name, protoContact.Uniqueid);
                contactWrapper.IsOutlookContact = protoContact.IsOutlookContact;
                contactWrapper.LyncAddress = protoContact.HasLyncAddress ? protoContact.LyncAddress : "";

                foreach (ProtoPhoneWrapper protoPhone in protoContact.PhonesList)
                {
                    // Phonetype is used as a position in the array from Enum.GetValues, which is
                    // sorted by value, not as the enum's numeric value; a position past the end
                    // throws.
                    new PhoneWrapper(contactWrapper, (PhoneType)Enum.GetValues(typeof(PhoneType)).GetValue(protoPhone.Phonetype), protoPhone.Number); // new phone gets collected inside
                }

                newCache.Add(contactWrapper);
            }
            newCache.AddRange(cache.Where(contact => contact.GroupName.CompareTo(group.Name) > 0));
        }

        /// <summary>
        /// Finds several contacts asynchronously (all in search scope - cache + additionalList)
        /// </summary>
        public void FindAllContacts(String key, List<ContactWrapper> additionalList, object searchParam = null)
        {
            logger.Trace("Starting collect all contacts procedure...");
            // The empty search string together with notVisual sends the result to
            // OnAllContactsFound under key. Unless searchParam is a NewCallEvent, a non-null
            // additionalList yields the default view of cache plus extra list, while a null one
            // leaves no terms and yields no contacts.
            SearchContact sc = new SearchContact();
            sc.SearchThread = new Thread(FindContactsRun);
            sc.contactCache = this;
            sc.contactScope = cache;
            sc.searchString = "";
            sc.additionalList = additionalList;
            sc.searchParam = searchParam;
            sc.notVisual = true;
            sc.reference = key;
            // Registered before Start, so Dispose can find and join the thread.
            threadFindContacts.Add(sc.SearchThread, false);
            sc.SearchThread.Start(sc);
            logger.Debug("Collect all contacts procedure started");
        }

        public void FindAllContacts(String key, object searchParam = null)
        {
            // A list passed as searchParam becomes the extra search scope instead of being
            // forwarded as the parameter.
            if (searchParam is List<ContactWrapper>)
                FindAllContacts(key, searchParam as List<ContactWrapper>, null);
            else
                FindAllContacts(key, null, searchParam);
        }

        /// <summary>
        /// Finds several contacts asynchronously
        /// user input is separated with commas or semicolons
        /// </summary>
        public void FindContacts(String searchString, List<ContactWrapper> additionalList, object searchParam = null)
        {
            // notVisual stays false, so the result goes to OnContactsFound together with the
            // original string and searchParam.
            logger.Trace("Starting match specific contacts procedure...");
            SearchContact sc = new SearchContact();
            sc.SearchThread = new Thread(FindContactsRun);
            sc.contactCache = this;
            sc.contactScope = cache;
            sc.searchString = searchString;
            sc.searchParam = searchParam;
            sc.additionalList = additionalList;
            threadFindContacts.Add(sc.SearchThread, false);
            sc.SearchThread.Start(sc);
            logger.Debug("Match specific contacts procedure started");
        }

        public void FindContacts(String searchString, object searchParam = null)
        {
            // Same routing as the FindAllContacts overload: a list argument becomes
            // additionalList.
            if (searchParam is List<ContactWrapper>)
                FindContacts(searchString, searchParam as List<ContactWrapper>, null);
            else
                FindContacts(searchString, null, searchParam);
        }

        /// <summary>
        /// Finds contacts - run under a separate thread
        /// </summary>
        private static void FindContactsRun(object obj)
        {
            SearchContact sc = (SearchContact)obj;

            List<ContactWrapper> contacts = new List<ContactWrapper>();
            // Only one search scans at a time; the result is built under the lock and posted after
            // the lock is released.
            lock (sc.contactCache.findLock)
            {
                // A NewCallEvent selects the incoming-call lookup, which treats the whole search
                // string as one phone number; any other parameter, or none, selects the user
                // search.
                NewCallEvent nce = sc.searchParam as NewCallEvent;
                if (nce == null)
                {
                    contacts = FindContactsByUser(sc);
                }
                else
                {
                    contacts = FindContactsByMatch(sc, nce);
                }
            }
            
            // Results travel back in contactScope, replacing the cache snapshot that was scanned.
            sc.contactScope = contacts;
            sc.contactCache.context.Post(FinishFindContacts, sc);
        }

        /// <summary>
        /// Search process closely connected with an event of an incoming phone call
        /// There are four categories to search within and a specific order
        /// 1) Enterprise Contacts
        /// 2) My Contacts
        /// 3) Local Outlook Contacts
        /// 4) Recents
        /// </summary>
        /// <returns>list of matching contacts</returns>
        private static List<ContactWrapper> FindContactsByMatch(SearchContact sc, NewCallEvent nce)
        {
            List<ContactWrapper> contacts = new List<ContactWrapper>();
            // The trimmed string is normalized as a single number instead of being split into
            // terms; NormalizePhoneNoException is used so a malformed number does not end the
            // search thread.
            string searchNumber = PhoneManager.NormalizePhoneNoException(sc.searchString.Trim());

            // Outlook contacts come from the cache snapshot and the other three categories from
            // additionalList; recents with an empty name are left out.
            var enterpriseContacts = sc.additionalList.Where(c => c.IsEnterprise);
            var outlookContacts = sc.contactScope.Where(c => c.IsOutlookContact);
            var myContacts = sc.additionalList.Where(c => c.IsMyContact);
            var recents = sc.additionalList.Where(c => c.IsRecent && c.Name != "");
            
            // The list order sets the priority. If a number matches both an enterprise contact and
            // a recent call, only the enterprise contact is returned, because the loop stops after
            // the first category with a match.
            var queries = new List<IEnumerable<ContactWrapper>> { enterpriseContacts, myContacts, outlookContacts, recents };
            foreach (var query in queries)
            {
                foreach (ContactWrapper contact in query)
                {
                    if (contact.LookForNormalizedNumberOrExtension(searchNumber)) { contacts.Add(contact); }
                }
                if (contacts.Count > 0) { break; } //finish search if a match was found
            }

            // lexographic sorting of the matching contacts
            contacts.Sort(delegate (ContactWrapper contact1, ContactWrapper contact2)
            {
                return contact1.NameLowerCase.CompareTo(contact2.NameLowerCase);
            });

            return contacts;
        }

        /// <summary>
        /// Chooses one of three searches. With no extra list, each term is matched as a normalized
        /// number against the cache. With an extra list and a blank string, every contact is
        /// returned for the default view. Otherwise each term is matched as a digit string or as a
        /// name.
        /// </summary>
        private static List<ContactWrapper> FindContactsByUser(SearchContact sc)
        {
            List<ContactWrapper> contacts = new List<ContactWrapper>();
            bool empty = false;
            // This branch leaves OrderNumber as it was on every contact.
            if (sc.additionalList == null)
            {
                foreach (string searchString in sc.searchStrings)
                {
                    foreach (ContactWrapper contactIn in sc.contactScope)
                    {
                        if (contactIn.LookForNormalizedNumber(searchString)) { contacts.Add(contactIn); }
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(sc.searchString)) // this is a default view - sorted by category and group
            {
                empty = true;
                if (sc.additionalList != null)
                {
                    foreach (ContactWrapper contactIn in sc.additionalList)
                    {
                        // Clearing OrderNumber here and in the name-search branches resets what an
                        // earlier numeric search wrote.
                        contactIn.OrderNumber = "";
                        contacts.Add(contactIn);
                    }
                }
                foreach (ContactWrapper contactIn in sc.contactScope)
                {
                    contactIn.OrderNumber = "";
                    contacts.Add(contactIn);
                }
            }
            else
            {
                foreach (string searchStringWithmaybeNumber in sc.searchStrings)
                {
                    // A term made only of digits, such as "1234", is matched against phone numbers
                    // with LookForDigitalNumber; "12-34" or "Ann" goes to the name search.
                    bool lookForNumbersOnly = Regex.IsMatch(searchStringWithmaybeNumber.Trim(), @"^\d+$");
                    // The numeric form is trimmed while the name form is only lower-cased, so a
                    // name term keeps any whitespace left at the edges of the whole input.
                    String searchNumber = searchStringWithmaybeNumber.Trim();
                    String searchString = searchStringWithmaybeNumber.ToLower();

                    if (lookForNumbersOnly)
                    {
                        if (sc.additionalList != null)
                        {
                            foreach (ContactWrapper extra in sc.additionalList)
                            {
                                // OrderNumber is set on every contact scanned, matching or not, so
                                // after the scan it holds the last term searched. Searches scan one at
                                // a time (findLock), so no other search writes it during this scan.
                                extra.OrderNumber = searchNumber;
                                if (extra.LookForDigitalNumber(searchNumber)) { contacts.Add(extra); }
                            }
                        }
                        foreach (ContactWrapper contactIn in sc.contactScope)
                        {
                            contactIn.OrderNumber = searchNumber;
                            if (contactIn.LookForDigitalNumber(searchNumber)) { contacts.Add(contactIn); }
                        }
                    }
                    else
                    {
                        if (sc.additionalList != null)
                        {
                            foreach (ContactWrapper contactInOut in sc.additionalList)
                            {
                                contactInOut.OrderNumber = "";
                                if (contactInOut.NameLowerCase.Contains(searchString)) { contacts.Add(contactInOut); }
                            }
                        }
                        foreach (ContactWrapper contactIn in sc.contactScope)
                        {
                            contactIn.OrderNumber = "";
                            // Cache contacts also match when their Lync address equals the
                            // lower-cased term exactly; extra-list contacts are matched by name
                            // only.
                            if (contactIn.NameLowerCase.Contains(searchString) ||
                                (contactIn.HasLyncAddress && contactIn.LyncAddress.Equals(searchString)))
                            {
                                contacts.Add(contactIn);
                            }
                        }
                    }
                }
            }

            // The default view puts my contacts first, then enterprise contacts, then orders by
            // group name and finally by the sort setting; the bool comparisons are negated so true
            // sorts first, since true.CompareTo(false) is 1.
            if (empty)
            {
                // default view sorting
                contacts.Sort(delegate (ContactWrapper contact1, ContactWrapper contact2)
                {
                    // custom contacts first
                    int sorter = -contact1.IsMyContact.CompareTo(contact2.IsMyContact);
                    if (sorter != 0)
                    {
                        return sorter;
                    }

                    // Enterprise contacts second
                    sorter = -contact1.IsEnterprise.CompareTo(contact2.IsEnterprise);
                    if (sorter != 0)
                    {
                        return sorter;
                    }

                    // and exterprise within - sorted by the fields
                    // group name
                    sorter = contact1.GroupName.CompareTo(contact2.GroupName);
                    if (sorter != 0)
                    {
                        return sorter;
                    }

                    bool bothNotMissing = contact1.FirstPhone != null && contact2.FirstPhone != null;
                    // rest
                    int contactVal = 0;
                    // In FirstPhone order contacts without a phone go last and ties fall back to
                    // name; in Name order, ties on name put a contact without a phone first and
                    // then compare displayed numbers.
                    switch (sc.contactCache._sortContactsViewBy)
                    {
                        case (int)SettingsContainer.SortContactsViewBy.FirstPhone:
                            if (contact1.FirstPhone == null && contact2.FirstPhone != null)
                                contactVal = 1;
                            if (contact1.FirstPhone != null && contact2.FirstPhone == null)
                                contactVal = -1;
                            if (contactVal == 0 && bothNotMissing)
                                contactVal = contact1.FirstPhone.DisplayNumberExt.CompareTo(contact2.FirstPhone.DisplayNumberExt);
                            if (contactVal == 0)
                                contactVal = contact1.NameLowerCase.CompareTo(contact2.NameLowerCase);
                            break;

                        case (int)SettingsContainer.SortContactsViewBy.Name:
                        default:
                            contactVal = contact1.NameLowerCase.CompareTo(contact2.NameLowerCase);
                            if (contactVal == 0 && contact1.FirstPhone == null && contact2.FirstPhone != null)
                                contactVal = -1;
                            if (contactVal == 0 && contact1.FirstPhone != null && contact2.FirstPhone == null)
                                contactVal = 1;
                            if (contactVal == 0 && bothNotMissing)
                                contactVal = contact1.FirstPhone.DisplayNumberExt.CompareTo(contact2.FirstPhone.DisplayNumberExt);
                            break;
                    }

                    return contactVal;
                });
            }
            else
            {
                // Each term is scanned separately and the extra list may overlap the cache, so one
                // contact can be added several times; grouping by Id keeps its first occurrence.
                // The default view skips this step.
                contacts = contacts.GroupBy(contact => contact.Id).Select(grp => grp.First()).ToList();

                // lexographic sorting otherwise
                contacts.Sort(delegate (ContactWrapper contact1, ContactWrapper contact2)
                {
                    return contact1.NameLowerCase.CompareTo(contact2.NameLowerCase);
                });
            }
            return contacts;
        }

        /// <summary>
        /// Rebuilds the contact cache - run under a separate thread
        /// </summary>
        private static void CollectContactsRun(object obj)
        {
            // The fresh list and the cache instance travel to FinishCollect in an ArrayList,
            // because Post carries a single state object, and the list is installed on the context
            // thread.
            AContactCache contactCache = (AContactCache)obj;
            List<ContactWrapper> contacts = new List<ContactWrapper>();

            logger.Trace("Updating contacts cache...");

            contactCache.context.Post(FinishCollect, new ArrayList() { contactCache, contacts });
            logger.Debug("Contacts cache update finished");
        }

        /// <summary>
        /// Adds a phone of the given type only when value has non-whitespace text; null and blank
        /// values are skipped.
        /// </summary>
        private void CheckAndAdd(ContactWrapper contact, PhoneType key, String value)
        {
            if (value == null) return;
            if (value.Trim().Equals("")) return;
            new PhoneWrapper(contact, key, value); // new phone gets collected inside
        }

        public void UpdateFavorites()
        {
            Favorites = LocalStorage.GetFavorites();
        }

        public void UpdateMyContacts()
        {
            List<ContactWrapper> myContacts = LocalStorage.GetMyContacts();
            // The list is loaded outside the lock; only the reference swap is locked.
            lock (this)
            {
                MyContacts = myContacts;
            }
        }

        public void UpdateRecents()
        {
            Recents = LocalStorage.GetRecentCalls();
        }

        private void UpdateFilteredPhones()
        {
            FilteredPhones = LocalStorage.GetFilteredPhones();
        }

        private void UpdateMonitoredPhones()
        {
            MonitoredPhones = LocalStorage.GetMonitoredPhones();
        }

        public void SetFilteredPhones(List<String> phones)
        {
            // The storage write and the field update share one lock with SetMonitoredPhones and
            // UpdateMyContacts, so two callers cannot interleave them and leave the stored and
            // in-memory lists different.
            lock (this)
            {
                LocalStorage.SetFilteredEnterprisePhones(phones);
                FilteredPhones = phones;
            }
        }

        public void SetMonitoredPhones(List<String> phones)
        {
            lock (this)
            {
                LocalStorage.SetMonitoredEnterprisePhones(phones);
                MonitoredPhones = phones;
            }
        }

        /// <summary>
        /// Asigns a variable to a new contact cache
        /// </summary>
        private static void FinishCollect(object obj)
        {
            try
            {
                AContactCache contactCache = (AContactCache)((ArrayList)obj)[0];
                List<ContactWrapper> cache = (List<ContactWrapper>)((ArrayList)obj)[1];
                // With threadCollect cleared, a later Update or Dispose has no finished thread to
                // join.
                contactCache.threadCollect = null;
                contactCache.cache = cache;

                logger.Debug("Replace contacts cache with updated version");

                if (contactCache.OnUpdated != null)
                    contactCache.OnUpdated();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unexpected exception in FinishCollect");
            }
        }

        /// <summary>
        /// Hands the found contacts over to the subscribers
        /// </summary>
        private static void FinishFindContacts(object obj)
        {
            try
            {
                SearchContact sc = (SearchContact)obj;
                // The search is unregistered before its result is delivered, so Dispose no longer
                // joins it.
                sc.contactCache.threadFindContacts.Remove(sc.SearchThread);
                logger.Debug("Find contacts finished");
                // A notVisual search whose OnAllContactsFound has no handler falls through to
                // OnContactsFound.
                if (sc.notVisual && sc.contactCache.OnAllContactsFound != null)
                {
                    sc.contactCache.OnAllContactsFound(sc.reference, sc.contactScope);
                }
                else if (sc.contactCache.OnContactsFound != null)
                {
                    sc.contactCache.OnContactsFound(sc.searchString, sc.searchParam, sc.contactScope);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unexpected exception in FinishFindContacts");
            }
        }

        /// <summary>
        /// Producing list of contacts that befinning with searched formatted or unformatted (digit) string
        /// </summary>
        /// <param name="searchString">User searched string or "" value</param>
        /// <param name="lookForNumbersOnly">Force numeric-only search</param>
        public List<ContactWrapper> Check(String searchString, bool lookForNumbersOnly = false)
        {
            // Runs on the calling thread over the cache only, without an extra list and without
            // taking findLock.
            List<ContactWrapper> contacts = new List<ContactWrapper>();
            // Digits-only input forces the numeric search even when the flag is false; when the
            // flag is passed as true, a blank string goes to the numeric branch rather than
            // show-all.
            lookForNumbersOnly = lookForNumbersOnly || Regex.IsMatch(searchString.Trim(), @"^\d+$");
            String searchNumber = searchString.Trim();
            String _searchString = searchString.ToLower();

            if (lookForNumbersOnly)
            {
                foreach (ContactWrapper contactIn in cache)
                {
                    contactIn.OrderNumber = searchNumber;
                    if (contactIn.LookForDigitalNumber(searchNumber)) { contacts.Add(contactIn); }
                }
            }
            else if (string.IsNullOrWhiteSpace(_searchString))
            {
                foreach (ContactWrapper contactIn in cache)
                {
                    contactIn.OrderNumber = "";
                    contacts.Add(contactIn);
                }
            }
            else
            {
                foreach (ContactWrapper contactInOut in cache)
                {
                    contactInOut.OrderNumber = "";
                    if (contactInOut.NameLowerCase.Contains(_searchString)) { contacts.Add(contactInOut); }
                }
            }
            return contacts;
        }

        public List<PhoneWrapper> GetPhones(string searchNumber)
        {
            List<PhoneWrapper> list = new List<PhoneWrapper>();
            foreach (ContactWrapper contactIn in cache)
            {
                foreach (PhoneWrapper phone in contactIn.Phones.Values)
                {
                    // Matching is exact string equality on NormalizedNumber, so searchNumber must
                    // already be normalized the same way.
                    if (phone.NormalizedNumber.Equals(searchNumber)) { list.Add(phone); }
                }
            }
            return list;
        }

        private void stopThreadCollect()
        {
            if (threadCollect != null)
            {
                if (!shouldStopThreadCollect)
                {
                    shouldStopThreadCollect = true;
                }
                // Join blocks the caller until the collector thread has ended.
                threadCollect.Join();
                threadCollect = null;
            }
        }

        private void stopAllThreadsFindName()
        {
            // The keys are copied so the dictionary can be written inside the loop, and threads no
            // longer registered are skipped. Each join blocks until that search ends, and the map
            // is emptied afterwards.
            List<Thread> threads = new List<Thread>(threadFindContacts.Keys);
            foreach (Thread thread in threads)
            {
                if (threadFindContacts.Keys.Contains(thread))
                {
                    threadFindContacts[thread] = true;
                    thread.Join();
                }
            }
            threadFindContacts.Clear();
        }

        public void Clean()
        {
            // Swaps in an empty list without raising OnUpdated; searches already running keep
            // their snapshot.
            cache = new List<ContactWrapper>();
        }

        public void Dispose()
        {
            logger.Trace("Disposing...");
            // wait for all collect and find threads
            stopThreadCollect();
            stopAllThreadsFindName();
            logger.Debug("Disposed");
        }
    }
}
