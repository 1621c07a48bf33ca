/*
 * Runs the phone client's main tray window. It switches between a login view and a search view,
 * follows the session through the notification manager's state and phone events, and keeps the
 * enterprise phone map (enterprisePhones) that search results and client notifications are built
 * from. Calls, transfers and pickups go through phoneManager, which exists only while the user's
 * own phone is registered with a private IP. The constructor loads settings and wires the pads.
 * Window_Initialized creates notificationManager, contactCache and the local NMQServer, whose
 * clients receive protobuf notifications. Window_Closed stops the timers and releases them all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CSPhone.Common;
using CSPhone.Controller;
using CSPhone.Model;
using CSPhoneControls;
using CSPhoneLib.Common;
using CSPhoneLib.Model;
using CSPhoneSettings;
using CSPhone.Properties;
using Google.ProtocolBuffers;
using Ionic.Zip;
using Microsoft.Win32;
using NLog;
using Screen = System.Windows.Forms.Screen;
using Hardcodet.Wpf.TaskbarNotification;
using UnManaged;

namespace CSPhone
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        #region Custom Commands and Keys

        /// <summary>
        /// Static routed commands; the *_Executed handlers near the end of the class carry out the
        /// matching actions.
        /// </summary>
        public static RoutedCommand SwitchUserViewCmd = new RoutedCommand();
        public static RoutedCommand DialPadCmd = new RoutedCommand();
        public static RoutedCommand MonitoringPadCmd = new RoutedCommand();
        public static RoutedCommand SettingsCmd = new RoutedCommand();

        #endregion

        /// <summary>
        /// Read from SettingsMain.Label on every access; used as the window title, message box
        /// captions and tray tooltip text.
        /// </summary>
        public string WindowTitle { get { return SettingsMain.Label["AppFullName"]; } }
        /// <summary>
        /// Same label with "Show " in front, matching the key under which the global hot key is
        /// stored in hotKeys.
        /// </summary>
        public string ShowAppName { get { return "Show " + SettingsMain.Label["AppFullName"]; } }

        #region Fields

        /// <summary>
        /// Records which target the drop pad fills. ShowDropPad sets it and PlaceCallFromDropPage
        /// reads it.
        /// </summary>
        public enum TextDroppedTo
        {
            None, TextDroppedTo_DialPad, TextDroppedTo_Search
        };

        /// <summary>
        /// Cached window geometry. The constructor loads it from settings, RememberPosition
        /// refreshes it and Window_Closing writes it back. List and tile views keep separate sizes
        /// but share one left/top. A width and height of zero mean no size is stored, and
        /// Window_Activated then docks the window at the top right.
        /// </summary>
        private int WindowLeft;
        private int WindowTop;
        private int WindowListWidth;
        private int WindowListHeight;
        private int WindowTileWidth;
        private int WindowTileHeight;
        private bool WindowMaximized;
        /// <summary>
        /// Created in Window_Initialized. Many members below dereference it without a null check,
        /// so they depend on that method having run.
        /// </summary>
        private ANotificationManager notificationManager;
        /// <summary>
        /// Local server for connected clients. The LoginState setter and the Populate* methods send
        /// through it, so it must exist before the first real state change.
        /// </summary>
        private NMQServer server;
        /// <summary>
        /// Null whenever the own phone is not registered with a private IP, and after every session
        /// state change. SetDialPhone recreates it, and each call path checks for null before use.
        /// </summary>
        private PhoneManager phoneManager;
        /// <summary>
        /// Public contact cache. Its OnUpdated, OnContactsFound and OnAllContactsFound events drive
        /// ContactCacheUpdated, ContactsFound and AllContactsFound.
        /// </summary>
        public AContactCache contactCache;
        private Timer AutoUpdateTimer;
        private Timer checkConnectionTimer;
        /// <summary>
        /// Starts one critical period in the past, so the elapsed time already reaches the period
        /// at the first AutoUpdateTimer tick and that tick runs the critical check.
        /// </summary>
        private DateTime lastCheckOfCriticalUpdate = DateTime.Now.AddSeconds(-SettingsContainer.GetSettingInt(SettingType.CriticalUpdateTimerPeriod));

        /// <summary>
        /// Backing field for LoginState. OnServerClientConnected and the log line in onStateChanged
        /// read it directly, which does not trigger the setter's side effects.
        /// </summary>
        private LoginStateType loginState = LoginStateType.Unavailable;

        /// <summary>
        /// CheckForUpdate maps each value to the updater's command-line arguments.
        /// </summary>
        public enum UpdateType
        {
            checkNow, silentCheckAndSuggestUpdate, silentAutoCritical
        }
        /// <summary>
        /// Keyed by puid. Each value pairs a list of PhoneWrappers with the phone's last known
        /// status. The first list entry is the primary wrapper built in AddToEnterprisePhones,
        /// followed by cache phones with the same DID. KeyValuePair is immutable, so a status
        /// change replaces the whole entry. The sorted keys make notifications list contacts in
        /// puid order.
        /// </summary>
        private SortedDictionary<string, KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType>> enterprisePhones = new SortedDictionary<string, KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType>>();
        /// <summary>
        /// Set by onEnterpriseChanged and cleared on leaving Active. Used as the group id and name
        /// in client notifications and as the group name of enterprise contact wrappers.
        /// </summary>
        private string EnterpriseName = "";
        /// <summary>
        /// Balloons shown and not yet cleared; a balloon is added only when EnableAlerts is on.
        /// Call events are matched against this list by direction and displayed number, and
        /// ClearActiveCalls closes everything in it.
        /// </summary>
        public List<CallPopupBalloon> activeBalloons = new List<CallPopupBalloon>();
        /// <summary>
        /// The dial, monitoring and drop pads are created once, hidden and re-shown as needed, and
        /// closed in Window_Closed.
        /// </summary>
        private DialPadWindow dialPad = new DialPadWindow();
        private MonitoringWindow monitoringPad = new MonitoringWindow();
        private DropWindow dropPad = new DropWindow();
        /// <summary>
        /// SwitchBack returns to this view and then clears it.
        /// </summary>
        private UserControl prevControl;
        /// <summary>
        /// Window_Closing only hides the window unless MenuItem_Exit has set this first.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Keyed by label. ShowOptions registers or unregisters the entry and Window_Closed
        /// unregisters them all.
        /// </summary>
        public Dictionary<string, HotKey> hotKeys = new Dictionary<string, HotKey>();

        /// <summary>
        /// True at start, so the first failed connection attempt opens the window. Reconnect sets
        /// it, and an Active or handled Unavailable state clears it.
        /// </summary>
        private bool manualReconnect = true;

        /// <summary>
        /// Set while SetNewWindowPositionInternal moves the window, so size_LocationChanged and
        /// size_SizeChanged ignore the events the window itself causes.
        /// </summary>
        private bool _changingSizeNow;
        /// <summary>
        /// Backing field for IsMaximized. Maximising here fills the screen's working area by hand
        /// instead of using WindowState.Maximized.
        /// </summary>
        private bool _isMaximized;

        /// <summary>
        /// Window_Activated positions the window only on the first activation, then clears this.
        /// </summary>
        private bool firstRun = true;

        #endregion

        public MainWindow()
        {
            // Settings are read before the views are used; the geometry fields read here are
            // applied later in Window_Activated.
            InitializeComponent();
            Title = WindowTitle;
            this.Topmost = SettingsContainer.GetSettingBool(SettingType.AlwaysOnTop);
            WindowLeft = SettingsContainer.GetSettingInt(SettingType.WindowLeft);
            WindowTop = SettingsContainer.GetSettingInt(SettingType.WindowTop);
            WindowListWidth = SettingsContainer.GetSettingInt(SettingType.WindowListWidth);
            WindowListHeight = SettingsContainer.GetSettingInt(SettingType.WindowListHeight);
            WindowTileWidth = SettingsContainer.GetSettingInt(SettingType.WindowTileWidth);
            WindowTileHeight = SettingsContainer.GetSettingInt(SettingType.WindowTileHeight);
            WindowMaximized = SettingsContainer.GetSettingBool(SettingType.WindowMaximized);
            // Sets the tray menu header to the opposite of the plug-in's current state.
            UpdateEnableDisablePluginMenuStatus();
            dropPad.Icon = Icon;
            // The pads raise plain Action events. The dial pad's AddContact, CallNumber,
            // ShowDropPad and ShowMessage events all land in this class.
            dropPad.DropPage.CallNumber += new Action<string>(PlaceCallFromDropPage);
            dialPad.Icon = Icon;
            dialPad.Topmost = SettingsContainer.GetSettingBool(SettingType.DialpadAlwaysOnTop);
            dialPad.DialPadPage.AddContact += new Action<string>(AddNewContact);
            dialPad.DialPadPage.CallNumber += new Action<string>(PlaceCall);
            dialPad.DialPadPage.ShowDropPad += new Action<string, bool>(ShowDropPadFromDialPad);
            dialPad.DialPadPage.ShowMessage += new Action<string>(ShowMessage);
            monitoringPad.Icon = Icon;
            monitoringPad.MonitoringPage.Pickup += new Action<string>(MonitoringPage_Pickup);
            SearchView.ShowDropPad += new Action<string>(ShowDropPadFromSearch);
            // Both views' headers report drags to OnMoveWindow, which handles restoring from the
            // custom maximise.
            SearchView.BackHeader.OnMoveWindow += new Action<Header, System.Drawing.Point>(OnMoveWindow);
            LoginView.BackHeader.OnMoveWindow += new Action<Header, System.Drawing.Point>(OnMoveWindow);
            SearchView.BackHeader.OnEndMoveWindow += new Action(OnEndMoveWindow);
            LoginView.BackHeader.OnEndMoveWindow += new Action(OnEndMoveWindow);

            //setup Hot Key
            hotKeys.Add("Show " + SettingsMain.Label["AppFullName"], new UnManaged.HotKey(Key.S, KeyModifier.Shift | KeyModifier.Ctrl, hk => { OpenApp_Click(null, null); }, SettingsContainer.GetSettingBool(SettingType.EnableGlobalHotKey)));

            // A one-shot timer that is rearmed at the end of each tick. Ticks therefore never
            // overlap, and a changed AutoUpdateTimerPeriod applies from the next tick. The callback
            // runs on a thread-pool thread.
            AutoUpdateTimer = new Timer(AutoUpdateTimer_Tick);
            // Settings are in seconds and Timer wants milliseconds; Timeout.Infinite for the
            // period makes this a single shot.
            AutoUpdateTimer.Change(SettingsContainer.GetSettingInt(SettingType.AutoUpdateTimerPeriod) * 1000, Timeout.Infinite);
            // Created disarmed. The LoginState setter starts it on entering Processing and stops
            // it on leaving.
            checkConnectionTimer = new Timer(checkConnectionTimer_Tick);
            // Show followed by Hide makes WPF create the native window, which raises
            // SourceInitialized and installs the WndProc hook, while leaving the window hidden.
            this.Show();
            this.Hide();
            //set logo
            BitmapImage logo = new BitmapImage(new Uri("/CSPhoneSettings;component/Resources/" + SettingsMain.Label["LogoImage"], UriKind.Relative));
            LoginView.LogoImage.Source = logo;
        }

        //Execute call on parking lot pickup page button click
        private void MonitoringPage_Pickup(string number)
        {
            // A blank number places nothing. Otherwise the call is placed with "*95" in front and
            // a "Pickup" display name, the same form PickupCall uses.
            if (!string.IsNullOrWhiteSpace(number))
                PlaceCall("*95" + number, "Pickup " + number);
        }

        //Hook window message processing
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Hooks raw messages so MainApplication.WM_SHOWME can bring the window up even while
            // it is hidden.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(new HwndSourceHook(WndProc));
        }

        //Message processing WndProc
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Every other message passes on untouched, because handled stays false.
            if(msg == MainApplication.WM_SHOWME)
            {
                OpenApp_Click(null, null);
                handled = true;
            }
            return IntPtr.Zero;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local keeps an unsubscribe between the null test and the
            // call from causing a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region LoginView Stuff
        /// <summary>
        /// Returns current resident UI window, or null if it is not set or not visible.
        /// </summary>
        /// <returns></returns>
        private UserControl CurrentView()
        {
            // LoginView is checked first. If both views were visible, the login view would be
            // reported.
            if (LoginView.Visibility == System.Windows.Visibility.Visible)
            {
                return LoginView;
            }
            else if (SearchView.Visibility == System.Windows.Visibility.Visible)
            {
                return SearchView;
            }
            return null;
        }

        /// <summary>
        /// Switch current UI window to one given as argument. 
        /// </summary>
        /// <param name="ctrl"></param>
        private void SwitchToView(UserControl ctrl)
        {
            // ctrl.Name is read here, so a null view throws before anything switches.
            logger.Debug("Switch to UI window: " + ctrl.Name);
            // Entering the login view hides all three pads.
            if (ctrl == LoginView)
            {
                dialPad.Hide();
                dropPad.Hide();
                monitoringPad.Hide();
            }
            // Any view other than LoginView hides it.
            LoginView.Visibility = ctrl == LoginView ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            System.Windows.Visibility currentVisibility = SearchView.Visibility;
            System.Windows.Visibility newVisibility = ctrl == SearchView ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            // The search is re-run only when SearchView actually becomes visible. Repeated
            // switches to an already visible search view do not search again.
            if (currentVisibility != newVisibility)
            {
                if(newVisibility == System.Windows.Visibility.Visible)
                    UpdateSearchWindowCollection();
                SearchView.Visibility = newVisibility;
            }
        }

        /// <summary>
        /// Switch UI window back to the previous one, if any
        /// </summary>
        private void SwitchBack()
        {
            if (prevControl != null)
            {

                // prevControl is cleared after the switch, so a second SwitchBack does nothing.
                SwitchToView(prevControl);
                prevControl = null;

            }
        }
        #endregion

        #region LoginView Event handlers
        private void AnyPage_AboutClick(object sender, EventArgs e)
        {
            // Modal About dialog; its three events come back to the handlers below.
            AboutWindow window = new AboutWindow() { Icon = Icon };
            window.AboutPage.Version = SettingsContainer.GetSetting(SettingType.Version);
            window.AboutPage.CheckForUpdates += new EventHandler(AboutPage_CheckForUpdates);
            window.AboutPage.ReportProblem += new EventHandler(AboutPage_ReportProblem);
            window.AboutPage.ReportLogs += new EventHandler(AboutPage_ReportLogs);
            window.Owner = this;
            window.ShowDialog();
        }

        private void AboutPage_ReportProblem(object sender, EventArgs e)
        {
            // The About window closes before the mail client starts.
            AboutPage page = sender as AboutPage;
            if (page != null)
            {
                (page.Parent as Window).Close();
            }
            try
            {
                // The shell opens the mailto: link. When no handler is registered, the exception
                // path shows the address in a message box.
                Process.Start("mailto:" + SettingsMain.Label["Email"] + "?subject=feedback&body=feedback");
            }
            catch (Exception ex)
            {
                logger.Warn("Cannot send 'Report a Problem' mail to <" + SettingsMain.Label["Email"] + ">: " + ex.Message);
                MessageBox.Show("Please send a letter with report to: " + SettingsMain.Label["Email"], "Report a problem");
            }
        }

        private void AboutPage_ReportLogs(object sender, EventArgs e)
        {
            string fileName, zipFileName;
            AboutPage page;
            try
            {
                // Logs are read from the "logs" folder under the Path setting, and the zip is
                // written into that same folder.
                string filePath = Path.Combine(SettingsContainer.GetSetting(SettingType.Path), "logs");
                fileName = string.Format("{0}_{1}.zip", SettingsMain.Label["AppName"], DateTime.Now.ToString("yyyy-MM-dd_hh-mm-ss"));
                zipFileName = Path.Combine(filePath, fileName);
                DirectoryInfo dirInfo = new DirectoryInfo(filePath);
                // Concat is lazy, but both GetFiles calls run here, so a missing folder throws
                // right away into the catch below.
                var logFiles = dirInfo.GetFiles("Log*.txt").Concat(dirInfo.GetFiles("OutlookPluginRegistrator.log"));

                // EnableLogging defaults to true when unset. When logging is off, an empty folder
                // ends with advice and a non-empty one asks before zipping possibly stale files.
                if (!SettingsContainer.GetSettingBool(SettingType.EnableLogging, true))
                {
                    if (logFiles.Count() == 0)
                    {
                        MessageBox.Show("Logging is disabled. Please enable Logging on the Settings page.", "Create diagnostic report");
                        return;
                    }
                    else if (MessageBoxResult.Yes != MessageBox.Show("Logging is disabled, but we found some log files on your machine. Most probably they are out of date. Do you want to create a diagnostic report based on these files?", "Create diagnostic report", MessageBoxButton.YesNo))
                    {
                        return;
                    }
                }

                // Each file goes to the archive root (empty directory path), and Save writes the
                // archive. Any failure up to here shows one generic message and returns, leaving
                // the About window open.
                using (ZipFile zip = new ZipFile(zipFileName))
                {
                    foreach (var file in logFiles)
                    {
                        zip.AddFile(file.FullName, "");
                    }
                    zip.Save();
                }
            }
            catch (Exception exc)
            {
                logger.Error(exc, "Exception creating diagnostic report");
                MessageBox.Show("Cannot create diagnostic report.", "Create diagnostic report");
                return;
            }
            // The About window closes only after the zip has been written.
            page = sender as AboutPage;
            if (page != null)
            {
                (page.Parent as Window).Close();
            }
            MessageBox.Show("Diagnostic report file " + fileName + " created\nand will be highlighted in a new Explorer window when you press OK.", "Create diagnostic report");
            try
            {
                // The /select switch opens an Explorer window with the new zip highlighted. A
                // launch failure is only logged, since the report already exists.
                string args = string.Format("/select, \"{0}\"", zipFileName);
                Process.Start("explorer.exe", args);
            }
            catch (Exception exc)
            {
                logger.Warn("Cannot open Explorer on file <" + zipFileName + ">: " + exc.Message);
            }
        }
        private void LoginView_LogoClick(object sender, EventArgs e)
        {
            try
            {
                // The shell opens the LogoRef label's target. Failures are logged and not shown to
                // the user.
                Process.Start(SettingsMain.Label["LogoRef"]);
            }
            catch (Exception exc)
            {
                logger.Warn("Cannot open company logo reference <" + SettingsMain.Label["LogoRef"] + ">: " + exc.Message);
            }
        }

        private void OnlineHelp()
        {
            // Reuses the logo link.
            LoginView_LogoClick(null, null);
        }

        #endregion Login Event Handlers

        private void AutoUpdateTimer_Tick(object state)
        {
            // CriticalUpdateTimerPeriod is in seconds.
            TimeSpan delta = new TimeSpan(0, 0, SettingsContainer.GetSettingInt(SettingType.CriticalUpdateTimerPeriod));
                
            // Within the critical period a plain check runs; otherwise a critical check runs and
            // the stamp resets. With AutoUpdateTimerPeriod 600 and CriticalUpdateTimerPeriod 3600,
            // about one tick in six is critical.
            if (DateTime.Now.Subtract(lastCheckOfCriticalUpdate)<delta)
                CheckForUpdate(UpdateType.silentCheckAndSuggestUpdate);
            else
            {
                CheckForUpdate(UpdateType.silentAutoCritical);
                lastCheckOfCriticalUpdate = DateTime.Now;
            }
            // Rearming comes last. CheckForUpdate catches its own exceptions, so this line is
            // always reached and the cycle continues.
            AutoUpdateTimer.Change(SettingsContainer.GetSettingInt(SettingType.AutoUpdateTimerPeriod) * 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 seconds, but only while the LoginState setter has
        /// the timer armed for Processing.
        /// </summary>
        private void checkConnectionTimer_Tick(object state)
        {
            // périodically reconnect the session if we never received Active state notification
            if (DateTime.Now.Subtract(notificationManager.Started) > TimeSpan.FromSeconds(60) && LoginState == LoginStateType.Processing)
            {
                // Example: notificationManager.Started at t=0. The ticks at t=30 and t=60 do
                // nothing, because the test is strictly greater than 60 seconds. The tick at t=90
                // forces a reconnect.
                logger.Warn("Force reconnection after timeout without Active state");
                notificationManager.Reconnect();
            }
        }


        private void AboutPage_CheckForUpdates(object sender, EventArgs e)
        {
            // checkNow is the only mode started by a user, so it is the only one that passes
            // /checknow.
            CheckForUpdate(UpdateType.checkNow);
        }



        private void CheckForUpdate(UpdateType updateType)
        {
            try
            {
                // updater.exe is expected in the Path folder. Arguments by mode: /checknow for a user
                // request, none for the periodic check, /silentcritical -nofreqcheck for the
                // critical check.
                var updaterExe = "updater.exe";
                // Relative to the Path setting, the same base folder ReportLogs uses.
                var updaterFullPath = Path.Combine(SettingsContainer.GetSetting(SettingType.Path), updaterExe);
                var updaterArgs = "";
                switch (updateType)
                {
                    case UpdateType.checkNow:
                        updaterArgs = "/checknow";
                        break;
                    case UpdateType.silentCheckAndSuggestUpdate:
                        updaterArgs = "";
                        break;
                    case UpdateType.silentAutoCritical:
                        updaterArgs = "/silentcritical -nofreqcheck";
                        break;
                }
                logger.Debug("Running auto-update process: " + updaterFullPath + updaterArgs);
                // Process.Start does not wait, so the updater's outcome is never seen here. A
                // missing executable only produces a log entry.
                Process.Start(updaterFullPath, updaterArgs);
            }
            catch (Exception exc)
            {
                logger.Error("Cannot run auto-update process: " + exc.Message);
            }
        }

        private void ClearRecents_Click(object sender, EventArgs e)
        {
            // After confirmation, stored recents are cleared, the cache is refreshed, and the view
            // gets an empty list directly.
            if (MessageBoxResult.Yes == MessageBox.Show("Would you like to delete all information about your recent calls?", "" + WindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning))
            {
                LocalStorage.ClearRecentCalls();
                contactCache.UpdateRecents();
                SearchView.SetRecents(new List<RecentCall>());
            }
        }

        private void ClearFavorites_Click(object sender, EventArgs e)
        {
            if (MessageBoxResult.Yes == MessageBox.Show("Would you like to delete all your favorite contacts?", "" + WindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning))
            {
                // Clears stored favourites and empties the view's list. contactCache.Favorites is
                // not touched here.
                LocalStorage.ClearFavorites();
                SearchView.SetFavorites(new Dictionary<string, long>());
            }
        }

        private void MyAccount_Click(object sender, EventArgs e)
        {
            // Two overloads so both plain and routed events can open the web account page.
            VoicemailClick();
        }
        private void MyAccount_Click(object sender, RoutedEventArgs e)
        {
            VoicemailClick();
        }
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Brings the main window up first so the modal options dialog has a visible owner.
            OpenApp_Click(sender, e);
            ShowOptions(OptionsPage.PageIndex.General);
        }

        private void AnyPage_OptionsClick(object sender, EventArgs e)
        {
            ShowOptions(OptionsPage.PageIndex.General);
        }

        private void ViewTileSettingsClick(object sender, EventArgs e)
        {
            ShowOptions(OptionsPage.PageIndex.TileView);
        }


        /// <summary>
        /// Copies the current settings into a modal OptionsWindow. Only when it returns true are
        /// the edited values written back to settings, the cache, the views and connected clients.
        /// Cancel leaves everything as it was.
        /// </summary>
        private void ShowOptions(OptionsPage.PageIndex page)
        {
            // The view's settings are refreshed before they are copied into the dialog.
            SearchView.UpdateSettings();
            OptionsWindow window = new OptionsWindow();
            window.Icon = Icon;
            window.OptionsPage.SwitchToView(page);
            window.Owner = this;
            
            // The hidden-group list is edited in place after the dialog closes and then passed to
            // LocalStorage.SetFilteredGroups.
            List<string> filteredGroups = SearchView.HiddenGroups;
            Dictionary<string, ContactGroup> groups = SearchView.Groups;
            // Groups are listed only while Active. Otherwise the dictionary returned by
            // SearchView.Groups is emptied and the dialog shows none.
            if (LoginState == LoginStateType.Active)
            {
                foreach (ContactGroup group in groups.Values)
                {
                    group.ShowGroup = !filteredGroups.Contains(group.Id);
                    window.OptionsPage.ContactGroups.Add(group);
                }
            }
            else groups.Clear();

            foreach (ContactWrapper wrapper in SearchView.EnterpriseContactList)
            {
                // The dialog edits the *Temporal copies, so Cancel leaves the live
                // IsFiltered/IsMonitored flags unchanged. OK copies them back further down.
                wrapper.IsFilteredTemporal = wrapper.IsFiltered;
                wrapper.IsMonitoredTemporal = wrapper.IsMonitored;
                window.OptionsPage.EnterprisePhones.Add(wrapper);
            }

            // True only when no listed group is hidden, which includes the case where no groups
            // are listed at all.
            window.OptionsPage.ShowAllGroups = window.OptionsPage.ContactGroups.Where(x => !x.ShowGroup).Count() == 0;
            window.OptionsPage.HideContactsWithoutName = SettingsContainer.GetSettingBool(SettingType.HideContactsWithoutName);
            window.OptionsPage.HideContactsWithoutNumber = SettingsContainer.GetSettingBool(SettingType.HideContactsWithoutNumber);
            window.OptionsPage.HideUnregisteredPhones = SettingsContainer.GetSettingBool(SettingType.HideUnregisteredPhones);
            window.OptionsPage.SmallTiles = SettingsContainer.GetSettingBool(SettingType.ReceptionistSmallTiles);
            window.OptionsPage.OpenGroupsByDefault = SettingsContainer.GetSettingBool(SettingType.AutoOpenContactGroups);
            window.OptionsPage.SortFavoritesByName = SettingsContainer.GetSettingBool(SettingType.SortFavoritesByName);
            window.OptionsPage.AddFavoritesToTop = SettingsContainer.GetSettingBool(SettingType.AddFavoriteFirst);
            window.OptionsPage.MaxRecentListSize = SettingsContainer.GetSettingInt(SettingType.MaxRecentListSize); 
            window.OptionsPage.MaxRecentDays = SettingsContainer.GetSettingInt(SettingType.MaxRecentDays);
            window.OptionsPage.AutoOpenRecentCalls = SettingsContainer.GetSettingBool(SettingType.AutoOpenRecentCalls);
            window.OptionsPage.AutoOpenLastRecentCalls = SettingsContainer.GetSettingBool(SettingType.AutoOpenLastRecentCalls);
            window.OptionsPage.AutoScreenPop = SettingsContainer.GetSettingBool(SettingType.AutoScreenPop);
            window.OptionsPage.ScreenPopURL = SettingsContainer.GetSetting(SettingType.ScreenPopURL);
            // Called after the two AutoOpen flags are set, since the radio buttons are derived
            // from them.
            window.OptionsPage.UpdateRecentCallsRadioButtons();

            window.OptionsPage.SortTileViewBy = SettingsContainer.GetSettingInt(SettingType.ReceptionistSortTilesBy);
            window.OptionsPage.SortContactsViewBy = SettingsContainer.GetSettingInt(SettingType.SortContactsViewBy);
            window.OptionsPage.HideTiledUnregisteredPhones = SettingsContainer.GetSettingBool(SettingType.ReceptionistHideUnregisteredPhones);
            window.OptionsPage.EnableSoundAlertForMonitoring = SettingsContainer.GetSettingBool(SettingType.EnableSoundAlertForMonitoring);

            window.OptionsPage.AutoStart = SettingsContainer.GetSettingBool(SettingType.AutoStart);
            window.OptionsPage.EnableAlerts = SettingsContainer.GetSettingBool(SettingType.EnableAlerts);
            window.OptionsPage.EnableSounds = SettingsContainer.GetSettingBool(SettingType.EnableSounds);
            window.OptionsPage.AlwaysOnTop = SettingsContainer.GetSettingBool(SettingType.AlwaysOnTop);
            window.OptionsPage.DialpadAlwaysOnTop = SettingsContainer.GetSettingBool(SettingType.DialpadAlwaysOnTop);
            window.OptionsPage.EnableGlobalHotKey = SettingsContainer.GetSettingBool(SettingType.EnableGlobalHotKey);
            window.OptionsPage.AutoLogin = SettingsContainer.GetSettingBool(SettingType.IsRememberMe);
            // The old logging value is kept so the change can be detected after the dialog closes.
            bool fEnableLogging = window.OptionsPage.EnableLogging = SettingsContainer.GetSettingBool(SettingType.EnableLogging, true);
            window.OptionsPage.ClearFavoritesClick += new EventHandler(ClearFavorites_Click);
            window.OptionsPage.ClearRecentsClick += new EventHandler(ClearRecents_Click);
            // The plug-in buttons act immediately through EnablePlugin/DisablePlugin, whatever the
            // dialog's result.
            window.OptionsPage.CanDisablePlugin = PluginManager.IsPluginEnabled;
            window.OptionsPage.DisableOutlookPluginClick += new EventHandler(DisablePlugin);
            window.OptionsPage.EnableOutlookPluginClick += new EventHandler(EnablePlugin);
            window.OptionsPage.ImportContactsClick += new EventHandler(ImportContactsClick);
            window.OptionsPage.ResetTelProtocolClick += new EventHandler(ResetTelProtocolClick);
            window.OptionsPage.ResetLyncProtocolClick += new EventHandler(ResetLyncProtocolClick);
            // ShowDialog returns bool?, so only an explicit true (OK) applies the changes.
            if (true == window.ShowDialog())
            {
                foreach (ContactGroup group in window.OptionsPage.ContactGroups)
                {
                    // Each listed group is first unhidden, then hidden again if unticked and "show
                    // all" is off. So "show all" unhides every listed group. Groups not listed,
                    // because the session was not Active, keep their hidden state.
                    filteredGroups.Remove(group.Id);
                    if (!group.ShowGroup && !window.OptionsPage.ShowAllGroups)
                    {
                        filteredGroups.Add(group.Id);
                    }
                }
                LocalStorage.SetFilteredGroups(filteredGroups);

                SettingsContainer.SetSettingBool(SettingType.HideContactsWithoutName, window.OptionsPage.HideContactsWithoutName);
                SettingsContainer.SetSettingBool(SettingType.HideUnregisteredPhones, window.OptionsPage.HideUnregisteredPhones);
                SettingsContainer.SetSettingBool(SettingType.HideContactsWithoutNumber, window.OptionsPage.HideContactsWithoutNumber);
                SettingsContainer.SetSettingBool(SettingType.AutoOpenContactGroups, window.OptionsPage.OpenGroupsByDefault);
                SettingsContainer.SetSettingBool(SettingType.SortFavoritesByName, window.OptionsPage.SortFavoritesByName);

                SettingsContainer.SetSettingBool(SettingType.AddFavoriteFirst, window.OptionsPage.AddFavoritesToTop);
                SettingsContainer.SetSettingBool(SettingType.AutoOpenRecentCalls, window.OptionsPage.AutoOpenRecentCalls);
                SettingsContainer.SetSettingBool(SettingType.AutoOpenLastRecentCalls, window.OptionsPage.AutoOpenLastRecentCalls);
                SettingsContainer.SetSettingInt(SettingType.MaxRecentListSize, window.OptionsPage.MaxRecentListSize);
                SettingsContainer.SetSettingInt(SettingType.MaxRecentDays, window.OptionsPage.MaxRecentDays);
                SettingsContainer.SetSettingBool(SettingType.AutoScreenPop, window.OptionsPage.AutoScreenPop);
                SettingsContainer.SetSetting(SettingType.ScreenPopURL, window.OptionsPage.ScreenPopURL.Trim());

                SettingsContainer.SetSettingInt(SettingType.ReceptionistSortTilesBy, window.OptionsPage.SortTileViewBy);
                SettingsContainer.SetSettingInt(SettingType.SortContactsViewBy, window.OptionsPage.SortContactsViewBy);
                SettingsContainer.SetSettingBool(SettingType.ReceptionistHideUnregisteredPhones, window.OptionsPage.HideTiledUnregisteredPhones);
                SettingsContainer.SetSettingBool(SettingType.EnableSoundAlertForMonitoring, window.OptionsPage.EnableSoundAlertForMonitoring);
                SettingsContainer.SetSettingBool(SettingType.ReceptionistSmallTiles, window.OptionsPage.SmallTiles);

                SettingsContainer.SetSettingBool(SettingType.AutoStart, window.OptionsPage.AutoStart);
                SettingsContainer.SetSettingBool(SettingType.EnableAlerts, window.OptionsPage.EnableAlerts);
                SettingsContainer.SetSettingBool(SettingType.EnableSounds, window.OptionsPage.EnableSounds);
                // Topmost is applied to the window at once as well as stored.
                SettingsContainer.SetSettingBool(SettingType.AlwaysOnTop, window.OptionsPage.AlwaysOnTop); this.Topmost = window.OptionsPage.AlwaysOnTop;
                SettingsContainer.SetSettingBool(SettingType.DialpadAlwaysOnTop, window.OptionsPage.DialpadAlwaysOnTop); dialPad.Topmost = window.OptionsPage.DialpadAlwaysOnTop;

                // The hot key is touched only when the setting changes. Register/Unregister
                // failures are ignored, but the new setting is saved anyway.
                if (SettingsContainer.GetSettingBool(SettingType.EnableGlobalHotKey) != window.OptionsPage.EnableGlobalHotKey)
                {
                    foreach (var key in hotKeys.Keys)
                    {
                        if (key.Equals("Show " + SettingsMain.Label["AppFullName"]))
                        {
                            try
                            {
                                HotKey hk = hotKeys[key];
                                if (window.OptionsPage.EnableGlobalHotKey)
                                    hk.Register();
                                else
                                    hk.Unregister();
                            }
                            catch (Exception ) { }
                        }
                    }
                    SettingsContainer.SetSettingBool(SettingType.EnableGlobalHotKey, window.OptionsPage.EnableGlobalHotKey);                    
                }
                SettingsContainer.SetSettingBool(SettingType.EnableLogging, window.OptionsPage.EnableLogging);
                SettingsContainer.SetSettingBool(SettingType.IsRememberMe, window.OptionsPage.AutoLogin);

                // With auto-login on, the encrypted PIN is stored: the live session's PIN once
                // past NotLoggedIn, otherwise whatever the login page holds. With it off, the
                // stored PIN is cleared.
                if (window.OptionsPage.AutoLogin)
                {
                    //if we want to AutoLogin later, allow us to remember the pin we are logging in with, if we are already logged in                        
                    if(LoginState != LoginStateType.NotLoggedIn && notificationManager != null) //logged in
                    {
                        SettingsContainer.SetSetting(SettingType.Password, PinEncryptor.Encrypt(notificationManager.LoginPassword));
                    } else  //not yet logged in, use saved LoignView pin
                    {
                        SettingsContainer.SetSetting(SettingType.Password, PinEncryptor.Encrypt(LoginView.Pin));
                    }
                }
                else
                    SettingsContainer.SetSetting(SettingType.Password, "");
                
                LoginView.IsRememberMe = window.OptionsPage.AutoLogin;
                // The contact sort order is pushed into the cache directly rather than waiting for
                // it to reread settings.
                contactCache.SortContactsViewBy = window.OptionsPage.SortContactsViewBy;

                // Rebuilt from the dialog's temporal flags; each contact is identified by its
                // first phone's puid.
                var DefaultFilteredPhones = new List<String>();
                var DefaultMonitoredPhones = new List<String>();
                foreach (ContactWrapper wrapper in window.OptionsPage.EnterprisePhones)
                {
                    wrapper.IsFiltered = wrapper.IsFilteredTemporal;
                    if (wrapper.IsFiltered)
                        DefaultFilteredPhones.Add(wrapper.FirstPhone.Puid);
                    wrapper.IsMonitored = wrapper.IsMonitoredTemporal;
                    if (wrapper.IsMonitored)
                        DefaultMonitoredPhones.Add(wrapper.FirstPhone.Puid);
                }
                // Order: the cache takes the new puid lists, the view reads the filtered list back
                // from the cache, the view reloads settings, and then every client is told
                // settings changed.
                contactCache.SetFilteredPhones(DefaultFilteredPhones);
                contactCache.SetMonitoredPhones(DefaultMonitoredPhones);
                SearchView.SetFilteredPhones(contactCache.FilteredPhones);
                SearchView.UpdateSettings();
                PopulateConfigurationChanged();

                // Logging settings apply only when the value really changed. When disabling, the
                // Flush calls on either side of the last info line make sure it is written before
                // logging stops.
                if (window.OptionsPage.EnableLogging != fEnableLogging)
                {
                    if (window.OptionsPage.EnableLogging)
                    {
                        LogManager.EnableLogging();
                        logger.Info("Logging enabled");
                    }
                    else
                    {
                        LogManager.Flush();
                        logger.Info("Logging disabled");
                        LogManager.Flush();
                        LogManager.DisableLogging();
                    }
                }
                (Application.Current as TrayApplication).SetAutoStartShortcut();
            }
        }

        private void LoginView_TryAgainClick(object sender, EventArgs e)
        {
            Reconnect();
        }
        private void LoginView_LoginClick(object sender, EventArgs e)
        {
            // The DID and Remember Me flag are always stored. The PIN is stored encrypted only
            // when Remember Me is set, otherwise it is cleared.
            SettingsContainer.SetSetting(SettingType.LoginDID, LoginView.PhoneNumber);
            SettingsContainer.SetSetting(SettingType.Password, LoginView.IsRememberMe ? PinEncryptor.Encrypt(LoginView.Pin) : "");
            SettingsContainer.SetSettingBool(SettingType.IsRememberMe, LoginView.IsRememberMe);
            
            // These properties write straight into notificationManager's session fields.
            LoginDID = LoginView.PhoneNumber;
            LoginPassword = LoginView.Pin;
            // The search header shows the DID until the own phone's status arrives and
            // UpdateLoginNameStatus replaces it.
            SearchView.LoginName = LoginDID;
            SearchView.LoginNumber = "";
            SearchView.LoginStatus = ExtendedPhoneStatusType.NotRegistered;
            // The PIN "0000" shows the update-your-PIN message instead of connecting. The PIN has
            // already been put on the session at this point.
            if (LoginPassword == "0000")
            {
                ShowMessage("You have entered your temporary PIN.  The temporary PIN must be updated prior to logging into " + SettingsMain.Label["AppName"] + ".  You may update your PIN at ",
                            SettingsMain.Label["TeleWebRef"],
                            "or by accessing your voicemail directly through your phone.");
            }
            else Reconnect();
        }

        private void LoginView_CancelClick(object sender, EventArgs e)
        {
            // The "minimised to tray" tip appears on the first hide only.
            ShowTrayToolTip();
            Hide();
        }


        #region NotificationManager Logins
        /// <summary>
        /// Pass-throughs to notificationManager. They throw if used before Window_Initialized
        /// creates it.
        /// </summary>
        public string ServerAddress
        {
            get
            {
                return notificationManager.ServerAddress; 
            }
            set
            {
                notificationManager.ServerAddress = value;
            }
        }
        public string LoginDID
        {
            get
            {
                return notificationManager.LoginDID;
            }
            set
            {
                notificationManager.LoginDID = value;
            }
        }
        public string LoginPassword
        {
            get
            {
                return notificationManager.LoginPassword;
            }
            set
            {
                notificationManager.LoginPassword = value;
            }
        }

        /// <summary>
        /// Marks the attempt as user-started, so a resulting Unavailable state brings the window
        /// up. An attempt already Processing is left running; checkConnectionTimer restarts stalled
        /// ones.
        /// </summary>
        public void Reconnect()
        {
            // Set even when no reconnect starts, so an Unavailable state that follows still opens
            // the window.
            manualReconnect = true;
            if (LoginState != LoginStateType.Processing)
            {
                notificationManager.Reconnect();
            }
        }

        public LoginStateType LoginState
        {
            get 
            { 
                return loginState; 
            }
            set
            {
                // Everything below runs only on a real change, so repeating a state does nothing.
                // An initial Unavailable from the notification manager does not open the window.
                if (loginState != value)
                {
                    loginState = value;
                    // start or cancel checkConnectionTimer
                    if (loginState == LoginStateType.Processing) checkConnectionTimer.Change(30000, 30000);
                    else checkConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    // Every connected client gets the new state as its numeric enum value.
                    server.SendNotificationToAll(new ProtoNotification.Builder().SetConnectionStatus((uint)loginState).Build());

                    LoginView.IsProcessing = loginState == LoginStateType.Processing;
                    // The "server unavailable" look covers both Unavailable and Processing.
                    LoginView.IsServerUnavailable = loginState == LoginStateType.Unavailable || loginState == LoginStateType.Processing;
                    // The login page shows the address the session actually uses.
                    LoginView.ServerAddress = notificationManager.ServerAddress;

                    if (loginState == LoginStateType.Active)
                    {
                        // The list is emptied before favourites load. SwitchToView then runs a
                        // fresh search because SearchView is becoming visible.
                        SearchView.ContactList.Clear();
                        contactCache.UpdateFavorites();
                        SearchView.SetFavorites(contactCache.Favorites);
                        SwitchToView(SearchView);

                        // If the window is already showing, it is brought to the front with the
                        // search view.
                        if (this.IsVisible)
                            OpenApp_Click(null, null);

                        // Cleared so that a later unexpected Unavailable pops the window only if
                        // it is visible.
                        manualReconnect = false;
                        // The web account button works only while Active, because VoicemailClick
                        // builds its URL from the session's DID and PIN.
                        MyAccount.IsEnabled = true;
                    }
                    else
                        MyAccount.IsEnabled = false;

                    if (loginState == LoginStateType.NotLoggedIn)
                    {
                        SwitchToView(LoginView);
                        // The login page is refilled from the session so the user sees what was
                        // tried.
                        LoginView.PhoneNumber = notificationManager.LoginDID;
                        LoginView.Pin = notificationManager.LoginPassword;
                        // A non-empty password on reaching NotLoggedIn is treated as a rejected PIN.
                        // The PIN is then cleared from the page, the session and storage, and
                        // Remember Me is unset. Logout empties the password beforehand, so this
                        // does not fire there.
                        LoginView.IsInvalidPin = !string.IsNullOrWhiteSpace(notificationManager.LoginPassword);
                        if (LoginView.IsInvalidPin)
                        {
                            LoginView.Pin = "";
                            notificationManager.LoginPassword = "";
                            LoginView.IsRememberMe = false;
                            SettingsContainer.SetSetting(SettingType.Password, "");
                        }
                        // Reaching NotLoggedIn always shows the window so the user can sign in.
                        OpenApp_Click(null, null);
                    }

                    if (loginState == LoginStateType.Unavailable)
                    {
                        SwitchToView(LoginView);
                        // Unavailable opens the window only after a user-started attempt or if it
                        // is already visible; the flag is used once.
                        if (manualReconnect || this.IsVisible)
                        {
                            manualReconnect = false;
                            OpenApp_Click(null, null);
                        }
                    }

                    if (loginState == LoginStateType.Processing)
                    {
                        // Processing shows the login view, which appears as busy via IsProcessing.
                        SwitchToView(LoginView);
                    }

                }
            }
        }

        #endregion

        #region SearchView Event Handlers

        private void SearchView_CancelClick(object sender, EventArgs e)
        {
            // Same as the login view's cancel: first-time tray tip, then hide.
            ShowTrayToolTip();
            Hide();
        }

        private void SearchView_LogoutClick(object sender, EventArgs e)
        {
            Logout();
        }
        private void SearchView_SearchFieldChanged(object sender, EventArgs e)
        {
            UpdateSearchWindowCollection();
        }
        private void PickupCall(ContactWrapper contact)
        {
            // Needs an extension. The pickup label uses the contact's name, where
            // MonitoringPage_Pickup uses the number.
            if (contact.FirstPhone != null && !string.IsNullOrWhiteSpace(contact.FirstPhone.Ext))
                PlaceCall("*95" + contact.FirstPhone.Ext, "Pickup " + contact.Name);
        }

        private bool checkNumberIsItself(string number)
        {
            
            // Compares the exact string with the own phone's Ext and Did. It is false when either
            // manager is missing.
            return notificationManager != null 
                && phoneManager != null
                && notificationManager.Phones[phoneManager.Puid] != null 
                && (number.Equals(notificationManager.Phones[phoneManager.Puid].Ext) || number.Equals(notificationManager.Phones[phoneManager.Puid].Did));
        }
        private void TransferTo(ContactWrapper contact)
        {
            if (contact.FirstPhone != null)
            {
                // The extension is preferred, with the full number as fallback.
                string number = String.IsNullOrEmpty(contact.FirstPhone.Ext) ? contact.FirstPhone.Number : contact.FirstPhone.Ext;
                if (phoneManager != null)
                {
                    // These two models get a message and no transfer, the same check
                    // BeginTransferClick makes.
                    if (phoneManager.Model.Equals("Polycom_IP6000") || phoneManager.Model.Equals("Polycom_IP7000"))
                    {
                        ShowMessage("The current version does not support transfer for your phone model.\nPlease contact your administrator.");
                        return;
                    }
                }
                if (checkNumberIsItself(number))
                {
                    ResponseCannotTransferToYourself();
                    return;
                }
                // Transfer mode is set before PlaceCall, so PlaceCall takes its transfer branch.
                SearchView.IsTransferring = true;
                // A non-empty Number is required even when the extension is the number dialled.
                // Without it, transfer mode stays on and nothing is placed.
                if (!string.IsNullOrWhiteSpace(contact.FirstPhone.Number))
                    PlaceCall(number, contact.Name);
            }
        }
        private void CallContact(ContactWrapper contact)
        {
            if (contact.FirstPhone != null && !string.IsNullOrWhiteSpace(contact.FirstPhone.Number))
                PlaceCall(contact.FirstPhone.Number, contact.Name);
        }

        private void PlaceTransfer(string number, string name)
        {
            if (checkNumberIsItself(number))
            {
                ResponseCannotTransferToYourself();
                return;
            }
            // Enters transfer mode if not already in it, then uses PlaceCall's transfer branch.
            if (!SearchView.IsTransferring) SearchView.IsTransferring = true;
            PlaceCall(number, name);
        }

        private void PlaceCall(string number)
        {
            // Empty display name.
            PlaceCall(number, "");
        }

        private void PlaceCall(string number, string name)
        {
            bool busyFlag = false;
            // The busy flag comes from the own phone's live status and is only checked for plain
            // calls. A transfer goes ahead while busy, since the phone is normally in the call
            // being transferred.
            if (notificationManager != null && phoneManager != null && notificationManager.Phones[phoneManager.Puid].Status.busy) busyFlag = true;
            if (SearchView.IsTransferring)
            {
                if (checkNumberIsItself(number))
                {
                    ResponseCannotTransferToYourself();
                    return;
                }

                if (phoneManager != null)
                {
                    // After the transfer request, the view shows the target and enables
                    // CanCompleteTransfer, which CompleteTransferClick acts on.
                    phoneManager.TransferToWithName(number, name);
                    SearchView.TransferToName = name;
                    SearchView.TransferToNumber = PhoneManager.DisplayPhoneNoException(number);
                    SearchView.CanCompleteTransfer = true;
                }
                else ResponsePhoneIsNull();
            }
            else
            {
                // Busy, then no phone manager, are checked before dialling; each case gets its own
                // message.
                if (busyFlag) ResponsePhoneIsBusy();
                else if (phoneManager != null) phoneManager.PlaceCallWithName(number, name);
                else ResponsePhoneIsNull();
            }
        }

        private void ResponseCannotTransferToYourself()
        {
            ShowMessage("You can't transfer the call to youself.");
        }

        private void ResponsePhoneIsBusy()
        {
            ShowMessage("Cannot place a call while phone is busy.");
        }

        private void ResponsePhoneIsNull()
        {
            // Goes through onOperationResponse, so the message reads "Call attempt failed: "
            // followed by either the not-logged-in text or the unregistered-phone text.
            if (LoginState != LoginStateType.Active)
            {
                onOperationResponse(new PhoneManagerState(false, WindowTitle + " is not logged in."));
            }
            else
            {
                onOperationResponse(new PhoneManagerState(false, "Phone is not registered or inaccessible by network."));
            }
        }

        private void ResponseUnexpectedCommand()
        {
            ShowMessage("Can't execute command in this state.");
        }

        public void onOperationResponse(PhoneManagerState state)
        {
            // Successful responses are not shown.
            if (!state.success)
            {
                ShowMessage("Call attempt failed: " + state.comment);
            }
        }

        #endregion

        public void UpdateSearchWindowCollection()
        {
            // CanDial depends on whether the raw field normalises to a phone number. The raw text
            // is what gets searched.
            string normalized = PhoneManager.NormalizePhoneNoException(SearchView.SearchField);
            SearchView.CanDial = !string.IsNullOrWhiteSpace(normalized);
            string searchString = SearchView.SearchField;
            // The null third argument marks this as a search-view query. ContactsFound sends the
            // result to SearchWindowContactsSelected, which drops it if the field has changed
            // since.
            contactCache.FindContacts(searchString, GetEnterpriseContacts(searchString), null);
        }

        /// <summary>
        /// Return collection of ContactWrappers for local and mycontact enterprise cat
        /// </summary>
        /// <returns></returns>
        private List<ContactWrapper> GetEnterpriseContacts(string searchString)
        {
            List<ContactWrapper> enterpriseContacts = new List<ContactWrapper>();
            foreach (KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType> phones in enterprisePhones.Values)
            {
                // Only the list's first entry is taken, which AddToEnterprisePhones makes the
                // primary enterprise wrapper for that puid.
                if (phones.Key.Count > 0)
                {
                    ContactWrapper contact = phones.Key.First.Value.Contact;
                    enterpriseContacts.Add(contact);
                }
            }
            List<ContactWrapper> myContacts;
            // The lock covers only reading the MyContacts reference. The list is iterated outside
            // it.
            lock (this)
            {
                myContacts = contactCache.MyContacts;
            }
            foreach (ContactWrapper wrapper in myContacts)
            {
                enterpriseContacts.Add(wrapper);
            }
            // Recents join only non-empty searches, one per Id. For example, three recent calls
            // with the same Id add just the first.
            if (!string.IsNullOrWhiteSpace(searchString))
            {
                foreach (RecentCall rc in contactCache.Recents.GroupBy(contact => contact.Id).Select(grp => grp.First()))
                {
                    enterpriseContacts.Add(rc);
                }
            }
            return enterpriseContacts;
        }

        /// <summary>
        /// The view switches first, so the contact list is no longer shown while the cache is
        /// cleaned. Clearing the stored PIN and the session password before Reconnect also keeps
        /// the NotLoggedIn branch of LoginState from flagging an invalid PIN.
        /// </summary>
        public void Logout()
        {
            // The view switches before the cache is cleaned. With no notificationManager, only the
            // view and the stored PIN change.
            SwitchToView(LoginView);
            contactCache.Clean();
            SettingsContainer.SetSetting(SettingType.Password, "");
            if (notificationManager != null)
            {
                notificationManager.LoginPassword = "";
                notificationManager.Reconnect();
            }
        }

        #region Options View Event Handlers
        private void OptionsView_CancelClick(object sender, EventArgs e)
        {
            // Options and About views just return to the previous view.
            SwitchBack();
        }

        private void OptionsView_SaveClick(object sender, EventArgs e)
        {
            SwitchBack();
        }

        #endregion

        #region About View Event Handlers
        private void AboutView_CancelClick(object sender, EventArgs e)
        {
            SwitchBack();
        }
        #endregion

        #region Main Window Stuff

        private void MenuItem_Exit(object sender, System.Windows.RoutedEventArgs e)
        {
            // Set before Close so Window_Closing lets this close through instead of hiding.
            exiting = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!exiting)
            {
                // Every close other than Exit (for example the title bar's X) is cancelled and the
                // window only hides.
                e.Cancel = true;
                Hide();
            }
            else
            {
                //Save all settings
                SearchView.SaveViewSettings();
                // RememberPosition refreshes the cached geometry unless maximised. Then the
                // pre-maximise values stay and WindowMaximized is saved as true.
                RememberPosition();
                SettingsContainer.SetSettingInt(SettingType.WindowLeft, WindowLeft);
                SettingsContainer.SetSettingInt(SettingType.WindowTop, WindowTop);
                SettingsContainer.SetSettingInt(SettingType.WindowListWidth, WindowListWidth);
                SettingsContainer.SetSettingInt(SettingType.WindowListHeight, WindowListHeight);
                SettingsContainer.SetSettingInt(SettingType.WindowTileWidth, WindowTileWidth);
                SettingsContainer.SetSettingInt(SettingType.WindowTileHeight, WindowTileHeight);
                SettingsContainer.SetSettingBool(SettingType.WindowMaximized, WindowMaximized);
            }
        }

        private void NotifyIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            OpenApp_Click(sender, e);
        }

        private void OpenApp_Click(object sender, RoutedEventArgs e)
        {
            // Hide then Show re-shows the window even when it is already visible. It then leaves
            // the minimised state and takes focus.
            Hide();
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
         }

        #endregion

        #region NotificationManager event handlers

        /// <summary>
        /// Marks every enterprise phone NotRegistered and drops the map and the view's enterprise
        /// list. It then optionally sends clients an empty enterprise group.
        /// </summary>
        private void ClearEnterprisePhones(bool need_Populate = true)
        {
            // Worked out before clearing, because the count drops to zero afterwards. The empty
            // group is sent only if there were phones to remove.
            var need_PopulateEnterprise = need_Populate && enterprisePhones.Keys.Count > 0;

            foreach (KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType> phones in enterprisePhones.Values)
            {
                foreach (PhoneWrapper phone in phones.Key)
                {
                    phone.PhoneStatus = PhoneStatusType.NotRegistered;
                }
                phones.Key.Clear();
            }
            enterprisePhones.Clear();
            SearchView.EnterpriseContactList.Clear();
            if (need_PopulateEnterprise)
                PopulateEnterpriseStatusEmpty();
        }

        /// <summary>
        /// Rebuilds the enterprise map from scratch after a cache refresh, so every phone picks up
        /// the cache's current contact phones.
        /// </summary>
        private void ContactCacheUpdated()
        {
            // No empty group is sent here, because the full list follows.
            ClearEnterprisePhones(false);

            if (notificationManager != null)
            {
                foreach (string puid in notificationManager.Phones.Keys)
                {
                    ExtendedPhoneStatusType status = getExtendedPhoneStatusByPhoneState(
                                    notificationManager.Phones[puid]);
                    string did = notificationManager.Phones[puid].Did;
                    string ext = notificationManager.Phones[puid].Ext;
                    AddToEnterprisePhones(puid, status, did, ext);
                }
            }

            // A null key means AllContactsFound broadcasts the contact list to every client.
            contactCache.FindAllContacts(null, GetEnterpriseContacts(""), null);
            if (SearchView.Visibility == System.Windows.Visibility.Visible)
                UpdateSearchWindowCollection();
        }

        private void RemoveFromEnterprisePhones(string removePuid)
        {
            // An unknown puid is ignored. Only wrappers flagged IsEnterprise, which are the
            // primary ones, leave the view's enterprise list.
            if (enterprisePhones.ContainsKey(removePuid))
            {
                KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType> phones = enterprisePhones[removePuid];
                foreach (PhoneWrapper p in phones.Key)
                {
                    p.PhoneStatus = PhoneStatusType.NotRegistered;
                    if (p.Contact != null && p.Contact.IsEnterprise)
                        SearchView.EnterpriseContactList.Remove(p.Contact);
                }
                phones.Key.Clear();
                enterprisePhones.Remove(removePuid);
            }
        }

        private void AddToEnterprisePhones(string addPuid, ExtendedPhoneStatusType newStatus, string did, string ext)
        {
            // Dictionary.Add throws if the puid is already present, so callers remove or clear it
            // first.
            var phones = new KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType>(new LinkedList<PhoneWrapper>(), newStatus);
            enterprisePhones.Add(addPuid, phones);
            // Cache phones sharing this DID become extra list members and take the enterprise
            // status and extension.
            List<PhoneWrapper> contactPhones = contactCache.GetPhones(did);
            string name = notificationManager.Phones[addPuid].FullName;
            // Falls back to the DID when the phone reports no name.
            ContactWrapper wrapper = new ContactWrapper(string.IsNullOrWhiteSpace(name) ? did : name, EnterpriseName,addPuid);
            wrapper.SecondName = notificationManager.Phones[addPuid].SecondName;
            wrapper.IsEnterprise = true;
            PhoneWrapper primaryPhone = new PhoneWrapper(wrapper, PhoneType.Business, did);
            primaryPhone.Puid = addPuid;
            primaryPhone.ExtendedPhoneStatus = newStatus;
            primaryPhone.Ext = ext;
            // The primary phone goes first, so the list's First.Value.Contact is this enterprise
            // wrapper.
            contactPhones.Insert(0, primaryPhone);
            foreach (PhoneWrapper p in contactPhones)
            {
                p.ExtendedPhoneStatus = newStatus;
                p.Ext = ext;
                phones.Key.AddLast(p);
            }
            // The filtered/monitored flags are restored from the cache's lists by puid, so they
            // survive rebuilds.
            if (contactCache.FilteredPhones.Contains(wrapper.FirstPhone.Puid))
                wrapper.IsFiltered = true;
            if (contactCache.MonitoredPhones.Contains(wrapper.FirstPhone.Puid))
                wrapper.IsMonitored = true;
            SearchView.EnterpriseContactList.Add(wrapper);
        }

        public void SearchWindowContactsSelected(string searchString, List<ContactWrapper> list)
        {
            // Results for an older search string are discarded.
            if (SearchView.SearchField.Equals(searchString))
            {
                SearchView.ContactList.Clear();
                foreach (ContactWrapper wrapper in list)
                {
                    SearchView.ContactList.Add(wrapper);
                }
                // The view is resized and re-sorted after the list is refilled.
                SearchView.UpdateCollectionSize();
                SearchView.SortEnterpriseCollection();
            }
        }
        private void ContactsFound(string searchString, Object searchParam, List<ContactWrapper> contacts)
        {
            // A NewCallEvent parameter means this lookup came from ResolveCallNumber for a call
            // balloon, not from the search view.
            if (searchParam != null && searchParam is NewCallEvent)
            {
                ContactWrapper match = null;
                // " " is ResolveCallNumber's marker for a number with no digits, and it never
                // yields a match. Otherwise the first contact with a non-blank name wins.
                if (searchString != " ")
                    foreach (ContactWrapper c in contacts)
                    {
                        if (!String.IsNullOrWhiteSpace(c.Name))
                        {
                            match = c;
                            break;
                        }
                    }
                UpdatePopupBalloon(searchParam as NewCallEvent, match);
            }
            else SearchWindowContactsSelected(searchString, contacts);
        }
        private void Window_Initialized(object sender, EventArgs e)
        {
            // Only critical data-binding errors are traced.
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Critical;
            // Unhandled exceptions are logged before the process goes down; Window_Closed removes
            // the handler.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            logger.Debug("Initializing tray application...");
            // Takes the current synchronisation context, the UI thread's when this runs on the
            // dispatcher. The cache and server below are given the same context.
            notificationManager = new NotificationManager(SynchronizationContext.Current);
            notificationManager.OnSettingsChanged += onSettingsChanged;
            notificationManager.OnStateChanged += onStateChanged;
            notificationManager.OnEnterpriseChanged += onEnterpriseChanged;
            notificationManager.OnPhonesChanged += onPhonesChanged;
            notificationManager.OnPhoneStatusChanged += onPhoneStatusChanged;
            notificationManager.OnPhoneCallsChanged += OnPhoneCallsChanged;
            notificationManager.OnPhoneRegistrationChanged += onPhoneRegistrationChanged;
            notificationManager.OnPhoneLastCallChanged += onPhoneLastCallChanged;
            notificationManager.OnPhoneMwiChanged += onPhoneMwiChanged;
            notificationManager.OnAfterEnterpriseEvent += onAfterEnterpriseEvent;

            notificationManager.ServerAddress = SettingsContainer.GetSetting(SettingType.ServerAddress);
            notificationManager.LoginDID = SettingsContainer.GetSetting(SettingType.LoginDID);
            // The stored password is decrypted and used only if Remember Me is set, otherwise the
            // session starts with an empty PIN.
            string tmppwd = PinEncryptor.Decrypt(SettingsContainer.GetSetting(SettingType.Password));
            if (!SettingsContainer.GetSettingBool(SettingType.IsRememberMe))
                tmppwd = "";
            notificationManager.LoginPassword = tmppwd;
            // The connection attempt starts here, before contactCache and server are created
            // below.
            notificationManager.Reconnect();

            contactCache = new AContactCache(SynchronizationContext.Current);
            contactCache.OnUpdated += new Action(ContactCacheUpdated);
            contactCache.OnContactsFound += new Action<string, object, List<ContactWrapper>>(ContactsFound);
            contactCache.OnAllContactsFound += new Action<string, List<ContactWrapper>>(AllContactsFound);

            // The first cache load; its OnUpdated ends in ContactCacheUpdated.
            contactCache.Update();

            server = new NMQServer(SynchronizationContext.Current);
            server.OnBind += new Action<int>(OnServerBind);
            server.OnReceive += new Action<string, NMQMessageType, byte[]>(OnServerReceive);
            server.OnClientConnected += new Action<string>(OnServerClientConnected);
            server.OnReceiveNotification += new Action<string, ProtoNotification>(OnServerReceiveNotification);

            // The view is seeded from the cache as it stands straight after Update.
            SearchView.SetFavorites(contactCache.Favorites);
            SearchView.SetRecents(contactCache.Recents);
            SearchView.SetFilteredPhones(contactCache.FilteredPhones);
            logger.Info("Tray application initialized");
        }

        private void BeginTransferClick()
        {
            if (phoneManager != null)
            {
                if (phoneManager.Model.Equals("Polycom_IP6000") || phoneManager.Model.Equals("Polycom_IP7000"))
                {
                    ShowMessage("The current version does not support transfer for your phone model.\nPlease contact your administrator.");
                    return;
                }   
            }
            // Only enters transfer mode; the target is chosen later and goes through PlaceCall.
            SearchView.IsTransferring = true;
        }
        private void CompleteTransferClick()
        {
            // Transfer mode is cleared even without a phone manager.
            if (phoneManager != null) phoneManager.CompleteTransfer();
            SearchView.IsTransferring = false;
        }
        private void CancelCompleteTransferClick()
        {
            if (phoneManager != null) phoneManager.CancelCompleteTransfer();
            SearchView.IsTransferring = false;
        }
        private void CancelTransferClick()
        {
            SearchView.IsTransferring = false;
        }
        private void VoicemailClick()
        {
            // Builds the account URL from the MyWebAccount label plus the session DID and PIN as
            // escaped query values. For example "+1 555" becomes "%2B1%20555".
            string path = SettingsMain.Label["MyWebAccount"]
                        + "did=" + Uri.EscapeDataString(notificationManager.LoginDID)
                        + "&pin=" + Uri.EscapeDataString(notificationManager.LoginPassword);
            try
            {
                Process.Start(path);
            }
            catch (Exception e)
            {
                logger.Warn("Cannot open TeleWeb url <" + SettingsMain.Label["MyWebAccount"] + ">: " + e.Message);
            }
        }

        /// <summary>
        /// Called once after a batch of enterprise events. The per-phone handlers skip sorting,
        /// searching and broadcasting while DirtyEnterpriseEvent is set, so this does them all at
        /// once.
        /// </summary>
        private void onAfterEnterpriseEvent()
        {
            logger.Debug("Enterprise event processed");
            SearchView.SortEnterpriseCollection();
            UpdateSearchWindowCollection();
            PopulateEnterpriseStatus();
        }

        private void OnServerReceive(string clientKey, NMQMessageType type, byte[] data)
        {
        }

        private void OnServerClientConnected(string clientKey)
        {
            try
            {
                // A newly connected client first gets the current state, then the full contact
                // list. The client key routes the list to that client only.
                server.SendNotification(clientKey, new ProtoNotification.Builder().SetConnectionStatus((uint)loginState).Build());                
                contactCache.FindAllContacts(clientKey, GetEnterpriseContacts(""), null);
            }
            catch(Exception e)
            {
                logger.Error(e, "Exeption setting up connected client");
            }
        }

        private void OnServerReceiveNotification(string clientKey, ProtoNotification ntfy)
        {
            // Each flag is handled on its own, so one notification can trigger several actions.
            if (ntfy.HasActionShowSearchWindow && ntfy.ActionShowSearchWindow)
            {
                OpenApp_Click(null, null);
            }
            if (ntfy.HasActionReplaceGroup && ntfy.ActionReplaceGroup)
            {
                // Group replacement is queued at Background priority instead of running inside
                // this handler.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(() => { contactCache.ReplaceGroups(ntfy.GroupsList); }),System.Windows.Threading.DispatcherPriority.Background
                    );
            }
            if (ntfy.HasActionCallNumber && ntfy.ActionCallNumber && ntfy.HasPhone && ntfy.Phone.HasNumber)
            {
                // The number also serves as the display name.
                PlaceCall(ntfy.Phone.Number, ntfy.Phone.Number);
            }
            if(ntfy.HasActionTelNumber && ntfy.ActionTelNumber)
            {
                // When not Active, the window opens. ShowDialPad then adds a not-logged-in message
                // for a non-empty number.
                if (LoginState != LoginStateType.Active)
                {
                    OpenApp_Click(null, null);
                }
                ShowDialPad(ntfy.TelNumber);
            }
            if (ntfy.HasActionLyncContacts && ntfy.ActionLyncContacts)
            {
                OpenApp_Click(null, null);
                SearchLyncContacts(ntfy.LyncContacts);
            }
        }

        private void OnServerBind(int port)
        {
            // The port the server actually bound to is stored in Base_Port.
            SettingsContainer.SetSettingInt(SettingType.Base_Port, port, true);
        }

        private void onSettingsChanged()
        {
            // Reloads the connection settings and reconnects. The stored password is decrypted
            // here without the IsRememberMe check that Window_Initialized applies.
            ServerAddress = SettingsContainer.GetSetting(SettingType.ServerAddress);
            LoginDID = SettingsContainer.GetSetting(SettingType.LoginDID);
            LoginPassword = PinEncryptor.Decrypt(SettingsContainer.GetSetting(SettingType.Password));
            notificationManager.Reconnect();
        }

        public void onPlacingCall(string number, string name)
        {
            // A number matching a known enterprise phone shows its extension and, if no name was
            // given, its full name. Otherwise the inputs are shown as they are.
            PhoneState state = notificationManager.GetPhoneStateByNumber(number);
            string remoteName = (state != null && string.IsNullOrWhiteSpace(name)) ? state.FullName : name;
            string remoteNumber = (state != null) ? state.Ext : number;
            ShowPopupBalloon(new NewCallEvent(remoteName, PhoneManager.DisplayPhoneNoException(remoteNumber)), null);
        }
        /// <summary>
        /// Any state change drops the phone manager; onPhoneStatusChanged recreates it when the own
        /// phone reports as registered. Leaving Active also clears enterprise data and balloons.
        /// </summary>
        public void onStateChanged(NotificationManagerState state)
        {
            // Handlers are detached before disposal so the old manager cannot call back.
            if (phoneManager != null)
            {
                phoneManager.OnOperationResponse -= onOperationResponse;
                phoneManager.OnPlacingCall -= onPlacingCall;
                phoneManager.Dispose();
                phoneManager = null;
            }
            if (state.state != LoginStateType.Active)
            {
                // Cleared first, so the empty group sent to the clients still has the enterprise's id.
                ClearEnterprisePhones();
                EnterpriseName = "";
                ClearActiveCalls();
            }
            // Logged before the assignment, so loginState still holds the old value here.
            logger.Info("State changed from " + loginState + " to " + state.state + " (" + state.commentInternal + ")");
            LoginState = state.state;
            // The tray tooltip and icon follow every state change.
            NotifyIcon.ToolTipText = SettingsMain.Label["AppFullName"] + " - " + state.comment;
            if (state.state == LoginStateType.Active)
                NotifyIcon.Icon = Properties.Resources.logo;
            else
                NotifyIcon.Icon = Properties.Resources.logo_disabled_16;
        }

        public void ClearActiveCalls()
        {
            // Every active balloon, call or voicemail, is closed.
            foreach (CallPopupBalloon p in activeBalloons)
                p.CloseBalloon();
            activeBalloons.Clear();
        }

        public void onEnterpriseChanged(KeyValuePair<string, string> enterprise)
        {
            // Only the value (the display name) is kept.
            EnterpriseName = enterprise.Value;
        }

        /// <summary>
        /// PhoneState.PhoneStatus is null for an unknown or unregistered phone (NotRegistered),
        /// true for a phone in a call (Busy, the state SearchPage allows a transfer in) and false
        /// for an idle one (Available); a ringing phone shows as Ringing.
        /// </summary>
        public ExtendedPhoneStatusType getExtendedPhoneStatusByPhoneState(PhoneState ps)
        {
            ExtendedPhoneStatusType status = ExtendedPhoneStatusType.NotRegistered;
            if (ps.PhoneStatus.HasValue)
            {
                // Ringing is tested first and wins over busy. For example PhoneStatus=true with
                // IsRinging gives Ringing, not Busy.
                status = ps.IsRinging ? ExtendedPhoneStatusType.Ringing : ps.PhoneStatus.Value ? ExtendedPhoneStatusType.Busy : ExtendedPhoneStatusType.Available;
            }
            return status;
        }
        public void onPhonesChanged(List<string> removed, List<string> added)
        {
            // Removals run first, so a puid in both lists is rebuilt instead of Add throwing.
            foreach (string removePuid in removed)
            {
                RemoveFromEnterprisePhones(removePuid);
            }
            foreach (string addPuid in added)
            {
                ExtendedPhoneStatusType status = getExtendedPhoneStatusByPhoneState(
                    notificationManager.Phones[addPuid]);
                string did = notificationManager.Phones[addPuid].Did;
                string ext = notificationManager.Phones[addPuid].Ext;
                AddToEnterprisePhones(addPuid, status, did, ext);
            }
            // Refreshes run now only outside a dirty batch; onAfterEnterpriseEvent covers the
            // batched case.
            if (notificationManager != null && !notificationManager.DirtyEnterpriseEvent)
            {
                if (SearchView.Visibility == System.Windows.Visibility.Visible)
                    UpdateSearchWindowCollection();
                PopulateEnterpriseStatus();
            }
        }

        private void PopulateConfigurationChanged()
        {
            try
            {
                // Flags only that settings changed; no values are sent.
                ProtoNotification.Builder ourNtfyBld = ProtoNotification.CreateBuilder();
                ourNtfyBld.SetSettingChanged(true);
                server.SendNotificationToAll(ourNtfyBld.Build());
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Exception populating configuration changes");
            }
        }
        private void PopulatePhoneStatus(string puid)
        {
            try
            {
                ProtoNotification.Builder ourNtfyBld = ProtoNotification.CreateBuilder();
                ourNtfyBld.SetActionUpdatePhoneStatus(true);
                // Sends only the primary phone of that puid. A missing puid throws KeyNotFound,
                // which the catch logs.
                PhoneWrapper phone = enterprisePhones[puid].Key.First.Value.Contact.FirstPhone;
                ourNtfyBld.AddPhones(
                    ProtoPhoneWrapper.CreateBuilder()
                        .SetNumber(phone.Number)
                        .SetExt(phone.Ext)
                        .SetPhonetype((uint)phone.Type)
                        .SetStatus((uint)phone.PhoneStatus));
                server.SendNotificationToAll(ourNtfyBld.Build());
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Exception populating phone status");
            }
        }

        /// <summary>
        /// Like PopulateEnterpriseStatus() but to one client only.
        /// </summary>
        private void PopulateEnterpriseStatus(string clientKey)
        {
            try
            {
                ProtoNotification.Builder ourNtfyBld = CreateEnterpriseStatusNtfy();
                server.SendNotification(clientKey, ourNtfyBld.Build());
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Exception populating enterprise status to " + clientKey);
            }
        }

        private void PopulateEnterpriseStatusEmpty()
        {
            try
            {
                // An enterprise group with no contacts, with id and name both EnterpriseName, so
                // clients replace the group with an empty one.
                ProtoNotification.Builder ourNtfyBld = ProtoNotification.CreateBuilder();
                ourNtfyBld.SetActionReplaceGroup(true);                
                var grp = ProtoGroupWrapper.CreateBuilder();
                grp.SetUniqueid(EnterpriseName);
                grp.SetName(EnterpriseName);
                
                ourNtfyBld.AddGroups(grp);
                server.SendNotificationToAll(ourNtfyBld.Build());
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Exception populating enterprise status");
            }
        }
        
        private void PopulateEnterpriseStatus()
        {
            try
            {
                ProtoNotification.Builder ourNtfyBld = CreateEnterpriseStatusNtfy();
                server.SendNotificationToAll(ourNtfyBld.Build());
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Exception populating enterprise status");
            }
        }

        private void AllContactsFound(string key, List<ContactWrapper> contacts)
        {
            try
            {
                ProtoNotification.Builder ourNtfyBld = CreateContactCacheStatusNtfy(contacts);
                // A null key means broadcast, a non-null one a single client (see
                // OnServerClientConnected).
                if (key == null) server.SendNotificationToAll(ourNtfyBld.Build());
                else server.SendNotification(key, ourNtfyBld.Build());
            }
            catch (Exception exc)
            {
                logger.Warn(exc, "Exception populating contacts changes");
            }
        }

        /// <summary>
        /// One group for the enterprise and one contact per puid, carrying only its primary phone,
        /// in the map's puid order. Puids with empty lists are skipped.
        /// </summary>
        private ProtoNotification.Builder CreateEnterpriseStatusNtfy()
        {
            ProtoNotification.Builder ourNtfyBld = ProtoNotification.CreateBuilder();
            ourNtfyBld.SetActionReplaceGroup(true);
            var grp = ProtoGroupWrapper.CreateBuilder();
            grp.SetUniqueid(EnterpriseName);
            grp.SetName(EnterpriseName);
            foreach (KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType> phones in enterprisePhones.Values)
            {
                if (phones.Key.Count > 0)
                {
                    ContactWrapper contact = phones.Key.First.Value.Contact;
                    PhoneWrapper phone = contact.FirstPhone;
                    grp.AddContacts(                       
                        ProtoContactWrapper.CreateBuilder()
                            .SetUniqueid(contact.Id)
                            .SetIsOutlookContact(contact.IsOutlookContact)
                            .SetLyncAddress(contact.LyncAddress)
                            .SetName(contact.Name)
                            .AddPhones(
                                ProtoPhoneWrapper.CreateBuilder()
                                    .SetNumber(phone.Number)
                                    .SetExt(phone.Ext)
                                    .SetPhonetype((uint)phone.Type)
                                    .SetStatus((uint)phone.PhoneStatus)));
                }
            }
            ourNtfyBld.AddGroups(grp);
            return ourNtfyBld;
        }

        /// <summary>
        /// Groups form from consecutive runs of the same GroupName. Input ordered A,A,B,A gives
        /// three groups A,B,A, the last reusing A's id. An empty list gives a ReplaceGroup with no
        /// groups.
        /// </summary>
        private ProtoNotification.Builder CreateContactCacheStatusNtfy(List<ContactWrapper> contacts)
        {
            ProtoNotification.Builder ourNtfyBld = ProtoNotification.CreateBuilder();
            ourNtfyBld.SetActionReplaceGroup(true);
            ProtoGroupWrapper.Builder grp = null;
            
            foreach (ContactWrapper contact in contacts)
            {
                if (grp == null || !contact.GroupName.Equals(grp.Name))
                {
                    if (grp != null)
                    {
                        ourNtfyBld.AddGroups(grp);
                    }
                    grp = ProtoGroupWrapper.CreateBuilder();
                    grp.SetUniqueid(contact.GroupName);
                    grp.SetName(contact.GroupName);
                }
                ProtoContactWrapper.Builder cont = ProtoContactWrapper.CreateBuilder();
                cont.SetUniqueid(contact.Id);
                cont.SetIsOutlookContact(contact.IsOutlookContact);
                cont.SetLyncAddress(contact.LyncAddress);
                cont.SetName(contact.Name);
                foreach (PhoneWrapper phone in contact.Phones.Values)
                {
                    cont.AddPhones(
                            ProtoPhoneWrapper.CreateBuilder()
                                .SetNumber(phone.Number)
                                .SetExt(phone.Ext)
                                .SetPhonetype((uint)phone.Type)
                                .SetStatus((uint)phone.PhoneStatus));
                }
                grp.AddContacts(cont);
            }
            if (grp != null)
            {
                ourNtfyBld.AddGroups(grp);
            }
            return ourNtfyBld;
        }

        private void ChangeStatusInEnterprisePhones(string puid, ExtendedPhoneStatusType newStatus)
        {
            // A missing puid throws KeyNotFound, so callers test ContainsKey first.
            KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType> phones = enterprisePhones[puid];
            ExtendedPhoneStatusType oldStatus = phones.Value;
            // KeyValuePair cannot be changed, so the entry is removed and re-added with the same
            // list and the new status.
            enterprisePhones.Remove(puid);
            enterprisePhones.Add(puid, new KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType>(phones.Key, newStatus));
            foreach (PhoneWrapper p in phones.Key)
            {
                // Available clears the extension (PhoneWrapper), which tiles and pickup still need.
                string ext = p.Ext;
                p.ExtendedPhoneStatus = newStatus;
                p.Ext = ext;
            }
            if (notificationManager != null && !notificationManager.DirtyEnterpriseEvent)
            {
                PopulatePhoneStatus(puid);
                // The search refreshes only when a phone enters or leaves Busy. Available to
                // Ringing does not refresh, Ringing to Busy does.
                if ((oldStatus == ExtendedPhoneStatusType.Busy) ^ (newStatus == ExtendedPhoneStatusType.Busy))
                    UpdateSearchWindowCollection(); //Can Call to this puid
            }
        }

        private void SetDialPhone(string puid)
        {
            // The manager is rebuilt only if the IP, dial credentials, model or puid differ from
            // the current one. A repeat status event with the same values keeps it.
            if (phoneManager == null
                || notificationManager.Phones[puid].Registration.privateIp != phoneManager.PrivateIP
                || notificationManager.Phones[puid].Data.dialData.username != phoneManager.UserName
                || notificationManager.Phones[puid].Data.dialData.password != phoneManager.Password
                || notificationManager.Phones[puid].Data.model != phoneManager.Model
                || puid != phoneManager.Puid)
            {
                if (phoneManager != null)
                {
                    phoneManager.OnOperationResponse -= onOperationResponse;
                    phoneManager.OnPlacingCall -= onPlacingCall;
                    phoneManager.Dispose();
                    phoneManager = null;
                }
                try
                {
                    // If construction throws, the error is logged and phoneManager stays null, so
                    // calls report "not registered" until the next status event.
                    phoneManager = new PhoneManager(SynchronizationContext.Current,
                        notificationManager.Phones[puid].Registration.privateIp,
                            notificationManager.Phones[puid].Data.dialData.username,
                            notificationManager.Phones[puid].Data.dialData.password,
                        notificationManager.Phones[puid].Data.model,
                        puid);
                    phoneManager.OnPlacingCall += onPlacingCall;
                    phoneManager.OnOperationResponse += onOperationResponse;
                }
                catch (Exception e)
                {
                    logger.Error(e, "Cannot create PhoneManager");
                }
            }
        }

        public void onPhoneRegistrationChanged(string puid)
        {
            // Registration changes get the same handling as status changes.
            onPhoneStatusChanged(puid);
        }

        public void OnPhoneCallsChanged(string puid)
        {
            int ringPhones = 0;
            // The own DID and extension let calls coming from this user's phone be ignored below.
            string phone_num = (phoneManager != null) ? notificationManager.Phones[phoneManager.Puid].Did : "";
            string phone_ext = (phoneManager != null) ? notificationManager.Phones[phoneManager.Puid].Ext : "";
            var ringingCalls = new Collection<CallToPhone>();

            foreach (var ntfyPhone in notificationManager.Phones.Values)
            {
                // Only monitored phones other than the user's own count.
                if (!ntfyPhone.SelfPhone && contactCache.MonitoredPhones.Contains(ntfyPhone.Data.puid))
                {
                    foreach (var call in ntfyPhone.Calls)
                    {
                        // Only the first qualifying ringing call per phone is taken, so ringPhones
                        // counts phones, not calls.
                        if (call.ringing && !phone_num.Equals(call.RemotePartyNumber) && !phone_ext.Equals(call.RemotePartyNumber))
                        {
                            ringPhones++;
                            ringingCalls.Add(new CallToPhone(ntfyPhone.Data, call));
                            break;
                        }
                    }
                }
            }

            // Snapshot, because CallsList is changed below.
            var oldCallsList = new Collection<CallToPhone>(monitoringPad.MonitoringPage.CallsList);
            // New calls are ringing calls neither on the pad nor in the user-dismissed
            // DeletedCallsList.
            var newCalls = SubtractCTPCollection(SubtractCTPCollection(ringingCalls, oldCallsList), monitoringPad.MonitoringPage.DeletedCallsList);
            var finishedCalls = SubtractCTPCollection(oldCallsList, ringingCalls);
            // Dismissed calls that stopped ringing leave DeletedCallsList, so a later ring with
            // the same puid and gid shows again. Example: call (p1,g1) dismissed while ringing
            // stays suppressed; once it stops, it is forgotten.
            var canceledCalls = SubtractCTPCollection(monitoringPad.MonitoringPage.DeletedCallsList, ringingCalls);

            foreach (var finished in finishedCalls)
            {
                finished.Ringing = false;
                monitoringPad.MonitoringPage.HideCTP(finished);                
            }

            foreach (var canceled in canceledCalls)
            {
                canceled.Ringing = false;
                monitoringPad.MonitoringPage.DeletedCallsList.Remove(canceled);
            }

            foreach (var nc in newCalls)
            {
                monitoringPad.MonitoringPage.CallsList.Add(nc);
            }

            SearchView.RingingPhones = ringPhones;

            // The sound and the pad appear only for new calls. Calls already shown or dismissed
            // stay silent.
            if (newCalls.Count > 0)
            {
                if (SettingsContainer.GetSettingBool(SettingType.EnableSounds) && SettingsContainer.GetSettingBool(SettingType.EnableSoundAlertForMonitoring))
                {
                    SoundPlayer player = new SoundPlayer(CSPhoneControls.Properties.Resources.ResourceManager.GetStream("ringing_pickup"));
                    player.Play();
                }
                ShowMonitoringPad();
            }
        }

        /// <summary>
        /// Items of plus with no item in minus matching on both puid and gid, kept in plus's order.
        /// </summary>
        private static Collection<CallToPhone> SubtractCTPCollection(Collection<CallToPhone> plus, Collection<CallToPhone> minus)
        {
            var difference = new Collection<CallToPhone>();
            foreach (var p in plus)
            {
                bool found = false;
                foreach (var m in minus)
                {
                    if (p.puid.Equals(m.puid) && p.gid.Equals(m.gid)) found = true;                    
                }

                if (!found)
                    difference.Add(p);
            }
            return difference;
        }

        public void onPhoneStatusChanged(string puid)
        {
            if (enterprisePhones.ContainsKey(puid))
            {
                ExtendedPhoneStatusType status = getExtendedPhoneStatusByPhoneState(
                    notificationManager.Phones[puid]);
                KeyValuePair<LinkedList<PhoneWrapper>, ExtendedPhoneStatusType> phones = enterprisePhones[puid];
                ExtendedPhoneStatusType oldStatus = phones.Value;
                ChangeStatusInEnterprisePhones(puid, status);                
                // Sorting is tied to the same Busy edge as the search refresh and is skipped
                // during a dirty batch.
                if ((status == ExtendedPhoneStatusType.Busy ^ oldStatus == ExtendedPhoneStatusType.Busy) && !notificationManager.DirtyEnterpriseEvent) //Can call to enterprise contact
                {
                    SearchView.SortEnterpriseCollection();  
                }
            }

            // The own phone is recognised by a DID equal to the login DID.
            if (notificationManager.Phones[puid].Data.did.Equals(notificationManager.LoginDID))
            {
                UpdateLoginNameStatus(puid);
                // A registered phone with a private IP gets a phone manager. Otherwise the manager
                // and every balloon are dropped.
                if (notificationManager.Phones[puid].Registration.registered && notificationManager.Phones[puid].Registration.privateIp != null)
                {
                    SetDialPhone(puid);
                }
                else if (phoneManager != null)
                {
                    phoneManager.OnOperationResponse -= onOperationResponse;
                    phoneManager.OnPlacingCall -= onPlacingCall;
                    phoneManager.Dispose();
                    phoneManager = null;
                    ClearActiveCalls();
                }
                // Once the own phone is idle, all call balloons close.
                if (!notificationManager.Phones[puid].Status.busy)
                    ClearActiveCalls();
            }
        }
        private void UpdateLoginNameStatus(string puid)
        {
            SearchView.LoginName = notificationManager.Phones[puid].FullName;
            // Shown as "display DID, extension".
            SearchView.LoginNumber = PhoneManager.DisplayPhoneNoException(notificationManager.Phones[puid].Did) + ", " + notificationManager.Phones[puid].Ext;
            ExtendedPhoneStatusType status = getExtendedPhoneStatusByPhoneState(
                notificationManager.Phones[puid]);
            SearchView.LoginStatus = status;
        }

        private void UpdatePopupBalloon(NewCallEvent call, ContactWrapper contact)
        {
            CallPopupBalloon balloon = null;
            if (contact != null)
            {
                string displayNumber = PhoneManager.DisplayPhoneNoException(call.RemotePartyNumber);
                foreach (CallPopupBalloon b in activeBalloons)
                {
                    // A balloon matches on call direction and the display-formatted number, and
                    // the first match is taken.
                    if (call.IncomingCall == b.EventCall.IncomingCall && displayNumber == PhoneManager.DisplayPhoneNoException(b.EventCall.RemotePartyNumber))
                    {
                        balloon = b;
                        balloon.Contact = contact;
                        if (contact.IsOutlookContact)
                        {
                            foreach (PhoneWrapper w in contact.Phones.Values)
                            {
                                if (PhoneManager.DisplayPhoneNoException(w.NormalizedNumber) == displayNumber)
                                {
                                    balloon.PhoneType = w.Type.ToString();
                                }
                            }
                        }
                        // Incoming calls always take the contact's name. Outgoing calls keep the
                        // name they already show unless it is blank.
                        if (call.IncomingCall || String.IsNullOrWhiteSpace(balloon.RemoteName))
                        {
                            balloon.RemoteName = contact.Name;
                        }
                        // Each resolved call is recorded once as a recent, under the name the
                        // balloon ends up with.
                        SearchView.AddRecentCall(balloon.RemoteName, call.RemotePartyNumber, DateTime.Now, call.IncomingCall);
                        contactCache.UpdateRecents();
                        break;
                    }
                }
            }
            // With no balloon for the call (alerts off, or it closed), the call is recorded here, under
            // the name a balloon would take, or the name the event reported when no contact was found.
            if (balloon == null)
            {
                SearchView.AddRecentCall(contact != null && (call.IncomingCall || String.IsNullOrWhiteSpace(call.RemotePartyName)) ? contact.Name : call.RemotePartyName,
                    call.RemotePartyNumber, DateTime.Now, call.IncomingCall);
            }
            contactCache.UpdateRecents();
        }

        public void onPhoneLastCallChanged(string puid)
        {
            NewCallEvent call = notificationManager.Phones[puid].LastCall;
            // Numbers that normalise are shown in display format, others as received.
            string normalized = PhoneManager.NormalizePhoneNoException(call.RemotePartyNumber);
            call.RemotePartyNumber = String.IsNullOrWhiteSpace(normalized) ? call.RemotePartyNumber : PhoneManager.DisplayPhoneNoException(normalized);
            CallPopupBalloon balloon = null;
            // No break, so the last matching balloon wins.
            foreach (CallPopupBalloon b in activeBalloons) 
            {
                if (call.IncomingCall == b.EventCall.IncomingCall && PhoneManager.DisplayPhoneNoException(call.RemotePartyNumber) == PhoneManager.DisplayPhoneNoException(b.EventCall.RemotePartyNumber))
                {
                    balloon = b;
                }
            }
            if (balloon == null)
            {
                // An unseen call gets a balloon at once and a lookup. Lookup results then reach
                // UpdatePopupBalloon, which records the recent call.
                ShowPopupBalloon(call, null);
                ResolveCallNumber(call);
            }
            else
            {
                // A known call only gains a missing name before the lookup reruns against its
                // existing event.
                if(String.IsNullOrWhiteSpace(balloon.EventCall.RemotePartyName) && !String.IsNullOrWhiteSpace(call.RemotePartyName))
                {
                    balloon.EventCall.RemotePartyName = call.RemotePartyName;
                }
                ResolveCallNumber(balloon.EventCall);
            }
        }

        private void ResolveCallNumber(NewCallEvent call)
        {
            List<ContactWrapper> enterpriseContacts = GetEnterpriseContacts(call.RemotePartyNumber);
            // Digits only. For example "+1 (555) 010-0199" becomes "15550100199", and a number
            // with no digits becomes the " " marker that ContactsFound treats as no match.
            string digits = Regex.Replace(call.RemotePartyNumber, "[^0-9]+", "");
            if (string.IsNullOrWhiteSpace(digits)) digits = " ";
            contactCache.FindContacts(digits, enterpriseContacts, call);
        }

        private void ShowPopupBalloonWithVoiceMail(string text)
        {
            CallPopupBalloon balloon = new CallPopupBalloon();
            balloon.ShowRenvaBex += new Action(() =>
            {
                OpenApp_Click(null, null);
            });
            balloon.ShowVoicemail += new Action(() =>
            {
                VoicemailClick();
            });
            balloon.IsVoicemail = true;
            balloon.VoicemailText = text;
            // An empty event so the balloon-matching code has something to compare against.
            balloon.EventCall = new NewCallEvent();
            // The sound follows EnableSounds even when alerts are off and no balloon is shown.
            if (SettingsContainer.GetSettingBool(SettingType.EnableSounds))
            {
                SoundPlayer player = new SoundPlayer(CSPhoneControls.Properties.Resources.ResourceManager.GetStream("mail"));
                player.Play();
            }
            if (SettingsContainer.GetSettingBool(SettingType.EnableAlerts))
            {
                activeBalloons.Add(balloon);
                NotifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, SettingsContainer.GetSettingInt(SettingType.NotificationTimeout));
            }
        }

        private void ShowPopupBalloon(NewCallEvent call, ContactWrapper contact)
        {
            CallPopupBalloon balloon = new CallPopupBalloon();
            balloon.ShowRenvaBex += new Action(() => { OpenApp_Click(null, null); });
            balloon.Incoming = call.IncomingCall;
            balloon.ExternalIncoming = call.IncomingCall && !call.internalCall;
            balloon.ShowOutlookClick += new Action<ContactWrapper>(ShowOutlookContact);
            balloon.EventCall = call;
            balloon.ScreenPopClick += new Action<NewCallEvent>(StartScreenPopup);

            string displayNumber = PhoneManager.DisplayPhoneNoException(call.RemotePartyNumber);
            if (contact != null)
            {
                balloon.Contact = contact;
                if (contact.IsOutlookContact)
                {
                    foreach (PhoneWrapper w in contact.Phones.Values)
                    {
                        if (PhoneManager.DisplayPhoneNoException(w.NormalizedNumber) == displayNumber)
                        {
                            balloon.PhoneType = w.Type.ToString();
                        }
                    }
                }
            }
            // Answer/Release are wired for incoming calls, but only the first call balloon can use
            // them. With any other call balloon active, CanOperate becomes false. Voicemail
            // balloons do not count, so one voicemail balloon plus this call still gives true.
            if (call.IncomingCall)
            {
                balloon.CanOperate = true;
                balloon.AnswerClick += new Action(AnswerClick);
                balloon.ReleaseClick += new Action(ReleaseClick);
                int callBalloons = 0;
                foreach (var bln in activeBalloons)
                {
                    callBalloons += bln.IsVoicemail ? 0 : 1;
                }
                balloon.CanOperate = callBalloons == 0;
                if (SettingsContainer.GetSettingBool(SettingType.EnableSounds))
                {
                    SoundPlayer player = new SoundPlayer(CSPhoneControls.Properties.Resources.ResourceManager.GetStream("call"));
                    player.Play();
                }//Automatic Screen Pop-ups should only occur on inbound calls from external parties. It should not apply to calls from an extension or inbound calls forwarded to a user from another extension.
                if (SettingsContainer.GetSettingBool(SettingType.AutoScreenPop) && !call.internalCall)
                {
                    StartScreenPopup(call);
                }
            }
            // The event's name is shown at first; UpdatePopupBalloon may replace it after the
            // lookup.
            balloon.RemoteName = call.RemotePartyName;
            string normalized = PhoneManager.NormalizePhoneNoException(call.RemotePartyNumber);
            balloon.RemoteNumber = String.IsNullOrWhiteSpace(normalized) ? call.RemotePartyNumber : PhoneManager.DisplayPhoneNoException(normalized);
            // Without alerts no balloon is kept, so UpdatePopupBalloon records the call under the
            // event's own name.
            if (SettingsContainer.GetSettingBool(SettingType.EnableAlerts))
            {
                activeBalloons.Add(balloon);
                NotifyIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, SettingsContainer.GetSettingInt(SettingType.NotificationTimeout));
            }
        }

        /// <summary>
        /// Fills the three placeholders and opens the URL only if it matches
        /// ScreenPopURLTestPattern. A mismatch throws into the catch, so it is logged and reported
        /// like a launch failure. A null name or group removes its placeholder, since
        /// String.Replace treats null as empty.
        /// </summary>
        public void StartScreenPopup(NewCallEvent call)
        {
            string url = SettingsContainer.GetSetting(SettingType.ScreenPopURL);
            if (!string.IsNullOrWhiteSpace(url))
            {
                // The number is normalised before it replaces %callers_number%.
                url = url.Replace("%callers_number%", PhoneManager.NormalizePhoneNoException(call.RemotePartyNumber));
                url = url.Replace("%callers_name%", call.RemotePartyName);
                url = url.Replace("%group_name%", call.GroupName);
                try
                {
                    if (Regex.IsMatch(url, SettingsContainer.GetSetting(SettingType.ScreenPopURLTestPattern)))
                        Process.Start(url);
                    else
                        throw new Exception();
                }
                catch (Exception e)
                {
                    logger.Warn("Cannot open ScreenPop url <" + url + ">: " + e.Message);
                    ShowMessage("Cannot open a web page: " + url + "\nURL of third party web based contact service is incorrect.");
                }
            }
        }

        private void ReleaseClick()
        {
            if (phoneManager != null) phoneManager.Hangup();
        }

        private void AnswerClick()
        {
            if (phoneManager != null) phoneManager.Answer();
        }

        public void onPhoneMwiChanged(string puid)
        {
            string newMsg = "";
            // Counts are compared with the previous values, so only an increase shows a balloon.
            // An urgent increase overrides the plain message. Example: unread 2→3 and urgent 0→1
            // gives "New Urgent Voicemail".
            if (SearchView.NewVoicemail < notificationManager.Phones[puid].Mwi.unreadVms)
                newMsg = "New Voicemail";
            if (SearchView.NewUrgentVoicemail < notificationManager.Phones[puid].Mwi.unreadUrgentVms)
                newMsg = "New Urgent Voicemail";
            // Counts are stored even when they fall, so the next comparison starts from them.
            SearchView.NewVoicemail = notificationManager.Phones[puid].Mwi.unreadVms;
            SearchView.NewUrgentVoicemail = notificationManager.Phones[puid].Mwi.unreadUrgentVms;
            if (!string.IsNullOrWhiteSpace(newMsg))
            {
                ShowPopupBalloonWithVoiceMail(newMsg);
            }
        }

        #endregion

        #region Window Management
        #region Close/Open
        private void Window_Closed(object sender, EventArgs e)
        {
            logger.Debug("Finalizing tray application...");
            // Timers stop first so no tick touches objects disposed below.
            AutoUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            checkConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            dialPad.Close();
            dropPad.Close();
            monitoringPad.Close();
            foreach (var hk in hotKeys.Values)
            {
                try
                {
                    hk.Unregister();
                }
                catch (Exception) { }
            }
            // Handlers are detached from each object before it is disposed.
            server.OnBind -= OnServerBind;
            server.OnReceive -= OnServerReceive;
            server.OnClientConnected -= OnServerClientConnected;
            server.OnReceiveNotification -= OnServerReceiveNotification;
            server.Dispose();
            notificationManager.OnSettingsChanged -= onSettingsChanged;
            notificationManager.OnStateChanged -= onStateChanged;
            notificationManager.OnEnterpriseChanged -= onEnterpriseChanged;
            notificationManager.OnPhonesChanged -= onPhonesChanged;
            notificationManager.OnPhoneStatusChanged -= onPhoneStatusChanged;
            notificationManager.OnPhoneRegistrationChanged -= onPhoneRegistrationChanged;
            notificationManager.OnPhoneLastCallChanged -= onPhoneLastCallChanged;
            notificationManager.OnPhoneMwiChanged -= onPhoneMwiChanged;
            notificationManager.Dispose();
            if (phoneManager != null)
            {
                phoneManager.OnOperationResponse -= onOperationResponse;
                phoneManager.OnPlacingCall -= onPlacingCall;
                phoneManager.Dispose();
                phoneManager = null;
            }
            contactCache.OnUpdated -= ContactCacheUpdated;
            contactCache.OnContactsFound -= ContactsFound;
            contactCache.OnAllContactsFound -= AllContactsFound;
            contactCache.Dispose();
            // Logs how many stored favourites never matched a contact.
            if (SearchView.MaxFavoritesLoaded > SearchView.MaxFavoritesMatched)
            {
                logger.Warn("There was {0} favorites records of {1} that we were unable to match against existing contacts",
                            SearchView.MaxFavoritesLoaded - SearchView.MaxFavoritesMatched, SearchView.MaxFavoritesLoaded);
            }
            logger.Info("Tray application finalized");
            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs; it does not stop the process from ending.
            logger.Fatal(e.ExceptionObject as Exception, "Unhandled exception: sender = " + (sender == null ? "null" : sender.ToString()));
        }

        #endregion

        #region Activate/Inactivate
        private void Window_Activated(object sender, EventArgs e)
        {
            if (firstRun)
            {
                firstRun = false;
                bool setPosition = false;
                // Checks the stored size for the view currently showing.
                if (SearchView.TileView)
                {
                    if (WindowTileWidth == 0 && WindowTileHeight == 0) setPosition = true;
                } else {
                    if (WindowListWidth == 0 && WindowListHeight == 0) setPosition = true;
                }
                if (setPosition)
                {
                    System.Drawing.Rectangle screenBounds = Screen.PrimaryScreen.WorkingArea;
                    System.Drawing.Rectangle currDims = MoveWindowHelper.RealWindowDimsFromWPF(this);
                    // No stored size: dock at the top right of the primary working area at the
                    // current size.
                    SetNewWindowPosition(screenBounds.Right - currDims.Width, screenBounds.Y, currDims.Width, currDims.Height, screenBounds, currDims);                    
                } else
                {
                    SetNewWindowPosition(WindowLeft, WindowTop, SearchView.TileView ? WindowTileWidth : WindowListWidth, SearchView.TileView ? WindowTileHeight : WindowListHeight);
                    // Maximising is re-applied after the stored normal size is set, so IsMaximized
                    // remembers that size.
                    if (WindowMaximized) IsMaximized = true;
                }
            }
        }
        #endregion
        #endregion

        #region Window Events
        #region Show Messages
        private void ShowMessage(string message)
        {
            // The window is brought up first so the error window's owner is visible. The error
            // window is modeless.
            OpenApp_Click(null, null);
            Window window = new ErrorWindow() { Icon = Icon,
                ErrorPage = { Message = message }, Owner = this };
            window.Show();
        }

        private void ShowMessage(string message, string message2, string message3)
        {
            OpenApp_Click(null, null);
            Window window = new ErrorWindow() { Icon = Icon,
                ErrorPage = { Message = message, Message2 = message2, Message3 = message3 }, Owner = this };
            window.Show();
        }
        #endregion

        #region Common Settings
        private void UpdateEnableDisablePluginMenuStatus()
        {
            EnableDisablePlugin.Header = PluginManager.IsPluginEnabled ? "Disable Outlook Plug-in" : "Enable Outlook Plug-in";
        }

        public void EnablePlugin(object sender, EventArgs e)
        {
            if (sender is OptionsPage)
            {
                EnablePlugin();
                (sender as OptionsPage).CanDisablePlugin = PluginManager.IsPluginEnabled;
            }
        }

        public void EnablePlugin()
        {
            // Logging is forced on so the plug-in outcome is logged even when the user has logging
            // off.
            LogManager.EnableLogging();

            logger.Info("Tray application requested to enable Outlook plug-in...");

            // Success requires both a true return and the plug-in then reporting itself enabled.
            if (PluginManager.EnablePlugin() && PluginManager.IsPluginEnabled)
            {
                logger.Info("Outlook plug-in enabled");
                ShowMessage(PluginManager.messageEnableSuccess);
            } else {
                logger.Warn("Outlook plug-in was NOT enabled");
                ShowMessage(PluginManager.messageEnableFailure);
            }

            LogManager.Flush();
            // Undoes the EnableLogging above: NLog counts the calls, so this restores the previous state.
            LogManager.DisableLogging();
            UpdateEnableDisablePluginMenuStatus();
        }

        public void DisablePlugin(object sender, EventArgs e)
        {
            if (sender is OptionsPage)
            {
                DisablePlugin();
                (sender as OptionsPage).CanDisablePlugin = PluginManager.IsPluginEnabled;
            }
        }

        public void DisablePlugin()
        {
            LogManager.EnableLogging();

            logger.Info("Tray application requested to disable Outlook plug-in...");

            if (PluginManager.DisablePlugin() && !PluginManager.IsPluginEnabled)
            {
                logger.Info("Outlook plug-in disabled");
                ShowMessage(PluginManager.messageDisableSuccess);
            }
            else
            {
                logger.Warn("Outlook plug-in was NOT disabled");
                ShowMessage(PluginManager.messageDisableFailure);
            }

            LogManager.Flush();
            // Undoes the EnableLogging above: NLog counts the calls, so this restores the previous state.
            LogManager.DisableLogging();

            UpdateEnableDisablePluginMenuStatus();
        }

        /// <summary>
        /// Toggles based on the current state.
        /// </summary>
        private void EnableDisableApp_Click(object sender, RoutedEventArgs e)
        {
            if (PluginManager.IsPluginEnabled)
            {
                DisablePlugin();
            }
            else
            {
                EnablePlugin();
            }
        }

        #endregion

        #region Outlook Contact Management

        private void ShowOutlookContact(ContactWrapper contact)
        {
            try
            {
                // Asks every client to show the card for this contact Id.
                server.SendNotificationToAll(new ProtoNotification.Builder().SetShowContactCard(true).SetEntryID(contact.Id).Build());                 
            }
            catch (Exception e)
            {
                logger.Error(e, "Unexpected error");
            }
        }

        #endregion

        #region Tile View
        private void TileSelectedChanged()
        {
            // Rebuilds the cache's filtered puid list from the view's flags.
            List<string> FilteredPhones = new List<String>();
            foreach (ContactWrapper wrapper in SearchView.EnterpriseContactList)
            {
                if (wrapper.IsFiltered)
                    FilteredPhones.Add(wrapper.FirstPhone.Puid);
            }
            contactCache.SetFilteredPhones(FilteredPhones);
        }

        #endregion
        #region Dialpad Management
        private void ShowDialPad(string number) {
            // A null number does nothing. An empty one shows a blank pad without a message. A
            // non-empty one while not Active shows the pad and a not-logged-in message.
            if (number != null) {
                dialPad.Hide();
                dialPad.DialPadPage.PhoneNumber = number;
                dialPad.Show();
                dialPad.Activate();
            }
            if (!String.IsNullOrWhiteSpace(number) && LoginState != LoginStateType.Active)
                ShowMessage("Can not dial number: " + number + "\n" + WindowTitle + " is not logged in.");
        }
        private void ShowDialPad()
        {
            ShowDialPad("");
        }
        #endregion

        #region Parked calls Management
        private void ShowMonitoringPad()
        {
            monitoringPad.Hide();            
            // Shown first: ActualWidth is known only once the pad has been laid out.
            monitoringPad.Show();
            // Placed at the top-right corner of the primary screen's working area.
            monitoringPad.Left = Screen.PrimaryScreen.WorkingArea.Right - monitoringPad.ActualWidth;
            monitoringPad.Top = Screen.PrimaryScreen.WorkingArea.Top;            
        }
        #endregion

        #region DropPad management

        #region Vars
        /// <summary>
        /// Carries the drop target from ShowDropPad to PlaceCallFromDropPage.
        /// </summary>
        public TextDroppedTo DroppedTo
        {
            get;
            set;
        }
        public Boolean AutoDial
        {
            get;
            set;
        }
        #endregion
        #region ShowDropPad Functions
        private void ShowDropPadFromDialPad(string text, Boolean autodial)
        {
            ShowDropPad(text, TextDroppedTo.TextDroppedTo_DialPad, autodial);
        }
        private void ShowDropPadFromSearch(string text)
        {
            ShowDropPad(text, TextDroppedTo.TextDroppedTo_Search, true);
        }
        private void ShowDropPad(string text, TextDroppedTo droppedTo, Boolean autodial)
        {
            DroppedTo = droppedTo;
            AutoDial = autodial;
            logger.Debug("Show Drop Pad from " + droppedTo.ToString() + " with text: " + text);
            // Owned by the main window, then re-shown with the new text and focused.
            dropPad.Owner = this;
            dropPad.Hide();            
            dropPad.DropPage.SetText(text);
            dropPad.Show();
            dropPad.Activate();
        }
        #endregion

        private void PlaceCallFromDropPage(string number)
        {
            // None changes no field; the number is still dialled if AutoDial is set.
            switch (DroppedTo)
            {
                case TextDroppedTo.TextDroppedTo_DialPad:
                    dialPad.DialPadPage.PhoneNumber = number;
                    break;
                case TextDroppedTo.TextDroppedTo_Search:
                    SearchView.SearchField = number;
                    break;
            }
            if (AutoDial)
                PlaceCall(number);
        }
        #endregion

        private void AddNewContact()
        {
            AddNewContact("");
        }
        private void AddNewContact(string number)
        {
            var wnd = new AddEditContactWindow();

            wnd.Owner = this;
            wnd.AddEditContactPage.PhoneNumber = number;
            if (true == wnd.ShowDialog())
            {
                // Each new contact gets "MyContact_" plus a fresh Guid as its Id.
                ContactWrapper contact = new ContactWrapper(wnd.AddEditContactPage.ContactName.Trim(), "My Contacts", "MyContact_" + Guid.NewGuid()) { IsMyContact = true };
                PhoneWrapper phone = new PhoneWrapper(contact, PhoneType.Business, wnd.AddEditContactPage.PhoneNumber.Trim());
                LocalStorage.AddMyContact(contact);
                contactCache.UpdateMyContacts();
                UpdateSearchWindowCollection();
            }
        }

        private void EditContact(ContactWrapper oldContact)
        {
            var wnd = new AddEditContactWindow();

            wnd.Owner = this;
            wnd.AddEditContactPage.HeaderCaption = "Edit Contact";
            wnd.AddEditContactPage.ContactName = oldContact.Name;
            wnd.AddEditContactPage.PhoneNumber = (oldContact.FirstPhone == null) ? "" : oldContact.FirstPhone.Number;
            if (true == wnd.ShowDialog())
            {
                // The old Id is kept so favourites stay linked to the edited contact.
                ContactWrapper contact = new ContactWrapper(wnd.AddEditContactPage.ContactName.Trim(), "My Contacts", oldContact.Id) { IsMyContact = true };
                PhoneWrapper phone = new PhoneWrapper(contact, PhoneType.Business, wnd.AddEditContactPage.PhoneNumber.Trim());
                // Removed through a wrapper not flagged IsMyContact, so the favourite row of the
                // same Id is kept.
                LocalStorage.RemoveMyContact(new ContactWrapper(oldContact.Name, "My Contacts", oldContact.Id));
                LocalStorage.AddMyContact(contact);
                contactCache.UpdateMyContacts();
                UpdateSearchWindowCollection();
            }
        }

        private void RemoveContact(ContactWrapper contact)
        {
            // Cancel is the default button.
            if (MessageBoxResult.OK == MessageBox.Show(this, "Remove contact \"" + contact.Name + "\" ?", SettingsMain.Label["AppName"], MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, MessageBoxOptions.None))
            {
                // The Id is also removed from the view's and the cache's favourites.
                LocalStorage.RemoveMyContact(contact);
                SearchView.FavoriteIDs.Remove(contact.Id);
                contactCache.Favorites.Remove(contact.Id);
                contactCache.UpdateMyContacts();
                UpdateSearchWindowCollection();
            }
        }

        #region Sizing
        public bool IsMaximized
        {
            get { return _isMaximized; }
            set
            {
                if (value != _isMaximized)
                {
                    if (value)
                    {
                        // The normal geometry is saved before the window fills the working area of
                        // the screen it is on.
                        RememberPosition();
                        System.Drawing.Rectangle screenBounds = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
                        SetNewWindowPosition(screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height, screenBounds);
                    }
                    else
                    {
                        SetNewWindowPosition(WindowLeft, WindowTop, SearchView.TileView ? WindowTileWidth : WindowListWidth, SearchView.TileView ? WindowTileHeight : WindowListHeight);
                    }
                    _isMaximized = value;
                    // NoResize marks the maximised state; size_LocationChanged and
                    // size_SizeChanged snap the window back while it holds.
                    ResizeMode = value ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
                    OnPropertyChanged("IsMaximized");
                }
            }
        }

        private void BeforeTileViewChanged()
        {
            // Saves the size of the view being left.
            RememberPosition();
        }

        private void AfterTileViewChanged()
        {
            if (!IsMaximized)
            {
                if (SearchView.TileView)
                {
                    // Applies the new view's stored size, keeping the window stuck to the right or
                    // bottom edge. A zero size means none is stored and the window stays as it is.
                    if (WindowTileWidth != 0 && WindowTileHeight != 0)
                        SetNewWindowPositionSticked(WindowLeft, WindowTop, WindowTileWidth, WindowTileHeight);
                } else if (WindowListWidth != 0 && WindowListHeight != 0)
                    SetNewWindowPositionSticked(WindowLeft, WindowTop, WindowListWidth, WindowListHeight);
            }
        }

        private void mWindowUp_Click(object sender, RoutedEventArgs e)
        {
            IsMaximized = true;
        }

        private void mWindowDown_Click(object sender, RoutedEventArgs e)
        {
            IsMaximized = false;
        }

        private void mWindowMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnEndMoveWindow()
        {
        }

        private void SetNewWindowPosition(int newLeft, int newTop, int newWidth, int newHeight)
        {            
            // This overload picks the working area of the screen that contains the new rectangle.
            System.Drawing.Rectangle currDims = MoveWindowHelper.RealWindowDimsFromWPF(this);
            System.Drawing.Rectangle newDims = new System.Drawing.Rectangle(newLeft, newTop, newWidth, newHeight);
            System.Drawing.Rectangle screenBounds = Screen.FromRectangle(newDims).WorkingArea;
            SetNewWindowPositionInternal(currDims, newDims, screenBounds, false, false);
        }

        private void SetNewWindowPosition(int newLeft, int newTop, int newWidth, int newHeight, System.Drawing.Rectangle screenBounds)
        {
            // The caller supplies the screen bounds.
            System.Drawing.Rectangle currDims = MoveWindowHelper.RealWindowDimsFromWPF(this);
            System.Drawing.Rectangle newDims = new System.Drawing.Rectangle(newLeft, newTop, newWidth, newHeight);
            SetNewWindowPositionInternal(currDims, newDims, screenBounds, false, false);
        }

        private void SetNewWindowPosition(int newLeft, int newTop, int newWidth, int newHeight, System.Drawing.Rectangle screenBounds, System.Drawing.Rectangle currentDims)
        {
            // The caller also supplies the current dimensions, as on first activation.
            System.Drawing.Rectangle newDims = new System.Drawing.Rectangle(newLeft, newTop, newWidth, newHeight);            
            SetNewWindowPositionInternal(currentDims, newDims, screenBounds, false, false);
        }

        private void SetNewWindowPositionSticked(int newLeft, int newTop, int newWidth, int newHeight)
        {
            System.Drawing.Rectangle currDims = MoveWindowHelper.RealWindowDimsFromWPF(this);
            System.Drawing.Rectangle newDims = new System.Drawing.Rectangle(newLeft, newTop, newWidth, newHeight);
            System.Drawing.Rectangle screenBounds = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            // Touching the right edge counts as stuck only when the window does not also start at
            // the left edge, so a full-width window is excluded. The bottom edge follows the same
            // rule.
            bool wasStickedRight = (currDims.X != screenBounds.X && currDims.Right >= screenBounds.Right);
            bool wasStickedBottom = (currDims.Y != screenBounds.Y && currDims.Bottom >= screenBounds.Bottom);
            SetNewWindowPositionInternal(currDims, newDims, screenBounds, wasStickedRight, wasStickedBottom);
        }

        private void SetNewWindowPositionInternal(System.Drawing.Rectangle currentDims, System.Drawing.Rectangle newDims, System.Drawing.Rectangle screenBounds, bool wasStickedRight, bool wasStickedBottom)
        {
            #region Adjust horisontal position
            // On a 0..1920 screen, X=1800 width 400 ends at 2200 and moves to X=1520. Width 2000
            // would give X=-80, so X becomes 0 and width 1920.
            if (newDims.X < screenBounds.X) newDims.X = screenBounds.X;
            if (newDims.Right > screenBounds.Right) newDims.X = screenBounds.Right - newDims.Width;

            //protect against tricky resizes
            if (newDims.X < screenBounds.X) {
                newDims.X = screenBounds.X;
                newDims.Width = screenBounds.Width;
            }
            #endregion

            #region Adjust stickiness to right
            // Stuck right with width 300 on that screen gives X=1620.
            if (wasStickedRight && newDims.Width < screenBounds.Width) {
                newDims.X = screenBounds.Right - newDims.Width;
            }
            #endregion

            #region adjust vertical position
            if (newDims.Y < screenBounds.Y) newDims.Y = screenBounds.Y;
            if (newDims.Bottom > screenBounds.Bottom) newDims.Y = screenBounds.Bottom - newDims.Height;

            //protect against tricky resizes
            if (newDims.Y < screenBounds.Y) {
                newDims.Y = screenBounds.Y;
                newDims.Height = screenBounds.Height;
            }
            #endregion

            #region Adjust stickiness to bottom
            if (wasStickedBottom && newDims.Height < screenBounds.Height) {
                newDims.Y = screenBounds.Bottom - newDims.Height;
            }
            #endregion
            // The flag stays set during the move so the window's own size and location events are
            // ignored.
            _changingSizeNow = true;
            MoveWindowHelper.SetWindowPos(this, newDims, currentDims);
            _changingSizeNow = false;            
        }

        private void RememberPosition()
        {
            // Left/top are shared by both views; nothing but the maximised flag is updated while
            // maximised.
            WindowMaximized = IsMaximized;
            if (!WindowMaximized) {
                System.Drawing.Rectangle newDims = MoveWindowHelper.RealWindowDimsFromWPF(this);
                if (SearchView.TileView) {
                    WindowLeft = newDims.X; WindowTop = newDims.Y;
                    WindowTileWidth = newDims.Width; WindowTileHeight = newDims.Height;
                } else
                {
                    WindowLeft = newDims.X; WindowTop = newDims.Y;
                    WindowListWidth = newDims.Width; WindowListHeight = newDims.Height;
                }
            }
        }
        private void OnMoveWindow(Header header, System.Drawing.Point snappedPoint)
        {
            //move window 
            if (IsMaximized)
            {
                // Dragging a maximised window restores it centred under the mouse. For example
                // mouse X 1000 and list width 400 give left 800. The header then continues the
                // drag from the real position.
                WindowLeft = header.mouseLocation.X - (SearchView.TileView ? WindowTileWidth : WindowListWidth)/2;
                WindowTop = header.windowLocation.Y;
                IsMaximized = false;
                var realPosition = MoveWindowHelper.RealWindowDimsFromWPF(this);
                header.MoveWindowAtPosition(realPosition.Location);
            }
            else
            {
                System.Drawing.Rectangle newDims = MoveWindowHelper.RealWindowDimsFromWPF(this);
                // A normal drag goes through clamping to the working area.
                SetNewWindowPosition(snappedPoint.X, snappedPoint.Y, newDims.Width, newDims.Height);
            }
        }

        private void size_LocationChanged(object sender, EventArgs e)
        {
            // While maximised (NoResize), a move or resize from outside snaps the window back to
            // the full working area.
            if (!_changingSizeNow && ResizeMode == ResizeMode.NoResize)
            {
                System.Drawing.Rectangle screenBounds = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
                SetNewWindowPosition(screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height, screenBounds);
            }
        }

        private void size_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!_changingSizeNow && ResizeMode == ResizeMode.NoResize)
            {
                System.Drawing.Rectangle screenBounds = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
                SetNewWindowPosition(screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height, screenBounds);
            }
        }
        #endregion

        private void HeaderDoubleClick(object sender, EventArgs e)
        {
            IsMaximized = !IsMaximized;
        }

        private void DialPad_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The pads open only from the search view, meaning a logged-in session.
            if (SearchView.Visibility == System.Windows.Visibility.Visible)
                ShowDialPad();
        }

        private void MonitoringPad_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (SearchView.Visibility == System.Windows.Visibility.Visible)
                ShowMonitoringPad();
        }

        private void Settings_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ShowOptions(OptionsPage.PageIndex.General);
        }

        private void SwitchUserView_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SearchView.SwitchUserView();
        }

        private void mWindowDebug_Click(object sender, RoutedEventArgs e)
        {
            // Shows the busy login look without changing LoginState.
            LoginView.IsProcessing = true;
            LoginView.IsServerUnavailable = true;
            SwitchToView(LoginView);
        }
        #endregion

        #region Plugin registration

        private void NotifyIcon_TrayContextMenuOpen(object sender, RoutedEventArgs e)
        {
            // The header is refreshed each time the menu opens, since the options dialog can
            // change the plug-in state.
            UpdateEnableDisablePluginMenuStatus();
        }
        #endregion

        #region showTrayToolTip
        private Boolean showTrayToolTipOnce = true;
        private void ShowTrayToolTip()
        {
            // Shown once per run.
            if(showTrayToolTipOnce)
            {
                showTrayToolTipOnce = false;
                NotifyIcon.ShowBalloonTip(WindowTitle, WindowTitle + " minimized to your system tray and will continue to run in background.", BalloonIcon.Info);
            }
        }
        #endregion

        #region Registry
        private void CopyRegistryTree(RegistryKey keyFrom, RegistryKey keyTo)
        {
            // Values and subkeys are copied recursively; values already in keyTo are overwritten.
            foreach (String valueName in keyFrom.GetValueNames())
            {
                keyTo.SetValue(valueName, keyFrom.GetValue(valueName));
            }
            foreach (String subKeyName in keyFrom.GetSubKeyNames())
            {
                using (RegistryKey subKeyFrom = keyFrom.OpenSubKey(subKeyName, false))
                    using (RegistryKey subKeyTo = keyTo.CreateSubKey(subKeyName))
                    {
                        CopyRegistryTree(subKeyFrom, subKeyTo);
                    }
            }
        }

        #endregion
        #region Reset Default Click-to-call buttons
        public void ResetTelProtocolClick(object sender, System.EventArgs e)
        {
            try
            {
                // Deleting UserChoice clears the user's chosen tel: handler; false means a missing
                // subkey does not throw.
                string capsTelHKCUPath = "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\tel";
                using (RegistryKey tel = Registry.CurrentUser.OpenSubKey(capsTelHKCUPath, true))
                {
                    if (tel != null)
                    {
                        tel.DeleteSubKeyTree("UserChoice", false);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Cannot reset default association for tel: protocol");
                ShowMessage("Cannot reset default association for tel: protocol.");
            }
            // Windows 8 is 6.2.9200.
            Version win8version = new Version(6, 2, 9200, 0);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= win8version)
            {
                try
                {
                    // On these versions, launching tel: hands the choice of handler to the system.
                    Process.Start("tel:");
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Cannot start default application for tel: protocol");
                    ShowMessage("Cannot start default application for tel: protocol.");
                }
            }
            else
            {
                try
                {
                    // Before Windows 8, the user's tel class is replaced by a copy of the app's
                    // own handler key. If that key is missing, OpenSubKey returns null, the copy
                    // throws, and the error message shows after the old tel key has already been
                    // deleted.
                    string progManufacturedTelHKCUPath = "Software\\Classes\\" + SettingsMain.Label["AppName"] + "TelProtocolHandler";
                    string capsTelHKCUPath = "Software\\Classes\\tel";
                    using (RegistryKey progRegistryKey = Registry.CurrentUser.OpenSubKey(progManufacturedTelHKCUPath, false))
                    {
                        Registry.CurrentUser.DeleteSubKeyTree(capsTelHKCUPath, false);
                        using (RegistryKey capsTelHKCU = Registry.CurrentUser.CreateSubKey(capsTelHKCUPath))
                        {
                            CopyRegistryTree(progRegistryKey, capsTelHKCU);
                        }
                    }
                    ShowMessage(SettingsMain.Label["AppName"] + " successfully associated with tel: protocol.");

                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Cannot reset association for tel: protocol");
                    ShowMessage("Cannot reset association for tel: protocol.");
                }
            }
        }

        public void ResetLyncProtocolClick(object sender, EventArgs e)
        {
            string exeName = LyncCTCManager.selfExe;
            string args = "/enableLyncCTC_NoUAC";
            
            logger.Info("Elevation UAC for enable Skype for Business CTC from settings.");
            try
            {
                var proc = new ProcessStartInfo(exeName, args);
                // "runas" asks for elevation; declining the UAC prompt throws and shows the
                // failure message.
                proc.Verb = "runas";
                Process.Start(proc);           
            }
            catch(Exception ex)
            {
                logger.Warn(ex, "Cannot Elevate UAC <" + exeName + "> with params <" + args + ">");
                ShowMessage("Cannot associate with Skype for Business click-to-call.");
            }
        }
        #endregion

        #region File Dialogs

        public void ImportContactsClick(object sender, System.EventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Multiselect = false;
            openFileDialog.DefaultExt = ".csv";
            openFileDialog.Filter = "CSV Files (*.csv)|*.csv|TXT Files (*.txt)|*.txt|All Files (*.*)|*.*";
            openFileDialog.Title = "Import contacts from file";
            if (true == openFileDialog.ShowDialog())
            {
                // The counts message is shown, then the cache and search refresh.
                String result = importContactsFromFile(openFileDialog.FileName);
                ShowMessage(result);
                contactCache.UpdateMyContacts();
                UpdateSearchWindowCollection();
            }
        }
        #endregion

        #region Import Export Contacts
        String importContactsFromFile(String fileName)
        {
            String result;
            int rejected = 0;
            int accepted = 0;
            int duplicated = 0;
            char[] separators = { ',' };
            try
            {
                // FileShare.ReadWrite lets a file that another program has open still be read.
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        while (!reader.EndOfStream)
                        {
                            string line = reader.ReadLine();
                            try
                            {
                                // Blank lines are skipped and not counted.
                                if (!String.IsNullOrWhiteSpace(line))
                                {
                                    // Expects "first,second,number" and splits into at most 3
                                    // parts, so commas inside the number part stay. "Ann, Lee, 555
                                    // 0100" gives name "Ann Lee" and SecondName "Lee".
                                    string[] information = line.Split(separators, 3);
                                    string number = "";
                                    string name = "";

                                    // Lines with fewer than three fields leave number empty and
                                    // count as rejected.
                                    if (information.Length == 3)
                                    {
                                        name = information[0].Trim() + " " + information[1].Trim();
                                        number = PhoneManager.NormalizePhoneNoException(information[2]);
                                    }
                                    if (!String.IsNullOrWhiteSpace(number) && !String.IsNullOrWhiteSpace(name))
                                    {
                                        ContactWrapper contact = new ContactWrapper(name, "My Contacts", "MyContact_" + Guid.NewGuid()) { IsMyContact = true, SecondName = information[1].Trim() };
                                        PhoneWrapper phone = new PhoneWrapper(contact, PhoneType.Business, number);
                                        // AddMyContactNoDuplicate decides between accepted and
                                        // duplicate.
                                        if (LocalStorage.AddMyContactNoDuplicate(contact)) accepted++;
                                        else duplicated++;
                                    }
                                    else
                                    {
                                        rejected++;
                                        logger.Warn("Cannot import contact from file because the line format is ivalid: {0}", line);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Lines that throw are logged but not counted in any total.
                                logger.Warn(ex, "Unexpected exception on parsing contacts from file");
                            }
                        }
                    }
                }
                logger.Info("Imported {0} contacts, {1} duplicate and {2} invalid contact records rejected from file \"{3}\"",
                    accepted, duplicated, rejected, fileName);
                result = accepted + " contacts successfully imported.\n" + duplicated + " duplicates contacts rejected.\n" + rejected + " not correctly formated records rejected.";
            }
            catch (Exception ex)
            {
                result = "Cannot import contacts from file \"" + fileName + "\"";
                logger.Warn(ex, "Exception importing contacts from file \"" + fileName + "\"");
            }
            return result;
        }
        #endregion

        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == System.Windows.Visibility.Visible)
            {
                // Posted so the work runs after the window finishes becoming visible. Each pending
                // value is read once and cleared on the app, so it is handled a single time.
                SynchronizationContext.Current.Post(
                        new SendOrPostCallback(
                            (param) =>
                            {
                                var app = Application.Current as TrayApplication;
                                if (app != null && !string.IsNullOrEmpty(app.TelNumber))
                                {
                                    string number = app.TelNumber;
                                    app.TelNumber = "";
                                    ShowDialPad(number);
                                }
                                if (app != null && !String.IsNullOrEmpty(app.LyncContacts))
                                {
                                    string contacts = app.LyncContacts;
                                    app.LyncContacts = "";
                                    SearchLyncContacts(contacts);
                                }
                            }
                        ), null);
            }
        }

        private void SearchLyncContacts(string lyncContacts)
        {
            OpenApp_Click(null, null);
            // Takes every "<sip:...>" address, case-insensitively, and joins them with ", " into
            // the search field. Two entries yield "a, b".
            List<Group> sip = Regex.Matches(lyncContacts, @"<sip:([^>]+)>", RegexOptions.IgnoreCase)
                .Cast<Match>().Select(match => match.Groups[1]).ToList();
            string sipstr = String.Join(", ", sip);
            SearchView.SearchField = sipstr;
            if (LoginState != LoginStateType.Active)
                ShowMessage("Can not dial contact: " + sipstr + "\n" + WindowTitle + " is not logged in.");
        }
    }
}
