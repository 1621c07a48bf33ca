/*
 * Settings page control that keeps each option in a property raising PropertyChanged for XAML
 * bindings, and turns its button clicks into events for the hosting code to act on. Several
 * setters also push their value into a named control: the recent-calls combos map stored numbers
 * to positions in the parallel default lists, the sort and tile-size combos take the stored index,
 * and the recent-calls radio buttons mirror two booleans. The combo and radio handlers write back
 * into those same properties, and the setters' equality checks end that round trip after one pass.
 * Flags held around bulk updates keep the "select all" and "all groups" boxes from reacting to the
 * per-item changes they cause. Screen pop URL text is tested against a pattern read from
 * SettingsContainer and turns red when it fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NLog;
using CSPhone.Common;
using CSPhone.Model;
using Regex = System.Text.RegularExpressions.Regex;

namespace CSPhoneControls
{
    public partial class OptionsPage : UserControl, INotifyPropertyChanged
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each event is raised only by its matching click handler below, after a null check, so a
        /// page with no subscriber ignores the click.
        /// </summary>
        public event EventHandler CancelClick;
        public event EventHandler SaveClick;
        public event EventHandler ReloadContactsClick;
        public event EventHandler ClearFavoritesClick;
        public event EventHandler ClearRecentsClick;
        public event EventHandler ImportContactsClick;
        /// <summary>
        /// Raised by mDisablePlugin_Click and mEnablePlugin_Click with null event args instead of
        /// the click's args.
        /// </summary>
        public EventHandler DisableOutlookPluginClick;
        public EventHandler EnableOutlookPluginClick;
        public event EventHandler ResetTelProtocolClick;
        public event EventHandler ResetLyncProtocolClick;
        public event PropertyChangedEventHandler PropertyChanged;

        public OptionsPage()
        {
            // InitializeComponent has to run first, because it creates the named controls filled
            // in on the next lines.
            InitializeComponent();
            chbxGlobalShortcut.Content = "Use Ctrl+Shift+S to open " + CSPhoneSettings.SettingsMain.Label["AppFullName"];
            // Both combos are emptied and refilled from the static lists, so combo position i
            // always lines up with list entry i; the selection handlers and the MaxRecent setters
            // depend on that match.
            cbMaxRecentList.Items.Clear();
            cbMaxRecentDays.Items.Clear();
            foreach (int size in defaultMaxListSizeHistory)
            {
                // A size of 1 gives "Max 1 call" and a size of 20 gives "Max 20 calls"; only 1
                // drops the plural.
                cbMaxRecentList.Items.Add("Max " + size + " call" + (size == 1 ? "" : "s"));
            }
            foreach (string days in defaultMaxDaysHistory_String)
            {
                cbMaxRecentDays.Items.Add(days);
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot make the call run on null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        bool _canDisablePlugin = false;
        public bool CanDisablePlugin
        {
            get { return _canDisablePlugin; }
            set 
            { 
                _canDisablePlugin = value;
                OnPropertyChanged("CanDisablePlugin");
            }
        }

        ObservableCollection<ContactGroup> contactGroups = new ObservableCollection<ContactGroup>();
        /// <summary>
        /// Get-only and created once, so bindings and the group handlers always see the same
        /// collection; callers change its contents rather than replace it.
        /// </summary>
        public ObservableCollection<ContactGroup> ContactGroups
        {
            get { return contactGroups; }
        }

        ObservableCollection<ContactWrapper> enterprisePhones = new ObservableCollection<ContactWrapper>();
        /// <summary>
        /// Get-only and created once; cbSort_SelectionChanged reorders this same instance in place
        /// so bound views follow.
        /// </summary>
        public ObservableCollection<ContactWrapper> EnterprisePhones
        {
            get { return enterprisePhones; }
        }

        public string Caption
        {
            // Built from the AppFullName label each time it is read, with no change notification,
            // so bindings pick it up only when they first read it.
            get { return CSPhoneSettings.SettingsMain.Label["AppFullName"] + " Settings"; }
        }

        public string textStartWhenIStartWindows
        {
            get { return "Start " + CSPhoneSettings.SettingsMain.Label["AppName"] + " when I start Windows"; }
        }

        bool _showAllGroups = false;
        public bool ShowAllGroups
        {
            get { return _showAllGroups; }
            set 
            { 
                _showAllGroups = value;
                OnPropertyChanged("ShowAllGroups");
            }
        }

        bool _hideContactsWithoutName = false;
        public bool HideContactsWithoutName
        {
            get { return _hideContactsWithoutName; }
            set
            {
                _hideContactsWithoutName = value;
                OnPropertyChanged("HideContactsWithoutName");
            }
        }

        bool _hideUnregisteredPhones = false;
        public bool HideUnregisteredPhones
        {
            get { return _hideUnregisteredPhones; }
            set
            {
                _hideUnregisteredPhones = value;
                OnPropertyChanged("HideUnregisteredPhones");
            }
        }

        bool _hideContactsWithoutNumber = false;
        public bool HideContactsWithoutNumber
        {
            get { return _hideContactsWithoutNumber; }
            set
            {
                _hideContactsWithoutNumber = value;
                OnPropertyChanged("HideContactsWithoutNumber");
            }
        }

        bool _openGroupsByDefault = false;
        public bool OpenGroupsByDefault
        {
            get { return _openGroupsByDefault; }
            set
            {
                _openGroupsByDefault = value;
                OnPropertyChanged("OpenGroupsByDefault");
            }
        }

        bool _sortFavoritesByName;
        public bool SortFavoritesByName
        {
            get { return _sortFavoritesByName; }
            set
            {
                _sortFavoritesByName = value;
                OnPropertyChanged("SortFavoritesByName");
            }
        }

        bool _addFavoritesToTop;
        public bool AddFavoritesToTop
        {
            get { return _addFavoritesToTop; }
            set 
            { 
                _addFavoritesToTop = value;
                OnPropertyChanged("AddFavoritesToTop");
                // AddToTopText is derived from the same field and has no setter, so this setter
                // has to announce its change too.
                OnPropertyChanged("AddToTopText");
            }
        }

        public string AddToTopText
        {
            get { return _addFavoritesToTop ? "Add to top" : "Add to bottom"; }
        }

        bool _autoScreenPop = false;
        public bool AutoScreenPop
        {
            get { return _autoScreenPop; }
            set
            {
                _autoScreenPop = value;
                OnPropertyChanged("AutoScreenPop");
            }
        }

        bool _autoLogin = false;
        public bool AutoLogin
        {
            get { return _autoLogin; }
            set
            {
                _autoLogin = value;
                OnPropertyChanged("AutoLogin");
            }
        }

        bool _enableLogging = false;
        public bool EnableLogging
        {
            get { return _enableLogging; }
            set
            {
                _enableLogging = value;
                OnPropertyChanged("EnableLogging");
            }
        }

        bool _autoStart = false;
        public bool AutoStart
        {
            get { return _autoStart; }
            set
            {
                _autoStart = value;
                OnPropertyChanged("AutoStart");
            }
        }

        bool _enableAlerts = false;
        public bool EnableAlerts
        {
            get { return _enableAlerts; }
            set
            {
                _enableAlerts = value;
                OnPropertyChanged("EnableAlerts");
            }
        }

        bool _enableSounds = false;
        public bool EnableSounds
        {
            get { return _enableSounds; }
            set
            {
                _enableSounds = value;
                OnPropertyChanged("EnableSounds");
            }
        }

        bool _alwaysOnTop = false;
        public bool AlwaysOnTop
        {
            get { return _alwaysOnTop; }
            set
            {
                _alwaysOnTop = value;
                OnPropertyChanged("AlwaysOnTop");
                // DialpadAlwaysOnTop's getter reads AlwaysOnTop, so its bound value can change
                // here even though its own field does not.
                OnPropertyChanged("DialpadAlwaysOnTop");
            }
        }

        bool _enableGlobalHotKey;
        public bool EnableGlobalHotKey
        {
            get { return _enableGlobalHotKey; }
            set
            {
                _enableGlobalHotKey = value;
                OnPropertyChanged("EnableGlobalHotKey");
                OnPropertyChanged("EnableGlobalHotKey");
            }
        }

        bool _dialpadAlwaysOnTop = false;
        public bool DialpadAlwaysOnTop
        {
            // Stored false with AlwaysOnTop true still reads true; stored true reads true whatever
            // AlwaysOnTop is.
            get { return _dialpadAlwaysOnTop || AlwaysOnTop; }
            set
            {
                // Only the user's own choice is stored, so turning AlwaysOnTop off again leaves
                // the dialpad as the user set it.
                _dialpadAlwaysOnTop = value;
                OnPropertyChanged("DialpadAlwaysOnTop");
            }
        }

        string _screenPopURL;
        public string ScreenPopURL
        {
            get { return _screenPopURL; }
            set
            {
                // The value is stored and announced before validation, so an invalid URL is still
                // kept in the property.
                _screenPopURL = value;
                OnPropertyChanged("ScreenPopURL");

                // Empty or whitespace-only text counts as valid; other text is trimmed and passed
                // to Regex.IsMatch, which accepts a match anywhere in the text unless the pattern
                // itself is anchored.
                if (String.IsNullOrWhiteSpace(_screenPopURL)
                    || Regex.IsMatch(_screenPopURL.Trim(), CSPhone.Common.SettingsContainer.GetSetting(SettingType.ScreenPopURLTestPattern)))
                {
                    urlTextBox.Foreground = Brushes.Black;
                }
                else
                {
                    urlTextBox.Foreground = Brushes.Red;
                    // The error window is queued at Background priority, so the setter returns
                    // first and the window opens once the dispatcher reaches lower-priority work.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Any exception while building, owning or showing the window is caught and
                        // dropped, so the stored value and red text stay in place.
                        try
                        {
                            ErrorWindow err = new ErrorWindow();
                            err.ErrorPage.Message = "Entered invalid Screen Pop URL: " + _screenPopURL.Trim();
                            err.Owner = VisualTreeHelpers.FindAncestor<Window>(this);
                            err.Show();
                        }
                        catch (Exception)
                        {

                        }
                    }), DispatcherPriority.Background);
                }
            }
        }


        /// <summary>
        /// The numbers match the order of the four view toggles that SwitchToView checks.
        /// </summary>
        public enum PageIndex { General = 0, User = 1, TileView = 2, Monitoring = 3 }

        /// <summary>
        /// Each value checks exactly one of the four toggles; a value outside the enum checks none
        /// and leaves the current view.
        /// </summary>
        public void SwitchToView(PageIndex page)
        {
            if (page == PageIndex.General)
            {
                GeneralView.IsChecked = true;
            }
            if (page == PageIndex.User)
            {
                UserView.IsChecked = true;
            }
            if (page == PageIndex.TileView)
            {
                ReceptionistView.IsChecked = true;
            }
            if (page == PageIndex.Monitoring)
            {
                MonitoringView.IsChecked = true;
            }
        }

        // Default max sizes to use for combo boxes
        public static List<int> defaultMaxListSizeHistory = new List<int>() { 10, 20, 50, 100, 1000 };
        /// <summary>
        /// The number list and the string list are parallel: position 1 is 7 days and "Max one
        /// week". Adding a choice needs an entry in both at the same position.
        /// </summary>
        public static List<int> defaultMaxDaysHistory = new List<int>() { 1, 7, 14, 31, 365 };
        public static List<String> defaultMaxDaysHistory_String = new List<String>() { "Max one day", "Max one week", "Max two weeks", "Max one month", "Max one year" };

        int _maxRecentListSize;
        public int MaxRecentListSize
        {
            get { return _maxRecentListSize; }
            set
            {
                // The equality check ends the loop in which setting SelectedIndex fires
                // cbMaxRecentList_SelectionChanged, which sets this property again with the same
                // value.
                if (_maxRecentListSize != value)
                {
                    _maxRecentListSize = value;
                    int ind = defaultMaxListSizeHistory.IndexOf(_maxRecentListSize);
                    // A size not in the list, such as 30, selects position 0 (10 calls). If
                    // position 0 was already selected no selection event fires and 30 is kept;
                    // otherwise the handler writes 10 back into the property.
                    if (ind < 0)
                        ind = 0;
                    cbMaxRecentList.SelectedIndex = ind;
                    OnPropertyChanged("MaxRecentListSize");
                }
            }
        }

        int _maxRecentDays;
        public int MaxRecentDays
        {
            get { return _maxRecentDays; }
            set
            {
                // Same round-trip guard as MaxRecentListSize.
                if (_maxRecentDays != value)
                {
                    _maxRecentDays = value;
                    int ind = defaultMaxDaysHistory.IndexOf(_maxRecentDays);
                    // A count of days not in the list, such as 3, selects position 0 (one day),
                    // with the same write-back behavior as MaxRecentListSize.
                    if (ind < 0)
                        ind = 0;
                    cbMaxRecentDays.SelectedIndex = ind;
                    OnPropertyChanged("MaxRecentDays");
                }
            }
        }

        bool _autoOpenRecentCalls = false;
        public bool AutoOpenRecentCalls
        {
            get { return _autoOpenRecentCalls; }
            set
            {
                // Raises no PropertyChanged; the radio buttons are updated directly instead.
                if (_autoOpenRecentCalls != value)
                {
                    _autoOpenRecentCalls = value;
                    UpdateRecentCallsRadioButtons();
                }
            }
        }

        bool _autoOpenLastRecentCalls = false; 
        public bool AutoOpenLastRecentCalls
        {
            get { return _autoOpenLastRecentCalls; }
            set
            {
                if (_autoOpenLastRecentCalls != value)
                {
                    _autoOpenLastRecentCalls = value;
                    UpdateRecentCallsRadioButtons();
                }
            }
        }

        /// <summary>
        /// The stored number is the combo index itself, so the two can only stay in step while the
        /// combo's items keep their order.
        /// </summary>
        int _sortViewBy = 0;
        public int SortTileViewBy
        {
            get { return _sortViewBy; }
            set
            {
                if (_sortViewBy != value)
                {
                    _sortViewBy = value;
                    cbSortViewBy.SelectedIndex = _sortViewBy;
                    OnPropertyChanged("SortTileViewBy");
                }
            }
        }

        int _sortContactsViewBy = 0;
        public int SortContactsViewBy
        {
            get { return _sortContactsViewBy; }
            set
            {
                if (_sortContactsViewBy != value)
                {
                    _sortContactsViewBy = value;
                    // Index 0 is name and 1 is first phone, matching the cbSortContactsViewBy
                    // items and SettingsContainer.SortContactsViewBy, which AContactCache sorts by.
                    cbSortContactsViewBy.SelectedIndex = _sortContactsViewBy;
                    OnPropertyChanged("SortContactsViewBy");
                }
            }
        }

        bool _smallTiles = false;
        public bool SmallTiles
        {
            get { return _smallTiles; }
            set
            {
                if (_smallTiles != value)
                {
                    _smallTiles = value;
                    // Position 1 means small tiles; cbSmallTiles_SelectionChanged maps every
                    // position other than 0 back to true.
                    cbSmallTiles.SelectedIndex = _smallTiles ? 1 : 0;
                    OnPropertyChanged("SmallTiles");
                }
            }
        }

        bool _hideTiledUnregisteredPhones = false;
        public bool HideTiledUnregisteredPhones
        {
            get { return _hideTiledUnregisteredPhones; }
            set
            {
                _hideTiledUnregisteredPhones = value;
                OnPropertyChanged("HideTiledUnregisteredPhones");
            }
        }

        bool _enableSoundAlertForMonitoring = false;
        public bool EnableSoundAlertForMonitoring
        {
            get { return _enableSoundAlertForMonitoring; }
            set 
            { 
                _enableSoundAlertForMonitoring = value;
                OnPropertyChanged("EnableSoundAlertForMonitoring");
            
            }
        }

        private void mClose_Click(object sender, EventArgs e)
        {
            if (CancelClick != null)
            {
                CancelClick(this, e);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (SaveClick != null)
            {
                SaveClick(this, e);
            }
        }

        private void ReloadContacts_Click(object sender, RoutedEventArgs e)
        {
            if (ReloadContactsClick != null)
            {
                ReloadContactsClick(this, e);
            }
        }

        private void ClearFavorites_Click(object sender, RoutedEventArgs e)
        {
            if (ClearFavoritesClick != null)
            {
                ClearFavoritesClick(this, e);
            }
        }

        private void ClearRecents_Click(object sender, RoutedEventArgs e)
        {
            if (ClearRecentsClick != null)
            {
                ClearRecentsClick(this, e);
            }
        }

        /// <summary>
        /// True only while HandleGroupUnchecked clears ShowAllGroups, so HandleAllGroupUnchecked,
        /// if it runs during that step, leaves the other groups as they are.
        /// </summary>
        bool blockerFlag;

        /// <summary>
        /// One group unchecked means not every group is shown, so only the "all" flag is cleared;
        /// the other groups keep their state.
        /// </summary>
        private void HandleGroupUnchecked(object sender, RoutedEventArgs e)
        {
            blockerFlag = true;
            ShowAllGroups = false;
            blockerFlag = false;
        }

        private void HandleGroupChecked(object sender, RoutedEventArgs e)
        {
            // Zero hidden groups means every group is shown; an empty ContactGroups also counts
            // zero and sets ShowAllGroups.
            if (ContactGroups.Count(x => x.ShowGroup == false) == 0)
            {
                ShowAllGroups = true;
            }
        }

        private void HandleAllGroupChecked(object sender, RoutedEventArgs e)
        {
            foreach (ContactGroup group in ContactGroups)
            {
                group.ShowGroup = true;
            }
        }

        /// <summary>
        /// Only a direct uncheck of the "all groups" box clears every group; blockerFlag skips this
        /// when the uncheck comes from one group.
        /// </summary>
        private void HandleAllGroupUnchecked(object sender, RoutedEventArgs e)
        {
            if (!blockerFlag)
            {
                foreach (ContactGroup group in ContactGroups)
                {
                    group.ShowGroup = false;
                }
            }
        }

        private void OpenRecentCallsChecked(object sender, RoutedEventArgs e)
        {
            // openLast aims for Recent false and Last true: from (false,false) it sets Last, from
            // (true,true) it clears Recent, and from (true,false) it changes nothing.
            if (openLast.IsChecked == true)
            {
                if (AutoOpenRecentCalls == false)
                    AutoOpenLastRecentCalls = true;
                else
                    if (AutoOpenLastRecentCalls == true)
                        AutoOpenRecentCalls = false;
            }
            else
                if (openAll.IsChecked == true)
                {
                    // Each setter calls UpdateRecentCallsRadioButtons, so buttons can be
                    // re-checked between the two steps. Going to closeAll from (true,true) passes
                    // through (false,true), which checks openLast before the second step checks
                    // closeAll.
                    AutoOpenRecentCalls = true;
                    AutoOpenLastRecentCalls = true;
                }
                else
                    if (closeAll.IsChecked == true)
                    {
                        AutoOpenRecentCalls = false;
                        AutoOpenLastRecentCalls = false;
                    }
        }

        /// <summary>
        /// Maps three of the four combinations to a button; (true,false) has no button and leaves
        /// the radios as they were.
        /// </summary>
        public void UpdateRecentCallsRadioButtons()
        {
            if (AutoOpenRecentCalls == false && AutoOpenLastRecentCalls == false)
            {
                closeAll.IsChecked = true;
            }
            else
                if (AutoOpenRecentCalls == true && AutoOpenLastRecentCalls == true)
                {
                    openAll.IsChecked = true;
                }
                else
                    if (AutoOpenRecentCalls == false && AutoOpenLastRecentCalls == true)
                    {
                        openLast.IsChecked = true;
                    }
        }

        private void cbMaxRecentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The added item's position in Items indexes the parallel number list, so choosing
            // "Max 50 calls" at position 2 stores 50.
            MaxRecentListSize = defaultMaxListSizeHistory[cbMaxRecentList.Items.IndexOf(e.AddedItems[0])];
        }

        private void cbMaxRecentDays_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing "Max two weeks" at position 2 stores 14.
            MaxRecentDays = defaultMaxDaysHistory[cbMaxRecentDays.Items.IndexOf(e.AddedItems[0])];
        }

        private void mDisablePlugin_Click(object sender, RoutedEventArgs e)
        {
            if (DisableOutlookPluginClick != null)
            {
                DisableOutlookPluginClick(this, null);
            }
        }

        private void mEnablePlugin_Click(object sender, RoutedEventArgs e)
        {
            if (EnableOutlookPluginClick != null)
            {
                EnableOutlookPluginClick(this, null);
            }
        }

        private void cbSortView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The phones are sorted by FirstPhone.Ext whichever entry is chosen; the chosen index
            // is only stored afterwards.
            var contactWrappersList = EnterprisePhones.ToList();
            // List.Sort is not stable, so phones with equal extensions may swap places.
            contactWrappersList.Sort((contact1, contact2) => contact1.FirstPhone.Ext.CompareTo(contact2.FirstPhone.Ext));
            // The collection is cleared and refilled instead of replaced, so bindings to this same
            // instance see the new order.
            EnterprisePhones.Clear();

            foreach (var contact in contactWrappersList)
            {
                EnterprisePhones.Add(contact);
            }

            SortTileViewBy = cbSortViewBy.SelectedIndex;
        }

        private void cbSortContactsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SortContactsViewBy = cbSortContactsViewBy.SelectedIndex;
        }

        private void cbSmallTiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SmallTiles = (cbSmallTiles.SelectedIndex != 0);
        }

        /// <summary>
        /// Set while a master box updates every phone, so the per-phone handlers do not switch that
        /// master box to indeterminate.
        /// </summary>
        bool isFilterChanging;
        private void CheckBoxSelectDeselect_Checked(object sender, RoutedEventArgs e)
        {
            isFilterChanging = true;

            // Turning off three-state makes a later click on the master box move only between
            // checked and unchecked.
            CheckBoxSelectDeselect.IsThreeState = false;
            foreach (var item in EnterprisePhones)
            {
                item.IsFilteredTemporal = true;
            }

            isFilterChanging = false;
        }

        private void CheckBoxSelectDeselect_Unchecked(object sender, RoutedEventArgs e)
        {
            isFilterChanging = true;

            CheckBoxSelectDeselect.IsThreeState = false;
            foreach (var item in EnterprisePhones)
            {
                item.IsFilteredTemporal = false;
            }

            isFilterChanging = false;
        }

        /// <summary>
        /// Same role as isFilterChanging, for the monitored column and its master box.
        /// </summary>
        bool isFilterMonitorChanging;
        private void CheckBoxSelectDeselectMonitored_Checked(object sender, RoutedEventArgs e)
        {
            isFilterMonitorChanging = true;

            CheckBoxSelectDeselectMonitored.IsThreeState = false;
            foreach (var item in EnterprisePhones)
            {
                item.IsMonitoredTemporal = true;
            }

            isFilterMonitorChanging = false;
        }

        private void CheckBoxSelectDeselectMonitored_Unchecked(object sender, RoutedEventArgs e)
        {
            isFilterMonitorChanging = true;

            CheckBoxSelectDeselectMonitored.IsThreeState = false;
            foreach (var item in EnterprisePhones)
            {
                item.IsMonitoredTemporal = false;
            }

            isFilterMonitorChanging = false;
        }

        private void CheckBox_Checked_1(object sender, RoutedEventArgs e)
        {
            // When the user changes one phone, the master box shows the mixed state: IsThreeState
            // is turned on so that null is allowed, then null is set. WPF raises Indeterminate,
            // not Checked or Unchecked, for null, so the bulk handlers do not run.
            if (!isFilterChanging)
            {
                CheckBoxSelectDeselect.IsThreeState = true;
                CheckBoxSelectDeselect.IsChecked = null;
            }
        }

        private void CheckBox_Unchecked_1(object sender, RoutedEventArgs e)
        {
            if (!isFilterChanging)
            {
                CheckBoxSelectDeselect.IsThreeState = true;
                CheckBoxSelectDeselect.IsChecked = null;
            }
        }

        private void CheckBoxMonitored_Checked_1(object sender, RoutedEventArgs e)
        {
            // Same mixed-state step as CheckBox_Checked_1, for the monitored master box.
            if (!isFilterMonitorChanging)
            {
                CheckBoxSelectDeselectMonitored.IsThreeState = true;
                CheckBoxSelectDeselectMonitored.IsChecked = null;
            }
        }

        private void CheckBoxMonitored_Unchecked_1(object sender, RoutedEventArgs e)
        {
            if (!isFilterMonitorChanging)
            {
                CheckBoxSelectDeselectMonitored.IsThreeState = true;
                CheckBoxSelectDeselectMonitored.IsChecked = null;
            }
        }


        private void urlTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same color test as the ScreenPopURL setter, run on every keystroke, but it opens no
            // error window. The pattern is read from settings on every call.
            if (Regex.IsMatch(urlTextBox.Text.Trim(), CSPhone.Common.SettingsContainer.GetSetting(SettingType.ScreenPopURLTestPattern))
                || String.IsNullOrWhiteSpace(urlTextBox.Text))
            {
                urlTextBox.Foreground = Brushes.Black;
            }
            else
            {
                urlTextBox.Foreground = Brushes.Red;
            }
        }

        private void ImportContacts_Click(object sender, RoutedEventArgs e)
        {
            if (ImportContactsClick != null)
            {
                // Unlike Save and Cancel, this forwards the original sender rather than the page.
                ImportContactsClick(sender, e);
            }
        }

        private void ResetTelProtocol_Click(object sender, RoutedEventArgs e)
        {
            if (ResetTelProtocolClick != null)
            {
                // Forwards the original sender and args, like ImportContacts_Click.
                ResetTelProtocolClick(sender, e);
            }
        }

        private void ResetLyncProtocol_Click(object sender, RoutedEventArgs e)
        {
            if (ResetLyncProtocolClick != null)
            {
                ResetLyncProtocolClick(sender, e);
            }
        }
    }
}
