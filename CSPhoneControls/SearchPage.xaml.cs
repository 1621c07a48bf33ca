/*
 * Holds the state and input handling for the contact search page of a WPF phone client. It keeps a
 * flat contact list, a grouped list with group header rows, an enterprise phone list for the tile
 * view, favorites, and recent calls grouped by date. Handlers on the source collections keep the
 * derived lists, group sizes and favorites in step. Settings from SettingsContainer decide
 * filtering, sort order and which groups start open, and UpdateSettings reapplies them. Clicks,
 * key presses and routed commands mostly resolve the contact under the pointer and raise an event
 * for the host to act on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Input;
using CSPhone.Model;
using CSPhone.Controller;
using System.Windows.Controls.Primitives;
using CSPhone.Common;
using System.Windows.Media.Animation;
using CSPhoneSettings;
using CSPhoneLib.Model;

namespace CSPhoneControls
{
    /// <summary>
    /// Interaction logic for SearchPage.xaml
    /// </summary>
    public partial class SearchPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The collection handlers are hooked before UpdateSettings runs. UpdateSettings rebuilds
        /// favorites by clearing and refilling favoriteIDs, and that rebuild only reaches
        /// favoriteContactList through FavoriteIDsChanged.
        /// </summary>
        public SearchPage()
        {
            InitializeComponent();

            backHeader.mClose.ToolTip = "Hide program to system tray and let it run in background";

            // These go through the property setters, so the derived TextNewVoicemail,
            // HaveVoiceMail and HaveRingingPhones notifications are raised along with them.
            NewVoicemail = 0;
            NewUrgentVoicemail = 0;
            RingingPhones = 0;

            AddFavoriteFirst = SettingsContainer.GetSettingBool(SettingType.AddFavoriteFirst, false);
            SortFavoritesByName = SettingsContainer.GetSettingBool(SettingType.SortFavoritesByName, false);
            // Both view buttons are set from one setting as a complementary pair, and the same
            // holds for the two receptionist filter options below. Only ViewTileByDefault and
            // ReceptionistShowAllPhones are saved back, in SaveViewSettings.
            ButtonUserView.IsChecked = !SettingsContainer.GetSettingBool(SettingType.ViewTileByDefault, false);
            ButtonTileView.IsChecked = SettingsContainer.GetSettingBool(SettingType.ViewTileByDefault, false);
            ShowAllEnterprisePhones.IsChecked = SettingsContainer.GetSettingBool(SettingType.ReceptionistShowAllPhones, false);
            ShowSelectedOnly.IsChecked = !SettingsContainer.GetSettingBool(SettingType.ReceptionistShowAllPhones, false);

            contactList.CollectionChanged += ContactListChanged;
            enterpriseContactList.CollectionChanged += enterpriseContactList_CollectionChanged;
            favoriteIDs.CollectionChanged += FavoriteIDsChanged;

            // Passing true for handledEventsToo means Thumb_DragDelta still receives column-header
            // drag events that another element has already marked handled. This lets it enforce
            // minimum column widths while the user drags.
            mListView.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);

            UpdateSettings();
        }

        /// <summary>
        /// Sorts a copy of enterpriseContactList using the mode in sortTiledViewBy. Mode 0 sorts by
        /// extension, 1 by Name, 2 by SecondName, 3 by display number, and 4 puts registered phones
        /// first. Any other value leaves the copy in its current order, so nothing moves. The live
        /// collection is rewritten only when the new order differs. The tile counts are recomputed
        /// at the end either way.
        /// </summary>
        public void SortEnterpriseCollection()
        {
            List<ContactWrapper> contactsSorted = enterpriseContactList.ToList<ContactWrapper>();

            if (sortTiledViewBy == 0)
                contactsSorted.Sort((contact1, contact2) => contact1.FirstPhone.Ext.CompareTo(contact2.FirstPhone.Ext));
            if (sortTiledViewBy == 1)
                contactsSorted.Sort((contact1, contact2) =>
                                {
                                    int cmpRes = contact1.Name.CompareTo(contact2.Name);

                                    // If either name is empty, the comparison is inverted so
                                    // nameless entries sort after named ones. For example, ""
                                    // against "Anna" compares negative, is flipped to positive,
                                    // and the empty name goes last. Two empty names still compare
                                    // as 0 and fall through to the extension.
                                    if (contact1.Name.Equals("") || contact2.Name.Equals(""))
                                        cmpRes = -cmpRes;

                                    // Equal names are ordered by extension, so the result is
                                    // stable from one call to the next.
                                    if (cmpRes == 0)
                                        cmpRes = contact1.FirstPhone.Ext.CompareTo(contact2.FirstPhone.Ext);

                                    return cmpRes;
                                });
            if (sortTiledViewBy == 2)
                contactsSorted.Sort((contact1, contact2) =>
                                {
                                    int cmpRes = contact1.SecondName.CompareTo(contact2.SecondName);

                                    if (contact1.SecondName.Equals("") || contact2.SecondName.Equals(""))
                                        cmpRes = -cmpRes;

                                    if (cmpRes == 0)
                                        cmpRes = contact1.FirstPhone.Ext.CompareTo(contact2.FirstPhone.Ext);

                                    return cmpRes;
                                });
            if (sortTiledViewBy == 3)
                contactsSorted.Sort((contact1, contact2) => contact1.FirstPhone.DisplayNumber.CompareTo(contact2.FirstPhone.DisplayNumber));
            // In mode 4, a NotRegistered phone sorts after any other status. Two phones on the
            // same side of that split are ordered by extension.
            if (sortTiledViewBy == 4)
                contactsSorted.Sort((contact1, contact2) => (contact1.FirstPhone.PhoneStatus == PhoneStatusType.NotRegistered && contact2.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered) ? 1 :
                                                             (contact1.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered && contact2.FirstPhone.PhoneStatus == PhoneStatusType.NotRegistered) ? -1 :
                                                             contact1.FirstPhone.Ext.CompareTo(contact2.FirstPhone.Ext));

            // The sorted copy and the live collection are walked in lockstep. Any position where
            // the items differ, or any difference in length, sets move.
            bool move = false;
            var sortedEnumerator = contactsSorted.GetEnumerator();
            var liveEnumerator = enterpriseContactList.GetEnumerator();

            while (true)
            {
                if (sortedEnumerator.Current != liveEnumerator.Current)
                    move = true;

                bool hasSorted = sortedEnumerator.MoveNext();
                bool hasLive = liveEnumerator.MoveNext();

                if (hasSorted != hasLive)
                    move = true;

                if (!hasSorted || !hasLive)
                    break;
            }

            if (move)
            {
                // _isSorting makes enterpriseContactList_CollectionChanged skip its counting for
                // the Clear and for each Add. The single explicit call after the loop then
                // recounts once.
                _isSorting = true;
                enterpriseContactList.Clear();

                foreach (ContactWrapper contact in contactsSorted)
                    enterpriseContactList.Add(contact);

                _isSorting = false;
            }

            // Called with null arguments. The handler never reads them, so this just forces the
            // tile counts to be recalculated.
            enterpriseContactList_CollectionChanged(null, null);
        }

        /// <summary>
        /// Recomputes both tile counters unless a sort is rewriting the list. For example, take 10
        /// phones, 3 of them NotRegistered, and 4 with IsFiltered set (1 of those unregistered).
        /// With HideTiledUnregisteredPhones on, All is 7 and Selected is 3. With it off, All is 10
        /// and Selected is 4.
        /// </summary>
        public void enterpriseContactList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!_isSorting)
            {
                AllTiledPhones = enterpriseContactList.Count(c => c.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered || !HideTiledUnregisteredPhones);
                SelectedTiledPhones = enterpriseContactList.Count(c => c.IsFiltered && (c.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered || !HideTiledUnregisteredPhones));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // The delegate is copied into a local first, so an unsubscribe between the null check
            // and the call cannot leave it null.
            var handler = PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Refills the existing collection instead of replacing it, so anything bound to
        /// FilteredPhonesList keeps seeing the same instance.
        /// </summary>
        public void SetFilteredPhones(List<string> filteredPhones)
        {
            filteredPhonesList.Clear();
            foreach (string filteredPhone in filteredPhones)
                filteredPhonesList.Add(filteredPhone);
        }

        /// <summary>
        /// Rebuilds the flat and grouped recent lists from newRecents in the given order. A new
        /// header starts whenever a call's GroupName differs from the previous one, so a group's
        /// calls must be adjacent to share one header. GroupSize counts every call in a group.
        /// Calls are added as rows only under expanded headers.
        /// </summary>
        public void SetRecents(List<RecentCall> newRecents)
        {
            // The old headers are captured before the lists are cleared, so each group's expanded
            // state can be carried over to the new header with the same name.
            var oldRecentGroups = groupedRecentCallsList.Where(group => group.IsGroup).ToList();
            recentCallsList.Clear();
            groupedRecentCallsList.Clear();

            ContactGroup currentGroup = null;
            bool openRecents = SettingsContainer.GetSettingBool(SettingType.AutoOpenRecentCalls, false),
                 openRecentsFirstGroup = SettingsContainer.GetSettingBool(SettingType.AutoOpenLastRecentCalls, false),
                 first = true;
            foreach (RecentCall recent in newRecents)
            {
                recentCallsList.Add(recent);

                // Add group item
                if (currentGroup == null || !currentGroup.Name.Equals(recent.GroupName))
                {
                    ContactGroup newGroup = new ContactGroup(recent.GroupName, true);
                    ContactGroup oldGroup = oldRecentGroups.FirstOrDefault(group => group.GroupName.Equals(recent.GroupName)) as ContactGroup;
                    // When there is no old header, the expression reads as (first &&
                    // openRecentsFirstGroup) || openRecents. With only AutoOpenLastRecentCalls on,
                    // just the first group opens. With AutoOpenRecentCalls on, every new group
                    // opens.
                    newGroup.IsExpanded = oldGroup != null ? oldGroup.IsExpanded :
                                          first && openRecentsFirstGroup || openRecents;
                    groupedRecentCallsList.Add(newGroup);
                    currentGroup = newGroup;
                    first = false;
                }

                currentGroup.GroupSize++;
                if (currentGroup.IsExpanded)
                    groupedRecentCallsList.Add(recent);
            }

            // RecentSize is the number of calls passed in, including those under collapsed
            // headers.
            SetValue(RecentSizeProperty, newRecents.Count);
        }

        /// <summary>
        /// Clearing favoriteIDs raises a Reset, which empties favoriteContactList but leaves
        /// LocalStorage untouched. Each id added afterwards raises an Add, which matches the id
        /// against contactList. Ids with no loaded contact stay in favoriteIDs and favOrder until
        /// ContactListChanged sees that contact.
        /// </summary>
        public void SetFavorites(Dictionary<string, long> newfavorites)
        {
            favoriteIDs.Clear();
            favOrder.Clear();
            favoriteContactList.Clear();
            // High-water mark of the favorite count passed in. It never decreases.
            MaxFavoritesLoaded = Math.Max(MaxFavoritesLoaded, newfavorites.Count);
            foreach (var favPair in newfavorites)
            {
                favOrder.Add(favPair.Key, favPair.Value);
                favoriteIDs.Add(favPair.Key);
            }
            // FavoriteSize counts favorites matched to a loaded contact, not the number of ids.
            SetValue(FavoriteSizeProperty, favoriteContactList.Count);
        }

        public bool AddFavoriteFirst { get; set; }
        public bool SortFavoritesByName { get; set; }

        public string Caption { get { return SettingsMain.Label["AppFullName"]; } }

        public Header BackHeader { get { return backHeader; } }

        /// <summary>
        /// The control raises these events when they have subscribers and leaves the actual action
        /// to the host.
        /// </summary>
        public event EventHandler AboutClick;
        public event EventHandler MyAccountClick;
        public event EventHandler OptionsClick;
        public event EventHandler ViewTileSettingsClick;
        public event EventHandler CancelClick;
        public event EventHandler DisableOutlookPluginClick;
        public event EventHandler LogoutClick;
        public event EventHandler SearchFieldChanged;

        public event Action VoicemailClick;
        public event Action<ContactWrapper> PickupCall;
        public event Action<ContactWrapper> TransferTo;
        public event Action<ContactWrapper> CallContact;
        public event Action<ContactWrapper> ShowOutlookContact;
        public event Action<ContactWrapper> RemoveContact;
        public event Action<ContactWrapper> EditContact;
        public event Action<string, string> CallNumber;
        public event Action<string, string> TransferNumber;
        public event Action AddNewContact;
        public event Action ShowDialPad;
        public event Action ShowMonitoringPad;
        public event Action BeginTransferClick;
        public event Action CompleteTransferClick;
        public event Action CancelCompleteTransferClick;
        public event Action CancelTransferClick;

        public event Action SelectedChanged;
        public event Action BeforeTileViewChanged;
        public event Action AfterTileViewChanged;

        /// <summary>
        /// Returns the current dictionary. A Reset in ContactListChanged replaces it, so a
        /// reference kept by a caller then points at the previous set of groups.
        /// </summary>
        public Dictionary<string, ContactGroup> Groups { get { return groups; } }

        public ObservableCollection<ContactWrapper> ContactList { get { return contactList; } }
        public ObservableCollection<ContactWrapper> GroupedContactList { get { return groupedContactList; } }
        public ObservableCollection<ContactWrapper> EnterpriseContactList { get { return enterpriseContactList; } }

        public ObservableCollection<RecentCall> RecentCallsList { get { return recentCallsList; } }
        public ObservableCollection<string> FilteredPhonesList { get { return filteredPhonesList; } }
        public ObservableCollection<ContactWrapper> GroupedRecentCallsList { get { return groupedRecentCallsList; } }

        public ObservableCollection<ContactWrapper> FavoriteContactList { get { return favoriteContactList; } }
        public ObservableCollection<string> FavoriteIDs { get { return favoriteIDs; } }

        /// <summary>
        /// The setter raises notifications every time, even when the value is unchanged, and also
        /// notifies the bound display string.
        /// </summary>
        public int AllTiledPhones
        {
            get
            {
                return _allTiledPhones;
            }
            set
            {
                _allTiledPhones = value;
                OnPropertyChanged("AllTiledPhones");
                OnPropertyChanged("AllTiledPhonesDisplay");
            }
        }
        public int SelectedTiledPhones
        {
            get
            {
                return _selectedTiledPhones;
            }
            set
            {
                _selectedTiledPhones = value;
                OnPropertyChanged("SelectedTiledPhones");
                OnPropertyChanged("SelectedTiledPhonesDisplay");
            }
        }
        /// <summary>
        /// Display strings for the tile filter buttons. They are refreshed through the
        /// notifications raised by the count setters.
        /// </summary>
        public string SelectedTiledPhonesDisplay { get { return "My Group: " + SelectedTiledPhones; } }
        public string AllTiledPhonesDisplay { get { return "All: " + AllTiledPhones; } }

        /// <summary>
        /// Each voicemail counter setter also notifies TextNewVoicemail and HaveVoiceMail, because
        /// both are computed from the two counters.
        /// </summary>
        public int NewVoicemail
        {
            get
            {
                return _newVoicemail;
            }
            set
            {
                _newVoicemail = value;
                OnPropertyChanged("NewVoicemail");
                OnPropertyChanged("TextNewVoicemail");
                OnPropertyChanged("HaveVoiceMail");
            }
        }
        public int NewUrgentVoicemail
        {
            get
            {
                return _newUrgentVoicemail;
            }
            set
            {
                _newUrgentVoicemail = value;
                OnPropertyChanged("NewUrgentVoicemail");
                OnPropertyChanged("TextNewVoicemail");
                OnPropertyChanged("HaveVoiceMail");
            }
        }
        public int RingingPhones
        {
            get
            {
                return _ringingPhones;
            }
            set
            {
                _ringingPhones = value;
                OnPropertyChanged("RingingPhones");
                OnPropertyChanged("HaveRingingPhones");
            }
        }
        public bool HaveRingingPhones { get { return _ringingPhones != 0; } }
        public bool HaveVoiceMail { get { return NewVoicemail + NewUrgentVoicemail != 0; } }
        /// <summary>
        /// Urgent comes first. For example, 2 urgent and 5 new gives "2/5 new". Both zero gives "No
        /// new".
        /// </summary>
        public string TextNewVoicemail { get { return HaveVoiceMail ? _newUrgentVoicemail + "/" + _newVoicemail + " new" : "No new"; } }
        /// <summary>
        /// Only an actual change does anything. BeforeTileViewChanged fires while the old value is
        /// still in place. AfterTileViewChanged fires after the new value and its notification.
        /// </summary>
        public bool TileView
        {
            get
            {
                return _tileView;
            }
            set
            {
                if (_tileView != value)
                {
                    if (BeforeTileViewChanged != null)
                        BeforeTileViewChanged();

                    _tileView = value;
                    OnPropertyChanged("TileView");

                    if (AfterTileViewChanged != null)
                        AfterTileViewChanged();
                }
            }
        }

        /// <summary>
        /// Raises a notification only when the value actually changes.
        /// </summary>
        public bool SmallTiles
        {
            get
            {
                return _smallTiles;
            }
            set
            {
                if (_smallTiles != value)
                {
                    _smallTiles = value;
                    OnPropertyChanged("SmallTiles");
                }
            }
        }

        public string LoginName
        {
            get
            {
                return _LoginName;
            }
            set
            {
                _LoginName = value;
                OnPropertyChanged("LoginName");
            }
        }

        public string LoginNumber
        {
            get
            {
                return _LoginNumber;
            }
            set
            {
                _LoginNumber = value;
                OnPropertyChanged("LoginNumber");
            }
        }

        public bool StatusIsRinging { get { return _LoginStatus == ExtendedPhoneStatusType.Ringing; } }
        /// <summary>
        /// Besides notifying the dependent CanTransfer and StatusIsRinging, the setter directly
        /// checks CheckAvailable when the status is DND and unchecks it otherwise.
        /// </summary>
        public ExtendedPhoneStatusType LoginStatus
        {
            get
            {
                return _LoginStatus;
            }
            set
            {
                _LoginStatus = value;
                // Leaving the in-call (Busy) state ends transfer mode.
                if (_LoginStatus != ExtendedPhoneStatusType.Busy)
                    IsTransferring = false;
                OnPropertyChanged("LoginStatus");
                OnPropertyChanged("CanTransfer");
                OnPropertyChanged("StatusIsRinging");
                CheckAvailable.IsChecked = _LoginStatus == ExtendedPhoneStatusType.DND;
            }
        }

        /// <summary>
        /// A transfer can only be started from the Busy state. The LoginStatus setter also cancels
        /// transfer mode for any other state.
        /// </summary>
        public bool CanTransfer { get { return _LoginStatus == ExtendedPhoneStatusType.Busy; } }

        /// <summary>
        /// Turning transfer mode off also clears CanCompleteTransfer. That keeps
        /// IsTransferringAndNotCanComplete false once no transfer is running.
        /// </summary>
        public bool IsTransferring
        {
            get
            {
                return _isTransferring;
            }
            set
            {
                _isTransferring = value;
                if (!_isTransferring)
                    CanCompleteTransfer = false;

                OnPropertyChanged("IsTransferring");
                OnPropertyChanged("IsTransferringAndNotCanComplete");
            }
        }

        public bool CanCompleteTransfer
        {
            get
            {
                return _canCompleteTransfer;
            }
            set
            {
                _canCompleteTransfer = value;
                OnPropertyChanged("CanCompleteTransfer");
                OnPropertyChanged("IsTransferringAndNotCanComplete");
            }
        }

        /// <summary>
        /// True while a transfer is running but cannot yet be completed. Both setters above notify
        /// it.
        /// </summary>
        public bool IsTransferringAndNotCanComplete { get { return _isTransferring && !_canCompleteTransfer;} }

        public string TransferToName
        {
            get
            {
                return _transferToName;
            }
            set
            {
                _transferToName = value;
                OnPropertyChanged("TransferToName");
            }
        }

        public string TransferToNumber
        {
            get
            {
                return _transferToNumber;
            }
            set
            {
                _transferToNumber = value;
                OnPropertyChanged("TransferToNumber");
                OnPropertyChanged("HavePostDial");
            }
        }

        /// <summary>
        /// Expects a non-null TransferToNumber; the field starts as an empty string. A comma, p or
        /// P anywhere in the number makes this true.
        /// </summary>
        public bool HavePostDial { get { return TransferToNumber.Contains(",") || TransferToNumber.Contains("p") || TransferToNumber.Contains("P"); } }

        /// <summary>
        /// Keeps favoriteContactList in step with favoriteIDs. Added ids are looked up in
        /// contactList, and an id with no loaded contact is left pending. Removed ids are also
        /// deleted from LocalStorage and favOrder. A Reset clears only the displayed list.
        /// FavoriteSize is refreshed after every action.
        /// </summary>
        private void FavoriteIDsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (string newItem in e.NewItems)
                    {
                        foreach (var anycontact in contactList)
                        {
                            if (anycontact.Id.Equals(newItem))
                            {
                                AddToFavoriteList(anycontact);
                                break;
                            }
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    // Only Add, Remove and Reset are handled. Moves and replacements on
                    // favoriteIDs end in an exception.
                    throw new Exception("Not supported here");
                case NotifyCollectionChangedAction.Remove:
                    foreach (string removedItem in e.OldItems)
                    {
                        foreach (var anycontact in favoriteContactList)
                        {
                            if (anycontact.Id == removedItem)
                            {
                                ContactWrapper removedContact = anycontact;

                                LocalStorage.RemoveFavorite(removedContact);
                                // The loop breaks right after removing the item, because
                                // continuing to enumerate a collection that was just modified
                                // would throw.
                                favoriteContactList.Remove(removedContact);
                                favOrder.Remove(removedContact.Id);
                                break;
                            }
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    throw new Exception("Not supported here");
                case NotifyCollectionChangedAction.Reset:
                    favoriteContactList.Clear();
                    break;
            }
            SetValue(FavoriteSizeProperty, favoriteContactList.Count);
        }

        /// <summary>
        /// Inserts c before the first entry whose key is greater. This keeps the list ordered by
        /// name or by FavoriteOrder, depending on SortFavoritesByName. A contact already present is
        /// skipped. Entries with equal keys go after the existing ones. For example, with orders 1,
        /// 3, 5, inserting 4 lands before 5 at index 2.
        /// </summary>
        private void AddToFavoriteList(ContactWrapper c)
        {
            if (favoriteContactList.Contains(c))
                return;

            ContactWrapper before;
            if (SortFavoritesByName)
            {
                // Names are compared in their lowercased form, so case does not affect the order.
                before = favoriteContactList.FirstOrDefault(a => a.NameLowerCase.CompareTo(c.NameLowerCase) > 0);
                if (before != null)
                    favoriteContactList.Insert(favoriteContactList.IndexOf(before), c);
                else
                    favoriteContactList.Add(c);
            }
            else
            {
                // Added at the end or at the begining, so we need to iter throug whole sorted list
                before = favoriteContactList.FirstOrDefault(a => a.FavoriteOrder.CompareTo(c.FavoriteOrder) > 0);
                if (before != null)
                    favoriteContactList.Insert(favoriteContactList.IndexOf(before), c);
                if (before == null)
                    favoriteContactList.Add(c);
            }
        }

        /// <summary>
        /// Decides whether a row may appear in the grouped contact list. A group header is hidden
        /// only when its Id is in HiddenGroups, and recent calls always show. A contact must pass
        /// every enabled filter, and its GroupName must not be in HiddenGroups. The unregistered
        /// filter only applies to enterprise contacts.
        /// </summary>
        private bool IsContactOrGroupVisible(ContactWrapper x)
        {
            return x.IsGroup ? !HiddenGroups.Contains(x.Id) :
                               x.IsRecent ? true :
                               (!hideContactsWithoutName || !String.IsNullOrWhiteSpace(x.NameLowerCase))
                                && (!hideContactsWithoutNumber || x.IsAnyNumber)
                                && (!hideUnregisteredPhones || !x.IsEnterprise || x.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered)
                                && !HiddenGroups.Contains(x.GroupName);
        }

        /// <summary>
        /// Counts the contacts that would be visible under the same rules as
        /// IsContactOrGroupVisible, plus recents, and leaves group headers out. CollectionSize
        /// changes only when this method is called.
        /// </summary>
        public void UpdateCollectionSize()
        {
            SetValue(CollectionSizeProperty, contactList.Count(x => x.IsRecent || (!x.IsGroup && !HiddenGroups.Contains(x.GroupName)
                                                                              && (!hideContactsWithoutName || !String.IsNullOrWhiteSpace(x.NameLowerCase))
                                                                              && (!hideUnregisteredPhones || !x.IsEnterprise || x.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered)
                                                                              && (!hideContactsWithoutNumber || x.IsAnyNumber))));
        }

        /// <summary>
        /// Updates groupedContactList from a change to contactList. While a search term is set, the
        /// list is flat, with visible matches and no headers, and group sizes are not touched.
        /// Without a search term it keeps headers, group sizes and the expanded state, and
        /// refreshes favorite entries from reloaded contacts.
        /// </summary>
        private void ContactListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(SearchField))
            {
                /* SearchField changed, rebuild whole groupedContactList */
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (ContactWrapper cnew in e.NewItems)
                        {
                            if (IsContactOrGroupVisible(cnew))
                                groupedContactList.Add(cnew);
                        }
                        break;
                    case NotifyCollectionChangedAction.Move:
                        throw new Exception("Not supported here");
                    case NotifyCollectionChangedAction.Remove:
                        foreach (ContactWrapper cremove in e.OldItems)
                        {
                            groupedContactList.Remove(cremove);
                        }
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        throw new Exception("Not supported here");
                    case NotifyCollectionChangedAction.Reset:
                        groupedContactList.Clear();
                        break;
                }
            }
            else
            {
                /* Only something is added. Just update groupedContactList */
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // Read once per change batch. It is the expanded state for a new group
                        // that has no remembered state in oldGroups.
                        Boolean openContacts = SettingsContainer.GetSettingBool(SettingType.AutoOpenContactGroups, false);
                        foreach (ContactWrapper cnew in e.NewItems)
                        {
                            // A favorite that arrives again replaces its old object at the same
                            // position in favoriteContactList and keeps its FavoriteOrder.
                            // LocalStorage is rewritten only when the Hash differs.
                            if (favoriteIDs.Contains(cnew.Id))
                            {
                                // Refres contact details
                                ContactWrapper oldContact = favoriteContactList.FirstOrDefault(anycontact => anycontact.Id == cnew.Id);
                                if (oldContact != null)
                                {
                                    cnew.FavoriteOrder = oldContact.FavoriteOrder;
                                    if (!oldContact.Hash.Equals(cnew.Hash))
                                        LocalStorage.ReplaceFavorite(oldContact, cnew);
                                    // Inserting at oldIndex pushes the old object to oldIndex+1.
                                    // Removing it afterwards leaves the new object exactly where
                                    // the old one was.
                                    int oldIndex = favoriteContactList.IndexOf(oldContact);
                                    favoriteContactList.Insert(oldIndex, cnew);
                                    favoriteContactList.Remove(oldContact);
                                }
                                else
                                {
                                    // favOrder has an entry for every id in favoriteIDs, because
                                    // SetFavorites and AddToFavorite always add to both together.
                                    cnew.FavoriteOrder = favOrder[cnew.Id];
                                    AddToFavoriteList(cnew);
                                }
                            }

                            // The first contact of an unknown group creates its header. The
                            // expanded state is copied from the same-named group before the last
                            // Reset if there is one, and otherwise comes from
                            // AutoOpenContactGroups. Headers and rows are appended at the end, so
                            // members sit under their header only when a group's contacts arrive
                            // together.
                            ContactGroup group = null;
                            if (!groups.TryGetValue(cnew.GroupName, out group))
                            {
                                group = new ContactGroup(cnew.GroupName, false);
                                group.IsMyContact = cnew.IsMyContact;
                                group.IsExpanded = openContacts;
                                ContactGroup oldG;
                                if (oldGroups.TryGetValue(cnew.GroupName, out oldG))
                                {
                                    group.IsExpanded = oldG.IsExpanded;
                                }
                                groups.Add(group.Name, group);
                                if (IsContactOrGroupVisible(group))
                                    groupedContactList.Add(group);
                            }

                            // GroupSize counts only visible members. A row is added only when its
                            // header is expanded; collapsed groups get their rows later from
                            // ExpandOrCollapse.
                            if (IsContactOrGroupVisible(cnew))
                            {
                                groups[cnew.GroupName].GroupSize++;
                                if (group.IsExpanded)
                                    groupedContactList.Add(cnew);
                            }
                        }
                        // MaxFavoritesMatched is a high-water mark of how many favorites have been
                        // matched to loaded contacts.
                        SetValue(FavoriteSizeProperty, favoriteContactList.Count);
                        MaxFavoritesMatched = Math.Max(MaxFavoritesMatched, favoriteContactList.Count);
                        break;
                    case NotifyCollectionChangedAction.Move:
                        throw new Exception("Not supported here");
                    case NotifyCollectionChangedAction.Remove:
                        foreach (ContactWrapper removedItem in e.OldItems)
                        {
                            // Removing a row that is not shown, such as one under a collapsed
                            // header, just has no effect.
                            groupedContactList.Remove(removedItem);
                            ContactGroup cg;
                            if (IsContactOrGroupVisible(removedItem) && groups.TryGetValue(removedItem.GroupName, out cg))
                            {
                                // Only visible contacts were counted. The header stays even
                                // when its size drops to zero.
                                cg.GroupSize--;
                            }
                        }
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        throw new Exception("Not supported here");
                    // The previous groups are kept in oldGroups so the next additions can restore
                    // each group's expanded state. Only the state from one Reset back is
                    // remembered.
                    case NotifyCollectionChangedAction.Reset:
                        groupedContactList.Clear();
                        oldGroups = groups;
                        groups = new Dictionary<string,ContactGroup>();
                        /* Add My Group */
                        Boolean openMyGroup = SettingsContainer.GetSettingBool(SettingType.AutoOpenContactGroups, false);
                        // The "My Contacts" header is created on every Reset, before any contact
                        // arrives. Contacts whose GroupName is "My Contacts" then reuse it instead
                        // of creating a second header.
                        ContactGroup myGroup = new ContactGroup("My Contacts", false);
                        myGroup.IsMyContact = true;
                        myGroup.IsExpanded = openMyGroup;
                        ContactGroup oldMyGroup;
                        if (oldGroups.TryGetValue("My Contacts", out oldMyGroup))
                            myGroup.IsExpanded = oldMyGroup.IsExpanded;
                        groups.Add(myGroup.Name, myGroup);
                        if (IsContactOrGroupVisible(myGroup))
                            groupedContactList.Add(myGroup);
                        break;
                }
            }
        }

        /// <summary>
        /// Defaults to an empty string, so the getter never returns null unless null is set.
        /// </summary>
        public static readonly DependencyProperty SearchFieldProperty = DependencyProperty.Register("SearchField", typeof(string), typeof(SearchPage), new PropertyMetadata(""));
        public string SearchField
        {
            get
            {
                return (String)GetValue(SearchFieldProperty);
            }
            set
            {
                // SearchFieldChanged is raised only when the value changes through this setter.
                // A value set from code (clear button, view switch, drop pad, Lync) is shown in
                // the box too; the box's own TextChanged then finds it unchanged.
                if (SearchField != value)
                {
                    SetValue(SearchFieldProperty, value);
                    // The box is compared in trimmed form. For example, typing "abc " sets
                    // SearchField to "abc", the trimmed box already equals that, and the trailing
                    // space and caret are left alone.
                    if (mSearchField.Text.Trim() != value) mSearchField.Text = value;
                    if (SearchFieldChanged != null)
                        SearchFieldChanged(this, null);                        
                }
            }
        }

        /// <summary>
        /// Reapplies every setting in a fixed order. It cleans up LocalStorage, rebuilds favorites
        /// and recents, reloads filters and the tile options, resets every group's expanded flag,
        /// and finally raises SearchFieldChanged, as a new search term would.
        /// </summary>
        public void UpdateSettings()
        {
            LocalStorage.CleanUp();

            AddFavoriteFirst = SettingsContainer.GetSettingBool(SettingType.AddFavoriteFirst, false);
            SortFavoritesByName = SettingsContainer.GetSettingBool(SettingType.SortFavoritesByName, false);

            // SetFavorites clears favOrder before iterating its argument. Passing favOrder itself
            // would empty the dictionary being read, so a copy is passed instead.
            Dictionary<string, long> backup = new Dictionary<string, long>(favOrder);
            SetFavorites(backup);
            // For example, with MaxRecentDays set to 7, only calls strictly newer than now minus
            // seven days are kept.
            DateTime timeLimit = DateTime.Now.Subtract(TimeSpan.FromDays(SettingsContainer.GetSettingInt(SettingType.MaxRecentDays, false)));
            // Take keeps the first entries of recentCallsList, which is newest first because
            // AddRecentCall inserts at index 0. ToList materializes the query before SetRecents
            // clears recentCallsList.
            SetRecents(recentCallsList.Where(x => x.DateAndTime.CompareTo(timeLimit) > 0).Take(SettingsContainer.GetSettingInt(SettingType.MaxRecentListSize, false)).ToList());

            HiddenGroups = LocalStorage.GetFilteredGroups();

            // The filter flags change only which rows later additions and toggles show. Rows
            // already in groupedContactList are not refiltered here.
            hideContactsWithoutName = SettingsContainer.GetSettingBool(SettingType.HideContactsWithoutName, false);
            hideContactsWithoutNumber = SettingsContainer.GetSettingBool(SettingType.HideContactsWithoutNumber, false);
            hideUnregisteredPhones = SettingsContainer.GetSettingBool(SettingType.HideUnregisteredPhones, false);
            HideTiledUnregisteredPhones = SettingsContainer.GetSettingBool(SettingType.ReceptionistHideUnregisteredPhones, false);
            SmallTiles = SettingsContainer.GetSettingBool(SettingType.ReceptionistSmallTiles, false);
            openByDefault = SettingsContainer.GetSettingBool(SettingType.AutoOpenContactGroups, false);
            sortTiledViewBy = SettingsContainer.GetSettingInt(SettingType.ReceptionistSortTilesBy, false);

            // This overwrites every group's remembered expanded flag but does not add or remove
            // rows.
            foreach (ContactGroup group in groups.Values)
                group.IsExpanded = openByDefault;

            if (SearchFieldChanged != null)
                SearchFieldChanged(this, null);            
        }

        /// <summary>
        /// Filter flags read in UpdateSettings and used by IsContactOrGroupVisible and
        /// UpdateCollectionSize.
        /// </summary>
        private bool hideContactsWithoutName = false;
        private bool hideContactsWithoutNumber = false;
        private bool hideUnregisteredPhones = false;
        private bool openByDefault = false;

        /// <summary>
        /// True only while SortEnterpriseCollection rewrites enterpriseContactList, so the per-item
        /// recounts are skipped.
        /// </summary>
        private bool _isSorting = false;
        /// <summary>
        /// Sort mode for the tile view, 0 to 4. The branches in SortEnterpriseCollection describe
        /// each mode.
        /// </summary>
        private int sortTiledViewBy = 0;
        private int _allTiledPhones = 0;
        private int _selectedTiledPhones = 0;
        private int _newVoicemail = 0;
        private int _newUrgentVoicemail = 0;
        private int _ringingPhones = 0;
        private bool _tileView = false;
        private bool _smallTiles = false;
        private bool _isTransferring = false;
        private bool _canCompleteTransfer = false;
        private bool _hideTiledUnregisteredPhones = false;

        /// <summary>
        /// The contact whose all-phones submenu is open. It is set in
        /// MenuItemAllPhones_SubmenuOpened, cleared when that submenu closes, and preferred by
        /// ResolveContact.
        /// </summary>
        private ContactWrapper currentOpened;

        private string _LoginName = "";
        private string _LoginNumber = "";
        private ExtendedPhoneStatusType _LoginStatus = ExtendedPhoneStatusType.NotRegistered;
        private string _transferToName = "";
        private string _transferToNumber = "";

        /// <summary>
        /// Source for the tile view. SortEnterpriseCollection reorders it in place, so bindings
        /// keep the same instance.
        /// </summary>
        ObservableCollection<ContactWrapper> enterpriseContactList = new ObservableCollection<ContactWrapper>();
        /// <summary>
        /// contactList is the flat source. groupedContactList is derived from it by
        /// ContactListChanged and ExpandOrCollapse, with header rows and collapsed members left
        /// out.
        /// </summary>
        ObservableCollection<ContactWrapper> contactList = new ObservableCollection<ContactWrapper>();
        ObservableCollection<ContactWrapper> groupedContactList = new ObservableCollection<ContactWrapper>();

        /// <summary>
        /// recentCallsList is newest first. groupedRecentCallsList mixes date headers with the
        /// calls of expanded groups.
        /// </summary>
        ObservableCollection<RecentCall> recentCallsList = new ObservableCollection<RecentCall>();
        ObservableCollection<string> filteredPhonesList = new ObservableCollection<string>();
        ObservableCollection<ContactWrapper> groupedRecentCallsList = new ObservableCollection<ContactWrapper>();

        /// <summary>
        /// favoriteIDs can hold ids whose contact is not loaded yet. favOrder maps each id to its
        /// order. favoriteContactList holds only contacts that have been matched.
        /// </summary>
        ObservableCollection<ContactWrapper> favoriteContactList = new ObservableCollection<ContactWrapper>();
        ObservableCollection<string> favoriteIDs = new ObservableCollection<string>();
        Dictionary<string, long> favOrder = new Dictionary<string, long>();

        /// <summary>
        /// groups maps each group name to its header. oldGroups holds the previous map from before
        /// the last Reset, used only to restore expanded states.
        /// </summary>
        Dictionary<string, ContactGroup> groups = new Dictionary<string, ContactGroup>();
        Dictionary<string, ContactGroup> oldGroups = new Dictionary<string, ContactGroup>();

        /// <summary>
        /// Holds group names, checked against a header's Id and a contact's GroupName.
        /// UpdateSettings replaces the list from LocalStorage.
        /// </summary>
        public List<string> HiddenGroups = new List<string>();

        public int MaxFavoritesMatched;
        public int MaxFavoritesLoaded;

        /// <summary>
        /// Gates Enter-to-dial in the search box, in mSearchField_Preview_KeyDown.
        /// </summary>
        public static readonly DependencyProperty CanDialProperty = DependencyProperty.Register("CanDial", typeof(bool), typeof(SearchPage), new PropertyMetadata(false));
        public bool CanDial { get { return (bool)GetValue(CanDialProperty); } set { SetValue(CanDialProperty, value); } }

        /// <summary>
        /// Count properties without CLR wrappers. The code here writes them with SetValue.
        /// </summary>
        public static readonly DependencyProperty CollectionSizeProperty = DependencyProperty.Register("CollectionSize", typeof(int), typeof(SearchPage), new PropertyMetadata(0));
        public static readonly DependencyProperty FavoriteSizeProperty = DependencyProperty.Register("FavoriteSize", typeof(int), typeof(SearchPage), new PropertyMetadata(0));
        public static readonly DependencyProperty RecentSizeProperty = DependencyProperty.Register("RecentSize", typeof(int), typeof(SearchPage), new PropertyMetadata(0));

        /// <summary>
        /// Routed commands served by the _Execute and _CanExecute pairs below. The variants ending
        /// in 2 differ only in their CanExecute rules.
        /// </summary>
        public static RoutedCommand PickupCmd = new RoutedCommand();
        public static RoutedCommand TransferToCmd = new RoutedCommand();
        public static RoutedCommand CallContactCmd = new RoutedCommand();
        public static RoutedCommand AddToFavoriteCmd = new RoutedCommand();
        public static RoutedCommand AddToFavoriteCmd2 = new RoutedCommand();
        public static RoutedCommand AlreadyInFavoriteCmd = new RoutedCommand();
        public static RoutedCommand RemoveFromFavoriteCmd = new RoutedCommand();
        public static RoutedCommand RemoveFromFavoriteCmd2 = new RoutedCommand();
        public static RoutedCommand OutlookContactCmd = new RoutedCommand();
        public static RoutedCommand RemoveContactCmd = new RoutedCommand();
        public static RoutedCommand AddContactCmd = new RoutedCommand();
        public static RoutedCommand EditContactCmd = new RoutedCommand();
        public static RoutedCommand AddToSelectedCmd = new RoutedCommand();
        public static RoutedCommand RemoveFromSelectedCmd = new RoutedCommand();
        public static RoutedCommand ViewTileSettingsCmd = new RoutedCommand();

        public event Action<string> ShowDropPad;
        public event Action<string> ShowMessage;

        public event EventHandler HeaderDoubleClick;

        public event Action OnlineHelp;

        /// <summary>
        /// Raises a notification only on change. It does not recount the tile counters; they update
        /// on the next collection change or sort.
        /// </summary>
        public bool HideTiledUnregisteredPhones
        {
            get
            {
                return _hideTiledUnregisteredPhones;
            }
            set
            {
                if (_hideTiledUnregisteredPhones != value)
                {
                    _hideTiledUnregisteredPhones = value;
                    OnPropertyChanged("HideTiledUnregisteredPhones");
                }
            }
        }

        #region Event Handlers
        private void mClose_Click(object sender, EventArgs e)
        {
            if (CancelClick != null)
                CancelClick(this, e);
        }

        public void mDisableOutlookPlugin_Click(object sender, RoutedEventArgs e)
        {
            if (DisableOutlookPluginClick != null)
                DisableOutlookPluginClick(this, e);
        }
        /// <summary>
        /// Clearing the box raises TextChanged, which resets SearchField before LogoutClick is
        /// raised.
        /// </summary>
        private void mLogout_Click(object sender, RoutedEventArgs e)
        {
            mSearchField.Text = "";
            if (LogoutClick != null)
                LogoutClick(this, e);
        }

        /// <summary>
        /// Leading and trailing spaces are dropped, so spaces alone leave SearchField empty.
        /// </summary>
        private void mSearchField_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchField = mSearchField.Text.Trim();
        }

        private void mClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // The setter also empties the text box, so no separate box update is needed.
            SearchField = "";
            SetActiveFocus();
        }

        public void SetActiveFocus()
        {
            Keyboard.Focus(mSearchField);
            mSearchField.SelectAll();
        }

        /// <summary>
        /// Dials the current search text with an empty second argument. The box is cleared only
        /// when a subscriber exists. Drop_Drop calls this with null arguments, which it never
        /// reads.
        /// </summary>
        private void mSearchCall_Click(object sender, RoutedEventArgs e)
        {
            if (CallNumber != null)
            {
                CallNumber(SearchField, "");
                mSearchField.Text = "";
            }
        }

        /// <summary>
        /// Shows or hides the rows of one group in the recents or contacts list, chosen by
        /// RadioRecents. Collapsing removes every member row. Expanding inserts members in source
        /// order right after the header; contacts are filtered through IsContactOrGroupVisible,
        /// recents are not. For example, with the header at index 4 and visible members a and b, a
        /// goes to 5 and b to 6. The flag is flipped after the rows move.
        /// </summary>
        private void ExpandOrCollapse(ContactGroup contactGroup)
        {
            if (contactGroup.IsExpanded)
            {
                if (RadioRecents.IsChecked == true)
                    foreach (ContactWrapper oldContact in recentCallsList.Where(x => x.GroupName == contactGroup.Name)) { groupedRecentCallsList.Remove(oldContact); }
                else
                    foreach (ContactWrapper oldContact in contactList.Where(x => x.GroupName == contactGroup.Name)) { groupedContactList.Remove(oldContact); }
            }
            else
            {
                if (RadioRecents.IsChecked == true)
                {
                    IEnumerable<ContactWrapper> newContacts = recentCallsList.Where(x => x.GroupName == contactGroup.Name);
                    int index = groupedRecentCallsList.IndexOf(contactGroup);
                    foreach (ContactWrapper newContact in newContacts)
                    {
                        index++;
                        groupedRecentCallsList.Insert(index, newContact);
                    }
                }
                else
                {
                    IEnumerable<ContactWrapper> newContacts = contactList.Where(x => x.GroupName == contactGroup.Name);
                    int index = groupedContactList.IndexOf(contactGroup);
                    foreach (ContactWrapper newContact in newContacts)
                    {
                        if (IsContactOrGroupVisible(newContact))
                        {
                            index++;
                            groupedContactList.Insert(index, newContact);
                        }
                    }
                }
            }

            contactGroup.IsExpanded = !contactGroup.IsExpanded;
        }

        /// <summary>
        /// A contact row's button transfers to the contact while a transfer is running and calls it
        /// otherwise. Any exception from the subscriber is swallowed.
        /// </summary>
        private void mCallSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender != null && sender is Button)
                {
                    object dataContext = (sender as Button).DataContext;
                    if (dataContext != null)
                    {
                        if (dataContext is ContactWrapper && !(dataContext is ContactGroup))
                        {
                            if (IsTransferring)
                                { if (TransferTo != null) TransferTo(dataContext as ContactWrapper); }
                            else
                                { if (CallContact != null) CallContact(dataContext as ContactWrapper); }
                        }

                        // A ContactGroup is also a ContactWrapper, so the check above leaves it
                        // out: its row's button only opens or closes the group.
                        if (dataContext is ContactGroup)
                            ExpandOrCollapse(dataContext as ContactGroup);
                    }
                }
            }
            catch
            {
                /* Ignore non PhoneException */
            }
        }

        /// <summary>
        /// Only group headers respond to a left-button release, by toggling. Other rows are left to
        /// the double-click and key handlers.
        /// </summary>
        protected void HandleLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            object dataContext = (sender as ListViewItem).DataContext;
            if (dataContext is ContactGroup)
            {
                ExpandOrCollapse(dataContext as ContactGroup);
            }
        }

        private void ButtonExpandOrCollapse(object sender, RoutedEventArgs e)
        {
            object dataContext = (sender as Button).DataContext;
            if (dataContext is ContactGroup)
            {
                ExpandOrCollapse(dataContext as ContactGroup);
            }
        }

        /// <summary>
        /// Calls the contact under the double-click. Double clicks that land on an Image whose
        /// parent is a MenuItem are skipped, and errors from the subscriber are swallowed.
        /// </summary>
        protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            object data = (e.OriginalSource as FrameworkElement).DataContext;

            if (data is ContactWrapper)
            {
                bool click = true;
                Image im = e.OriginalSource as Image;
                if (im != null && im.Parent is MenuItem)
                    click = false;

                if (click && CallContact != null)
                {
                    try
                    {
                        CallContact(data as ContactWrapper);
                    }
                    catch
                    {
                        /* Ignore non PhoneException */
                    }
                }
            }
        }

        /// <summary>
        /// Runs three checks in order. A group header toggles on Return or Space; Right only opens
        /// it and Left only closes it. Return on a row not already handled calls the row's contact.
        /// Space opens the row's all-phones submenu; this check does not look at e.Handled, so it
        /// runs after a group toggle too.
        /// </summary>
        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // Key handler on group
            if (sender is ListViewItem && (sender as ListViewItem).DataContext is ContactGroup)
            {
                ContactGroup cw = (sender as ListViewItem).DataContext as ContactGroup;
                if (e.Key == Key.Return
                || e.Key == Key.Space
                || (e.Key == Key.Right && cw.IsExpanded == false)
                || (e.Key == Key.Left && cw.IsExpanded == true))
                {
                    ExpandOrCollapse(cw);
                    e.Handled = true;
                }
            }

            // Key handler on contacts specific behaviour
            if (e.Key == Key.Return && !e.Handled)
            {
                // Enter assign contact, call it (like double click)
                if (CallContact != null)
                {
                    try
                    {
                        ContactWrapper c = ((ListViewItem)sender).DataContext as ContactWrapper;
                        CallContact(c);
                        e.Handled = true;
                    }
                    catch
                    {
                        /* Ignore non PhoneException */
                    }
                }
            }

            // Key handler for all contact
            if (e.Key == Key.Space)
            {
                // Space open allContext menu
                ListViewItem item = sender as ListViewItem;
                if (item != null)
                {
                    // Finds the row's MenuItemAllPhones menu by name. It is opened and its first
                    // entry focused only when it has items.
                    MenuItem menuitemAllPhone = VisualTreeHelpers.FindChild<MenuItem>(item, "MenuItemAllPhones");
                    if (menuitemAllPhone != null && menuitemAllPhone.Items.Count > 0)
                    {
                        menuitemAllPhone.IsSubmenuOpen = true;
                        Keyboard.Focus(menuitemAllPhone.Items[0] as MenuItem);
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// With dialing allowed, Enter dials the search text and clears the box. Down moves focus
        /// out of the box to the next element in that direction.
        /// </summary>
        private void mSearchField_Preview_KeyDown(object sender, KeyEventArgs e)
        {
            if (CanDial && e.Key == Key.Return && CallNumber != null)
            {
                CallNumber(SearchField, "");
                mSearchField.Text = "";
                e.Handled = true;
            }

            if (e.Key == Key.Down)
            {
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Down);
                mSearchField.MoveFocus(tRequest);
                e.Handled = true;
            }

        }

        private void HandleCallMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (CallNumber != null)
            {
                try
                {
                    // The Tag is read as a nullable KeyValuePair of two strings, whose Key and
                    // Value are passed to CallNumber. If the Tag is another type, tag is null,
                    // reading tag.Value throws, and the catch ignores it.
                    var tag = (e.OriginalSource as MenuItem).Tag as KeyValuePair<string, string>?;
                    CallNumber(tag.Value.Key, tag.Value.Value);
                }
                catch
                {
                    /* Ignore non PhoneException */
                }
            }
        }

        private void HandleTransferMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (TransferNumber != null)
            {
                try
                {
                    // Same Tag handling as HandleCallMenuItemClick, but the pair goes to
                    // TransferNumber.
                    var tag = (e.OriginalSource as MenuItem).Tag as KeyValuePair<string, string>?;
                    TransferNumber(tag.Value.Key, tag.Value.Value);
                }
                catch
                {
                    /* Ignore non PhoneException */
                }
            }
        }

        /// <summary>
        /// False while an all-phones submenu is open, so the preview handler swallows wheel events
        /// before the list sees them.
        /// </summary>
        private bool canWheel = true;
        private void mListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!canWheel)
                e.Handled = true;
        }

        private void mListView_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        private void mListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The width left after subtracting 23 is split 3:4. For example, an ActualWidth of 723
            // leaves 700, giving 300 for the name column and 400 for the phone column.
            ColumnName.Width = (mListView.ActualWidth-23) * 3 / 7;
            ColumnPhone.Width = (mListView.ActualWidth-23) * 4 / 7;
        }
        /// <summary>
        /// While a header is dragged, the name column is held to at least 60 and the phone column
        /// to at least 150.
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            GridViewColumnHeader h = (e.OriginalSource as Thumb).TemplatedParent as GridViewColumnHeader;
            if (h != null)
            {
                if (h.Column == ColumnName && h.Column.ActualWidth < 60)
                    h.Column.Width = 60;
                if (h.Column == ColumnPhone && h.Column.ActualWidth < 150)
                    h.Column.Width = 150;
            }
        }
        #endregion

        /// <summary>
        /// The call's DateAndTime serves as its key. Every matching entry is renamed in
        /// LocalStorage, in the flat list and among the grouped rows.
        /// </summary>
        public void UpdateRecentCall(String name, DateTime datetime)
        {
            LocalStorage.UpdateRecentCall(name, datetime);
            var changedRecents = recentCallsList.Where(x => x.DateAndTime.Equals(datetime));
            foreach (ContactWrapper i in changedRecents) {i.Name = name;}
            var changedGrouped = groupedRecentCallsList.Where(x => x is RecentCall && (x as RecentCall).DateAndTime.Equals(datetime));
            foreach (ContactWrapper i in changedGrouped) { i.Name = name; }
        }

        /// <summary>
        /// Adds a call at the top of the recent lists and in LocalStorage, after removing the
        /// transfer prefix from the name. A call with a timestamp already in the list only updates
        /// the name. Only the topmost header is checked against the call's date, so the lists are
        /// expected to be newest first.
        /// </summary>
        public void AddRecentCall(String name, String number, DateTime datetime, Boolean incoming)
        {
            string transfer = PhoneManager.TransferPrefix;
            if (name.StartsWith(transfer))
                name = name.Substring(transfer.Length);

            if (recentCallsList.Count(x => x.DateAndTime.Equals(datetime)) > 0)
            {
                UpdateRecentCall(name, datetime);
                return;
            }
            
            string normalized = PhoneManager.NormalizePhoneNoException(number);
            LocalStorage.AddRecentCall(name, normalized, datetime, incoming);

            // The header name is the short date string for the current culture, matched against
            // the first header's Name.
            String date = datetime.ToShortDateString();
            RecentCall newCall = new RecentCall(name, datetime, normalized, incoming);
            recentCallsList.Insert(0, newCall);
            ContactGroup firstGroup = null;
            if (groupedRecentCallsList.Count >  0)
                firstGroup = groupedRecentCallsList[0] as ContactGroup;
            // If today's header is on top, the call goes right under it only when the header is
            // expanded. Otherwise a new expanded header is created at the top with the call
            // beneath it. GroupSize counts the call in either case.
            if (firstGroup != null && firstGroup.Name.Equals(date))
            {
                if (firstGroup.IsExpanded == true)
                    groupedRecentCallsList.Insert(1, newCall);
            }
            else
            {
                firstGroup = new ContactGroup(date, true);
                firstGroup.IsExpanded = true;
                groupedRecentCallsList.Insert(0, firstGroup);
                groupedRecentCallsList.Insert(1, newCall);
            }
                
            firstGroup.GroupSize++;
            SetValue(RecentSizeProperty, recentCallsList.Count);
        }

        private void mAccount_Click(object sender, RoutedEventArgs e)
        {
            if (MyAccountClick != null)
                MyAccountClick(this, e);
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

        private void MenuItemAllPhones_SubmenuClosed(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            MenuItem orig = e.Source as MenuItem;
            // Submenu-closed events from nested items bubble here too. Only the close of
            // MenuItemAllPhones itself moves focus back, re-enables the wheel and forgets
            // currentOpened.
            if (mi != null && orig.Name.Equals("MenuItemAllPhones"))
            {
                Menu m = mi.Parent as Menu;
                TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Previous);
                m.MoveFocus(tRequest);
                canWheel = true;
                currentOpened = null;
            }
        }

        private void MenuItemAllPhones_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null)
            {
                currentOpened = mi.DataContext as ContactWrapper;
                // Asks WPF to requery CanExecute, so command states are recomputed for the contact
                // that currentOpened now holds.
                CommandManager.InvalidateRequerySuggested();
            }
            canWheel = false;
        }

        /// <summary>
        /// Picks the contact a command should act on. A list row defers to the contact with an open
        /// submenu, then a button's context is used, and currentOpened is the last fallback. A
        /// group header is never returned; the result is then null.
        /// </summary>
        private ContactWrapper ResolveContact(Object obj)
        {
            ListViewItem item = obj as ListViewItem;
            Button button = obj as Button;
            ContactWrapper cw = null;

            if (item != null && item.DataContext is ContactWrapper)
            {
                cw = item.DataContext as ContactWrapper;
                if (currentOpened != null && !currentOpened.IsGroup)
                    return currentOpened;
            }
            if (button != null && button.DataContext is ContactWrapper)
            {
                cw = button.DataContext as ContactWrapper;
            }
            if (cw == null && currentOpened != null)
            {
                cw = currentOpened;
            }

            return (cw != null && !cw.IsGroup) ? cw : null;
        }

        /// <summary>
        /// A contact already in favoriteIDs is ignored. The first favorite gets order 0; after that
        /// the new order is one below the minimum or one above the maximum. For example, with
        /// orders 3 and 7, the new contact gets 2 when AddFavoriteFirst is set and 8 otherwise.
        /// </summary>
        private void AddToFavorite(ContactWrapper cw)
        {
            if (!favoriteIDs.Contains(cw.Id))
            {
                cw.FavoriteOrder = 0;
                if (favOrder.Count > 0)
                    cw.FavoriteOrder =  AddFavoriteFirst ? favOrder.Min(x => x.Value) - 1 : favOrder.Max(x => x.Value) + 1;

                favOrder.Add(cw.Id, cw.FavoriteOrder);
                // FavoriteOrder is set before this Add, because the Add already runs
                // FavoriteIDsChanged, which may insert the contact. The following
                // AddToFavoriteList call then finds it and returns, or adds it when contactList
                // did not hold it.
                favoriteIDs.Add(cw.Id);
                AddToFavoriteList(cw);
                LocalStorage.AddFavorite(cw);
            }
        }

        private void AddToFavoriteCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                AddToFavorite(cw);
        }
        /// <summary>
        /// Disabled for recent calls, for existing favorites, and while the favorites list view is
        /// showing (switch panel visible, favorites selected, tile view off).
        /// </summary>
        private void AddToFavorite_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = !cw.IsRecent && !FavoriteIDs.Contains(cw.Id) && !(SwitchPanel.Visibility == Visibility.Visible && RadioFavorites.IsChecked == true && TileView == false);
            else
                e.CanExecute = false;
        }
        private void AddToFavoriteCmd2_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                AddToFavorite(cw);
        }
        /// <summary>
        /// Same as AddToFavorite_CanExecute but without the view condition.
        /// </summary>
        private void AddToFavorite2_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = !cw.IsRecent && !FavoriteIDs.Contains(cw.Id);
            else
                e.CanExecute = false;
        }
        /// <summary>
        /// Does nothing when run; the command is used only through its enabled state.
        /// </summary>
        private void AlreadyInFavoriteCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
        }
        private void AlreadyInFavorite_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = cw.IsRecent || !FavoriteIDs.Contains(cw.Id) || (SwitchPanel.Visibility == Visibility.Visible && RadioFavorites.IsChecked == true && TileView == false);
            else
                e.CanExecute = false;
        }
        private void RemoveFromFavoriteCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            // Removing the id runs FavoriteIDsChanged, which deletes the contact from
            // LocalStorage, favoriteContactList and favOrder.
            if (cw != null)
                favoriteIDs.Remove(cw.Id);
        }
        /// <summary>
        /// Enabled only while the favorites list is showing, whether or not the contact is a
        /// favorite.
        /// </summary>
        private void RemoveFromFavorite_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = SwitchPanel.Visibility == Visibility.Visible && RadioFavorites.IsChecked == true;
            else
                e.CanExecute = false;
        }
        private void RemoveFromFavorite2_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = FavoriteIDs.Contains(cw.Id);
            else
                e.CanExecute = false;
        }
        private void RemoveFromFavoriteCmd2_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                favoriteIDs.Remove(cw.Id);
        }

        private void PickupCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && PickupCall != null)
                PickupCall(cw);
        }
        /// <summary>
        /// Enabled while the resolved contact is ringing.
        /// </summary>
        private void Pickup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw == null)
                cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = cw.IsRinging;
            else
                e.CanExecute = false;
        }

        private void TransferToCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && TransferTo != null)
                TransferTo(cw);
        }
        /// <summary>
        /// Depends only on the login line being Busy, as long as some contact resolves.
        /// </summary>
        private void TransferTo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw == null)
                cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = CanTransfer;
            else
                e.CanExecute = false;
        }

        private void CallContactCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && CallContact != null)
                CallContact(cw);
        }
        /// <summary>
        /// Enabled when the contact has a number and no transfer is running, because a button click
        /// during a transfer transfers instead of calling.
        /// </summary>
        private void CallContact_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw == null)
                cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = cw.IsAnyNumber && !IsTransferring;
            else
                e.CanExecute = false;
        }
        /// <summary>
        /// Marks the right-button release handled so it goes no further up the tree.
        /// </summary>
        private void MenuItemAll_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
        private void mCallSelected_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ButtonVoicemailClick(object sender, RoutedEventArgs e)
        {
            if (VoicemailClick != null)
                VoicemailClick();
        }

        private void OutlookContactCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && cw.IsOutlookContact && ShowOutlookContact != null)
                ShowOutlookContact(cw);
        }
        private void OutlookContactCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && cw.IsOutlookContact)
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Acts only on contacts flagged IsMyContact.
        /// </summary>
        private void RemoveContactCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && cw.IsMyContact && RemoveContact != null)
                RemoveContact(cw);
        }
        private void RemoveContactCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && cw.IsMyContact)
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        private void EditContactCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && cw.IsMyContact && EditContact != null)
                EditContact(cw);
        }
        private void EditContactCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && cw.IsMyContact)
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Raises EditContact for a contact that is not IsMyContact, so the host's editor is used
        /// to add it.
        /// </summary>
        private void AddContactCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && !cw.IsMyContact && EditContact != null)
                EditContact(cw);
        }
        private void AddContactCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null && !cw.IsMyContact)
                e.CanExecute = true;
            else
                e.CanExecute = false;
        }

        private void Drop_Drop(object sender, DragEventArgs e)
        {
            String firstLine, singleNumber, singleName, totalText;
            // The first non-empty value of singleNumber, singleName and totalText decides the action.
            // If parsing fails, firstLine can still fill the search field.
            if (PhoneManager.DaDParseDroppedObject(e.Data, out totalText, out singleNumber, out singleName, out firstLine))
            {
                if (!String.IsNullOrWhiteSpace(singleNumber))
                {
                    // Putting the number in the box updates SearchField through TextChanged.
                    // mSearchCall_Click dials it and clears the box, and the number is then put
                    // back so it stays visible.
                    mSearchField.Text = singleNumber;
                    mSearchCall_Click(null, null);
                    mSearchField.Text = singleNumber;
                }
                else if (!String.IsNullOrWhiteSpace(singleName))
                {
                    mSearchField.Text = singleName;
                }
                else if (!String.IsNullOrWhiteSpace(totalText))
                {
                    ShowDropPad(totalText);
                }
                else
                {
                    if (ShowMessage != null)
                        ShowMessage("Invalid number");
                }
            }
            else
            {
                if (!String.IsNullOrWhiteSpace(firstLine))
                {
                    mSearchField.Text = firstLine;
                }
                else
                {
                    if (ShowMessage != null)
                        ShowMessage("Invalid number");
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Marks drag-over handled in the preview phase, so child controls do not process it
        /// themselves.
        /// </summary>
        private void preview_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void AddNewContact_Click(object sender, RoutedEventArgs e)
        {
            if (AddNewContact != null)
                AddNewContact();
        }

        private void ViewRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Switching views drops the current search term, which raises SearchFieldChanged if
            // the term was not already empty.
            SearchField = "";
        }

        private void ViewTileSettingsCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            if (ViewTileSettingsClick != null)
                ViewTileSettingsClick(this, e);
        }

        private void backHeader_DoubleClick(object sender, EventArgs e)
        {
            if (HeaderDoubleClick != null)
                HeaderDoubleClick(this, e);
        }

        /// <summary>
        /// These three handlers mark a button's mouse events handled so they go no further up the
        /// tree.
        /// </summary>
        private void Button_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Button_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void Button_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Marks the contact as selected and recounts only SelectedTiledPhones, because the total
        /// does not depend on selection.
        /// </summary>
        private void AddToSelectedCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
            {
                cw.IsFiltered = true;
                SelectedTiledPhones = enterpriseContactList.Count(c => c.IsFiltered && (c.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered || !HideTiledUnregisteredPhones));

                if (SelectedChanged != null)
                    SelectedChanged();
            }
        }
        private void AddToSelectedCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = !cw.IsFiltered;
            else
                e.CanExecute = false;
        }
        /// <summary>
        /// The reverse of AddToSelectedCmd_Execute, with the same recount and event.
        /// </summary>
        private void RemoveFromSelectedCmd_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
            {
                cw.IsFiltered = false;
                SelectedTiledPhones = enterpriseContactList.Count(c => c.IsFiltered && (c.FirstPhone.PhoneStatus != PhoneStatusType.NotRegistered || !HideTiledUnregisteredPhones));

                if (SelectedChanged != null)
                    SelectedChanged();
            }
        }
        private void RemoveFromSelectedCmd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ContactWrapper cw = ResolveContact(e.OriginalSource);
            if (cw != null)
                e.CanExecute = cw.IsFiltered;
            else
                e.CanExecute = false;
        }

        private void mBeginTransferClick(object sender, RoutedEventArgs e)
        {
            if (BeginTransferClick != null)
                BeginTransferClick();
        }
        private void mCompleteTransferClick(object sender, RoutedEventArgs e)
        {
            if (CompleteTransferClick != null)
                CompleteTransferClick();
        }
        private void mCancelCompleteTransferClick(object sender, RoutedEventArgs e)
        {
            if (CancelCompleteTransferClick != null)
                CancelCompleteTransferClick();
        }
        private void mCancelTransferClick(object sender, RoutedEventArgs e)
        {
            if (CancelTransferClick != null)
                CancelTransferClick();
        }

        private void mDialPadClick(object sender, RoutedEventArgs e)
        {
            if (ShowDialPad != null)
                ShowDialPad();
        }
        private void mMonitoringPadClick(object sender, RoutedEventArgs e)
        {
            if (ShowMonitoringPad != null)
                ShowMonitoringPad();
        }

        /// <summary>
        /// Checks whichever of the two view buttons is not checked. If neither is checked, nothing
        /// changes.
        /// </summary>
        public void SwitchUserView()
        {
            if (ButtonUserView.IsChecked == true)
                ButtonTileView.IsChecked = true;
            else if (ButtonTileView.IsChecked == true)
                ButtonUserView.IsChecked = true;
        }

        /// <summary>
        /// Saves the two button states that the constructor reads back. The paired buttons are
        /// restored as their complements.
        /// </summary>
        public void SaveViewSettings()
        {
            SettingsContainer.SetSettingBool(SettingType.ViewTileByDefault, ButtonTileView.IsChecked == true, false);
            SettingsContainer.SetSettingBool(SettingType.ReceptionistShowAllPhones, ShowAllEnterprisePhones.IsChecked == true, false);
        }

        private void mOnlineHelp_Click(object sender, RoutedEventArgs e)
        {
            if (OnlineHelp != null)
                OnlineHelp();
        }
    }
}
