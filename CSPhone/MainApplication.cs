using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Security.Principal;
using System.Text.RegularExpressions;

using NLog;

using CSPhoneLib;
using CSPhoneLib.Common;
using CSPhoneLib.Model;
using CSPhoneSettings;
using CSPhone.Common;
using CSPhone.Controller;
using CSPhone.Model;

namespace CSPhone
{
    /// <summary>
    /// Application class.
    /// </summary>
    public class MainApplication : Application
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private static string appGuid = "e14439b7-a0c7-4f82-9988-afb00d0978e4";
        [DllImport("user32", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);
        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        private static extern int RegisterWindowMessage(string message);
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOW_" + appGuid);

        [STAThread]
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            // NLog.config writes to logDir: the logs folder of the Path setting, where "send logs" looks.
            LogManager.Configuration.Variables["logDir"] = System.IO.Path.Combine(SettingsContainer.GetSetting(SettingType.Path), "logs");
            String[] arguments = Environment.GetCommandLineArgs();
            if (arguments.Length == 1) // no cmd args
            {
                StartRenvaBex();
            }
            else if( arguments.Length == 2 
                    && arguments[1].ToLower().StartsWith("tel:")) // one cmd arg: tel:
            {
                if (arguments[1].ToLower().Equals("tel:")) // browser feature: tel:. use this to check if browser feature is installed
                {
                    logger.Warn("Application requested click-to-call with empty argument: tel:");
                }
                else
                {
                    if ( !StartRenvaBex(numberToDial: arguments[1], contactsToSearch: "") )
                    {
                        HandleTelMessage(arguments[1]);
                    }
                }
            }
            else if (arguments.Length == 3
                    && arguments[1].ToLower().Equals("lync:")) // lyncclicktocall: protocol, lync:Contacts=...
            {
                if (arguments[2].StartsWith("Contacts="))
                {
                    if (!StartRenvaBex(contactsToSearch: arguments[2]))
                    {
                        HandleTelMessage(arguments[2]);
                    }
                }
                else
                {
                    logger.Warn("Application requested click-to-call from Skype for Business with unsupported arguments: " + string.Join(" ", arguments));

                    PluginApplication app = new PluginApplication() { Message = "The current version of application does not support call to this type of contact.\n" };
                    app.InitializeComponent();
                    app.Run();
                }
            }
            else // multiple cmd args
            {
                ParseArguments(arguments);
            }
        }

        private static void HandleTelMessage(string telMessage)
        {
            logger.Info("Handling tel or Skype for Business message: " + telMessage + " starting at " + DateTime.Now.ToLongTimeString());

            TelHandlerApplication app = new TelHandlerApplication() { Message = telMessage };
            app.InitializeComponent();
            app.Run();
        }

        enum CmdArgType { 
            argError = 0, argEnablePlugin, argDisablePlugin, argReuseSettings,
            argEnableLyncCTC, argDisableLyncCTC, argEnableLyncCTC_NoUAC, argDisableLyncCTC_NoUAC
        };

        private static void ParseArguments(string[] args)
        {
            bool suppressMessage = false;
            CmdArgType parsedArg = CmdArgType.argError;
            
            for (int i=1; i<args.Length; i++)
            {
                String arg = args[i].ToLower();
                logger.Info("arg: " + arg);
                switch (arg)
                {
                    case "/silent": suppressMessage = true; break;
                    case "/enableplugin": parsedArg = CmdArgType.argEnablePlugin; break;
                    case "/disableplugin": parsedArg = CmdArgType.argDisablePlugin; break;
                    case "/reusesettings": parsedArg = CmdArgType.argReuseSettings; break;
                    case "/enablelyncctc": parsedArg = CmdArgType.argEnableLyncCTC; break;
                    case "/disablelyncctc": parsedArg = CmdArgType.argDisableLyncCTC; break;
                    case "/enablelyncctc_nouac": parsedArg = CmdArgType.argEnableLyncCTC_NoUAC; break;
                    case "/disablelyncctc_nouac": parsedArg = CmdArgType.argDisableLyncCTC_NoUAC; break;
                    default: 
                        i = args.Length; // exit from cycle by setting last index
                        parsedArg = CmdArgType.argError;
                        break;
                }
            }

            logger.Info("parsedArg: " + parsedArg);

            String msg = "";
            if (parsedArg == CmdArgType.argError) 
            {
                logger.Warn("Host application started with wrong compbination of arguments: " + string.Join(" ", args));

                msg = "Application started with wrong combination of arguments.\n"
                    + "\nRun it without arguments for normal operation or with parameters to perform specific actions.\n"
                    + "\nAllowed parameters are:"
                    + "\n   /EnablePlugin\t - To enable Outlook Plug-in"
                    + "\n   /DisablePlugin\t - To disable Outlook Plug-in"
                    + "\n   /Silent\t\t - To suppress final dialog message"
                    + "\n   /EnableLyncCTC\t - To enable click-to-call from Skype for Business"
                    + "\n   /DisableLyncCTC\t - To disable click-to-call from Skype for Business"
                    + "\n";
            }
            else if (parsedArg == CmdArgType.argEnablePlugin)
            {
                msg = EnablePlugin(suppressMessage);
            }
            else if (parsedArg == CmdArgType.argDisablePlugin)
            {
                msg = DisablePlugin(suppressMessage);
            }
            else if (parsedArg == CmdArgType.argReuseSettings)
            {
                msg = ReuseSettings(suppressMessage);
            }
            else if (parsedArg == CmdArgType.argEnableLyncCTC)
            {
                msg = EnableDisableLyncCTCwithUAC(true, suppressMessage);
            }
            else if (parsedArg == CmdArgType.argDisableLyncCTC)
            {
                msg = EnableDisableLyncCTCwithUAC(false, suppressMessage);
            }
            else if (parsedArg == CmdArgType.argEnableLyncCTC_NoUAC)
            {
                msg = EnableLyncCTC(suppressMessage);
            }
            else if (parsedArg == CmdArgType.argDisableLyncCTC_NoUAC)
            {
                msg = DisableLyncCTC(suppressMessage);
            }

            if ( !string.IsNullOrWhiteSpace(msg) )
            {
                PluginApplication app = new PluginApplication() { Message = msg };
                app.InitializeComponent();
                app.Run();
            }

            logger.Debug("Host application closed");
        }

        /// <summary>
        /// Use mutex to start another instance of plugin
        /// </summary>
        /// <returns>false if there is already running instance</returns>
        private static bool StartRenvaBex(String numberToDial = "", String contactsToSearch = "")
        {
            string mutexName = @"Global\" + appGuid + "_" + WindowsIdentity.GetCurrent().User; // our user name

            try
            {
                using (Mutex mtx = new Mutex(false, mutexName)) // true - if create mutex for current thread, false - for any thread in any process
                {
                    if (!mtx.WaitOne(0, false)) // Attempt to acquire the Mutex
                    {
                        if (string.IsNullOrEmpty(numberToDial) && string.IsNullOrEmpty(contactsToSearch))
                        {
                            logger.Warn("Another instance of tray application detected, activate it and exit.");

                            // send window message to show main window of trayapp.
                            PostMessage((IntPtr)0xffff, WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                        }
                        return false;
                    }

                    // NLog counts EnableLogging/DisableLogging calls (on at 0 and above), so only the
                    // off switch is applied: the count stays 0 (on) or -1 (off) for Options to toggle.
                    if (!SettingsContainer.GetSettingBool(SettingType.EnableLogging, true))
                        LogManager.DisableLogging();

                    try
                    {
                        TrayApplication app = new TrayApplication();
                        app.InitializeComponent();

                        app.TelNumber = numberToDial;
                        app.LyncContacts = contactsToSearch;

                        app.Run();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Can't execute application. Unexpected exception: ");

                        if (Application.Current == null)
                        {
                            PluginApplication app = new PluginApplication() { Message = "Can't execute application. Unexpected exception: " + ex };
                            app.InitializeComponent();
                            app.Run();
                        }
                    }

                } // the mutex is released when reaches this point
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Can't create mutex: " + mutexName);

                if (Application.Current == null)
                {
                    PluginApplication app = new PluginApplication() { Message = "Another instance of tray application detected, please activate it." };
                    app.InitializeComponent();
                    app.Run();
                }
            }
            return true;
        }

        private static string EnablePlugin(bool suppressMessage)
        {
            logger.Info("Host application requested to enable Outlook plug-in...");

            if (PluginManager.EnablePlugin() && PluginManager.IsPluginEnabled)
            {
                logger.Info("Outlook plug-in enabled");
            }
            else
            {
                logger.Warn("Outlook plug-in was NOT enabled");
                return PluginManager.messageEnableFailure;
            }

            if (suppressMessage) { return ""; }

            return PluginManager.messageEnableSuccess;
        }

        private static string DisablePlugin(bool suppressMessage)
        {
            logger.Info("Host application requested to disable Outlook plug-in...");

            if (PluginManager.DisablePlugin() && !PluginManager.IsPluginEnabled)
            {
                logger.Info("Outlook plug-in disabled");
            }
            else
            {
                logger.Warn("Outlook plug-in was NOT disabled");
                return PluginManager.messageDisableFailure;
            }

            if (suppressMessage) { return ""; }

            return PluginManager.messageDisableSuccess;
        }

        private static string EnableLyncCTC(bool suppressMessage)
        {
            logger.Info("Host application requested to enable click-to-call from Skype for Business...");

            if ( LyncCTCManager.EnableLyncCTC() )
            {
                logger.Info("Click-to-call from Skype for Business enabled");
            }
            else
            {
                logger.Warn("Click-to-call from Skype for Business was NOT enabled");
                return LyncCTCManager.messageEnableFailure;
            }

            if (suppressMessage) { return ""; }

            return LyncCTCManager.messageEnableSuccess;
        }

        private static string DisableLyncCTC(bool suppressMessage)
        {
            logger.Info("Host application requested to disable Click-to-call from Skype for Business...");

            if ( LyncCTCManager.DisableLyncCTC() )
            {
                logger.Info("Click-to-call from Skype for Business disabled");
            }
            else
            {
                logger.Warn("Click-to-call from Skype for Business was NOT disabled");
                return LyncCTCManager.messageDisableFailure;
            }

            if (suppressMessage) { return ""; }

            return LyncCTCManager.messageDisableSuccess;
        }

        private static string EnableDisableLyncCTCwithUAC(bool enable, bool suppressMessage)
        {
            if ( !enable && !LyncCTCManager.CheckLyncCTC() ) 
            {
                logger.Info("Skype for Business CTC was not installed");
                if (suppressMessage) { return "";  }

                return LyncCTCManager.messageNeedNotUninstall;
            }

            string fileName = LyncCTCManager.selfExe;
            string arguments = "";
            if (enable)
            {
                arguments += "/enableLyncCTC_NoUAC";
            }
            else
            {
                arguments += "/disableLyncCTC_NoUAC";
            }
            if (suppressMessage)
            {
                arguments += " /silent";
            }

            logger.Info("Elevation UAC for " + arguments);
            try
            {
                Process.Start(new ProcessStartInfo(fileName, arguments) { Verb = "runas" });
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Cannot Elevate UAC <" + fileName + "> with params <" + arguments + ">");
                return enable ? LyncCTCManager.messageEnableFailure : LyncCTCManager.messageDisableFailure;
            }

            return "";
        }

        private static String ReuseSettings(bool suppressMessage) 
        {
            logger.Info("Host application requested to re-use old {0} installations settings...", SettingsMain.Label["AppFullName"]);

            if (!detect30InstallationSettings())
            {
                if (LocalStorage.InitDatabase())
                {
                    if (detect20InstallationSettings())
                    {
                        return reuse20InstallationSettings(suppressMessage);
                    }
                    else if (detect10InstallationSettings())
                    {
                        return reuse10InstallationSettings(suppressMessage);
                    }
                    else
                    {
                        LocalStorage.CleanUp();

                        if (suppressMessage) { return ""; }

                        return string.Format("Detected no previous installations of {0}.", SettingsMain.Label["AppFullName"]);
                    }
                }
                else
                {
                    logger.Warn("Cannot create a new database to re-use old installations settings");
                    return LocalStorage.FailureMessage;
                }
            }
            else
            {
                logger.Info("Existing settings found, don't want to override it with old installations settings");

                if (suppressMessage) { return ""; }

                return string.Format("Existing {0} settings found.\nDon't want to override it with old installations settings.", 
                    SettingsMain.Label["AppFullName"]);
            }
        }

        /********** old installation 3.0 ***********/

        private static bool detect30InstallationSettings()
        {
            try
            {
                String path = SettingsContainer.RegistryPath;
                if (Microsoft.Win32.Registry.GetValue(
                    path, Enum.GetName(typeof(SettingType), SettingType.LoginDID), null) != null)
                {
                    logger.Info("Found previous 3.0 installation settings in: {0}", path);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception detecting previous 3.0 installation settings");
            }
            logger.Info("Cannot detect previous 3.0 installation settings");
            return false;
        }

        /********** old installation 2.0 ***********/

        private static string detected20InstallationSettingsPath = null;
        private static bool detect20InstallationSettings()
        {
            try
            {
                // 2.0 settings file: %USERPROFILE% (win7: C:\Users\user\AppData\Roaming, XP: C:\Documents And Settings\user\Application Data)
                List<string> paths = new List<string>();

                Regex regexAppDataDir = new Regex(@"\\AppData\\Roaming$");
                Regex regexApplicationDataDir = new Regex(@"\\Application Data$");

                foreach( string appDataDir in new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                })
                {
                    string pathFormApplicationData;
                    string pathFormUserProfile;

                    if (regexAppDataDir.IsMatch(appDataDir))
                    {
                        pathFormApplicationData = appDataDir;
                        pathFormUserProfile = regexAppDataDir.Replace(appDataDir, @"\Application Data");
                    }
                    else if (regexApplicationDataDir.IsMatch(appDataDir))
                    {
                        pathFormApplicationData = appDataDir;
                        pathFormUserProfile = regexApplicationDataDir.Replace(appDataDir, @"\AppData\Roaming");
                    }
                    else
                    {
                        pathFormApplicationData = System.IO.Path.Combine(appDataDir, @"Application Data");
                        pathFormUserProfile = System.IO.Path.Combine(appDataDir, @"AppData\Roaming");
                    }

                    if( !paths.Contains(pathFormApplicationData))
                    {
                        paths.Add(pathFormApplicationData);
                    }
                    if (!paths.Contains(pathFormUserProfile))
                    {
                        paths.Add(pathFormUserProfile);
                    }
                }

                foreach (string path in paths)
                {
                    string configFile = System.IO.Path.Combine(path,
                        SettingsMain.Label["ReuseCS20SettingsFilePath"],
                        SettingsMain.Label["ReuseCS20SettingsConfigFileName"]);

                    if (System.IO.File.Exists(configFile))
                    {
                        detected20InstallationSettingsPath = System.IO.Path.GetDirectoryName(configFile);
                        logger.Info("Found previous 2.0 installation settings file: {0}", configFile);
                        return true;
                    }
                    else
                    {
                        logger.Trace("Cannot find previous 2.0 installation settings file: {0}", configFile);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception detecting previous 2.0 installation settings");
            }
            logger.Info("Cannot detect previous 2.0 installation settings");
            return false;
        }

        private static void read20ConfigToDictionary(string[] lines, Dictionary<string, string> settings)
        {
            char[] eqSplitter = { '=' };

            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line) && !line.Trim().StartsWith("#"))
                {
                    string[] keyValue = line.Trim().Split(eqSplitter, 2);
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0].Trim();
                        string value = keyValue[1].Trim().Replace("\\#", "#")
                            .Replace("\\!", "!").Replace("\\=", "=").Replace("\\:", ":");

                        if( !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value) )
                        {
                            settings[key] = value;
                        }
                    }
                }
            }
        }

        private static void read20HistoryToList(string[] lines, List<string[]> history)
        {
            char[] commaSplitter = { ',' };

            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line) && !line.Trim().StartsWith("#"))
                {
                    string[] fields = line.Trim().Split(commaSplitter, 4);
                    if (fields.Length == 4)
                    {
                        fields[0] = fields[0].Trim();
                        fields[1] = fields[1].Trim();
                        fields[2] = fields[2].Trim();
                        fields[3] = fields[3].Trim();

                        long timeStamp;
                        if ( !string.IsNullOrWhiteSpace(fields[0]) && long.TryParse(fields[0], out timeStamp)
                            && !string.IsNullOrWhiteSpace(fields[2])
                            && !string.IsNullOrWhiteSpace(fields[3]) )
                        {
                            history.Add(fields);
                        }
                    }
                }
            }

            history.Sort((first, second) => long.Parse(first[0]).CompareTo(long.Parse(second[0])));
        }

        private static String reuse20InstallationSettings(bool suppressMessage)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            Dictionary<string, string> contacts = new Dictionary<string, string>();
            List<string[]> callHistories = new List<string[]>();

            String msg = string.Format("Reuse settings from previous {0} 2.0 installation...\n\n", SettingsMain.Label["AppFullName"]);

            try
            {
                // if not set: win7: C:\Users\user\AppData\Roaming, XP: C:\Documents And Settings\user\Application Data
                if (string.IsNullOrWhiteSpace(detected20InstallationSettingsPath))
                {
                    logger.Warn("Cannot find settings file path");
                    msg += string.Format("Cannot find settings file path.\n");
                    return msg;
                }

                // read settings file
                try
                {
                    read20ConfigToDictionary(System.IO.File.ReadAllLines(System.IO.Path.Combine(
                                    detected20InstallationSettingsPath, SettingsMain.Label["ReuseCS20SettingsConfigFileName"])), settings);

                    msg += string.Format("Config file {0} successfully read.\n",
                        SettingsMain.Label["ReuseCS20SettingsConfigFileName"]);
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Exception reading settings from file: " + SettingsMain.Label["ReuseCS20SettingsConfigFileName"]);
                    msg += string.Format("Cannot read settings from file {0}.\n",
                        SettingsMain.Label["ReuseCS20SettingsConfigFileName"]);
                    return msg;
                }

                // read contacts file
                string contactsFileName = "contacts.cfg";
                try
                {
                    String contactsFile = System.IO.Path.Combine(detected20InstallationSettingsPath, contactsFileName);
                    if (System.IO.File.Exists(contactsFile))
                    {
                        read20ConfigToDictionary(System.IO.File.ReadAllLines(contactsFile), contacts);

                        msg += string.Format("Config file {0} successfully read.\n", contactsFileName);
                    }
                    else
                    {
                        logger.Warn("Config file does not exist: " + contactsFileName);
                        msg += string.Format("Config file {0} does not exist.\n", contactsFileName);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Exception reading contatcs from file: " + contactsFileName);
                    msg += string.Format("Cannot read contacts from file {0}.\n", contactsFileName);
                }

                // read call history files
                if (settings.ContainsKey("did"))
                {
                    string historyFileName = string.Format("history-{0}.cfg", settings["did"]);
                    try
                    {
                        string historyFile = System.IO.Path.Combine(detected20InstallationSettingsPath, historyFileName);
                        if (System.IO.File.Exists(historyFile))
                        {
                            read20HistoryToList(System.IO.File.ReadAllLines(historyFile), callHistories);

                            msg += string.Format("Config file {0} successfully read.\n", historyFileName);
                        }
                        else
                        {
                            logger.Warn("Config file does not exist: " + historyFileName);
                            msg += string.Format("Config file {0} does not exist.\n", historyFileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Exception reading calls history from file: " + historyFileName);
                        msg += string.Format("Cannot read calls history from file {0}.\n", historyFileName);
                    }

                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception reading config files");
                msg += string.Format("Cannot read configuration files.\n");
                return msg;
            }


            // Apply changes from 2.0 installation
            if ( settings.ContainsKey("did") )
            {
                SettingsContainer.SetSetting(SettingType.LoginDID, settings["did"], true);

                string encPin = "";
                if ( settings.ContainsKey("pin") )
                {
                    encPin = PinEncryptor.Encrypt(PinEncryptor.Decrypt(settings["pin"]));
                }
                SettingsContainer.SetSetting(SettingType.Password, encPin, true);

                bool autoLogin = settings.ContainsKey("autoLogin") && settings["autoLogin"].ToLower().Equals("true");
                SettingsContainer.SetSettingBool(SettingType.IsRememberMe, autoLogin, false);
            }

            if ( settings.ContainsKey("callUrl") )
            {
                if (Regex.IsMatch(settings["callUrl"], SettingsContainer.GetSetting(SettingType.ScreenPopURLTestPattern, false)))
                {
                    SettingsContainer.SetSetting(SettingType.ScreenPopURL, settings["callUrl"], false);

                    if (settings.ContainsKey("autoPopUrl"))
                    {
                        SettingsContainer.SetSettingBool(SettingType.AutoScreenPop,
                            settings["autoPopUrl"].ToLower().Equals("true"), false);
                    }
                }
            }

            if ( settings.ContainsKey("soundCall") || settings.ContainsKey("soundMail") )
            {
                bool soundCallEnabled = false;
                if ( settings.ContainsKey("soundCall") )
                {
                    soundCallEnabled = soundCallEnabled || settings["soundCall"].ToLower().Equals("true");
                }
                if ( settings.ContainsKey("soundMail") )
                {
                    soundCallEnabled = soundCallEnabled || settings["soundMail"].ToLower().Equals("true");
                }

                SettingsContainer.SetSettingBool(SettingType.EnableSounds, soundCallEnabled, false);
            }

            if ( settings.ContainsKey("showAllPhones") )
            {
                SettingsContainer.SetSettingBool(SettingType.ReceptionistShowAllPhones, 
                    settings["showAllPhones"].ToLower().Equals("true"), false);
            }

            if (settings.ContainsKey("monitoreds"))
            {
                LocalStorage.SetFilteredEnterprisePhones(
                    new List<string>(settings["monitoreds"].Split(new char[] {','})));
            }

            if (settings.ContainsKey("hideUnregisteredPhones"))
            {
                SettingsContainer.SetSettingBool(SettingType.ReceptionistHideUnregisteredPhones, 
                    settings["hideUnregisteredPhones"].ToLower().Equals("true"), false);
            }

            if ( settings.ContainsKey("sortBy") )
            {
                int sortBy;
                if (int.TryParse(settings["sortBy"], out sortBy))
                {
                    SettingsContainer.SetSettingInt(SettingType.SortContactsViewBy, sortBy, false);
                }
            }

            if ( settings.ContainsKey("size") )
            {
                int size;
                if (int.TryParse(settings["size"], out size))
                {
                    SettingsContainer.SetSettingBool(SettingType.ReceptionistSmallTiles, ((size==100)? false: true), false);
                }
            }

            if ( settings.ContainsKey("top") )
            {
                SettingsContainer.SetSettingBool(SettingType.AlwaysOnTop,
                    settings["top"].ToLower().Equals("true"), false);
            }

            if ( settings.ContainsKey("dialpadTop") )
            {
                SettingsContainer.SetSettingBool(SettingType.DialpadAlwaysOnTop,
                    settings["dialpadTop"].ToLower().Equals("true"), false);
            }

            if (contacts.Count > 0)
            {
                char[] commaSplitter = { ',' };

                foreach (string contactNumber in contacts.Keys)
                {
                    try
                    {
                        string phoneNumber = PhoneManager.NormalizePhoneNoException(contactNumber);
                        string name = "";
                        string label = "";

                        string[] importForm = contacts[contactNumber].Split(commaSplitter, 2);

                        if (importForm.Length == 1)
                        {
                            name = importForm[0].Trim();
                        }
                        else if (importForm.Length == 2)
                        {
                            name = (importForm[0].Trim() + " " + importForm[1].Trim()).Trim();
                            label = importForm[1].Trim();
                        }

                        if( !string.IsNullOrWhiteSpace(phoneNumber) && !string.IsNullOrWhiteSpace(name) )
                        {
                            ContactWrapper contact = new ContactWrapper(name, "My Contacts", "MyContact_" + Guid.NewGuid())
                            {
                                IsMyContact = true,
                                SecondName = label
                            };
                            PhoneWrapper phone = new PhoneWrapper(contact, PhoneType.Other, phoneNumber);
                            LocalStorage.AddMyContactNoDuplicate(contact);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Cannot reuse contact \"" + contactNumber + "\": " + contacts[contactNumber]);
                    }
                }
            }

            if (callHistories.Count > 0)
            {
                foreach (string[] importHistory in callHistories)
                {
                    try
                    {
                        long timeStamp = long.Parse(importHistory[0]);
                        string name = importHistory[1];
                        string number = PhoneManager.NormalizePhoneNoException(importHistory[2]);
                        bool isIncomingCall = importHistory[3].ToLower().Trim().Equals("in");

                        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
                        dt = dt.AddMilliseconds(timeStamp);
                        LocalStorage.AddRecentCallNoDuplicate(name, number, dt.ToLocalTime(), isIncomingCall);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Cannot reuse call history record: " + String.Join(",", importHistory));
                    }
                }
            }

            if (suppressMessage) { return ""; }

            msg += "\nImport finished.";
            return msg;
        }

        /********** old installation 1.0 ***********/

        private static bool detect10InstallationSettings()
        {
            try
            {
                string path = SettingsMain.Label["ReuseCS10SettingsRegistryPath"];
                object loginDid = Microsoft.Win32.Registry.GetValue(path, "LoginDID", null);
                if (loginDid != null && !string.IsNullOrWhiteSpace(loginDid.ToString()))
                {
                    logger.Info("Found previous 1.0 installation registry settings in: {0}", path);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception detecting previous 1.0 installation settings");
            }

            logger.Info("Cannot detect previous 1.0 installation settings");
            return false;
        }

        private static String reuse10InstallationSettings(bool suppressMessage)
        {
            String msg = string.Format("Reuse settings from previous {0} 1.0 installation...\n\n", SettingsMain.Label["AppFullName"]);
            try
            {
                string path = SettingsMain.Label["ReuseCS10SettingsRegistryPath"];
                object loginDid = Microsoft.Win32.Registry.GetValue(path, "LoginDID", null);
                object loginPassword = Microsoft.Win32.Registry.GetValue(path, "Password", null);
                object autoLogin = Microsoft.Win32.Registry.GetValue(path, "IsRememberMe", null);

                if (loginDid != null && !string.IsNullOrWhiteSpace(loginDid.ToString()))
                {
                    SettingsContainer.SetSetting(SettingType.LoginDID, loginDid.ToString(), true);


                    string encPin = "";
                    if ( loginPassword != null && !string.IsNullOrWhiteSpace(loginPassword.ToString()) )
                    {
                        encPin = PinEncryptor.Encrypt(loginPassword.ToString());
                    }
                    SettingsContainer.SetSetting(SettingType.Password, encPin, true);


                    bool auto = 
                        autoLogin != null && !string.IsNullOrWhiteSpace(autoLogin.ToString())
                            && autoLogin.ToString().Trim().ToLower().Equals("true");
                    SettingsContainer.SetSettingBool(SettingType.IsRememberMe, auto, false);

                }
                else
                {
                    logger.Warn("No 1.0 settings found in registry");
                    msg += "No settings found in registry.\n";
                    return msg;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception reading settings from registry: " + SettingsMain.Label["ReuseCS10SettingsRegistryPath"]);
                msg += "Cannot read settings from registry.\n";
                return msg;
            }

            if (suppressMessage) { return ""; }

            msg += "Import finished.\n";
            return msg;
        }
    }
}
