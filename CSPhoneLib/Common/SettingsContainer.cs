/*
 * Stores application settings as named values under
 * HKEY_CURRENT_USER\Software\<CompanyName>\<AppFullName>, one per SettingType member, behind a
 * process-wide cache. The Get methods return the cached string unless forceRead is set. Otherwise
 * they read the registry, fall back to a default from the defaultSetting table or from a
 * SettingDefaultString attribute on a loaded assembly, and cache the result. The Set methods first
 * load the current value, so writing an unchanged value causes no registry write. Text with line
 * breaks is stored as a multi-string, booleans as the strings "true" and "false", and integers as
 * DWORD values.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using CSPhoneSettings;
using System.IO;
using System.Reflection;
using NLog;

namespace CSPhone.Common
{
    /// <summary>
    /// Member names become registry value names through Enum.GetName. Renaming a member therefore
    /// leaves the value stored under the old name unread, and the default applies instead.
    /// </summary>
    public enum SettingType
    {
        ServerAddress,
        LoginDID,
        Password,
        DaDFindSequenceRegex,
        DaDNormalizationRules,
        NormalizationRules,
        DisplayRules,
        Base_Port,
        ClickToCallDelay,                   //2000
        AnswerDelay,                        //1000
        ReleaseDelay,                       //1000
        IsRememberMe,                       // false | true
        Path,
        ReloadContactsInterval,             // 1800sec
        ReloadContactsFailureInterval,      // 60sec
        Version,
        NotificationTimeout,                // ms
        ErrorMessageTimeout,                // ms
        AutoUpdateTimerStart,               // 2min = 120 sec
        AutoUpdateTimerPeriod,              // 1h = 3600 sec
        CriticalUpdateTimerPeriod,          // 24h = 86400 sec
        ConnectToPhoneTimeout,              // 7500 ms
        DatabaseVersion,                    // Version of database file format
        AlwaysOnTop,                        // false | true
        DialpadAlwaysOnTop,                 // false | true
        EnableGlobalHotKey,                 // false | true
        HideContactsWithoutName,            // false | true
        HideContactsWithoutNumber,          // false | true
        HideUnregisteredPhones,             // false | true
        AutoOpenContactGroups,              // false | true
        SortContactsViewBy,                 // 0 = Name, 1 = Fav, 2 = Recent
        SortFavoritesByName,                // false | true
        AddFavoriteFirst,                   // false | true
        MaxRecentListSize,                  // max number of
        MaxRecentDays,                      // max age of recent call
        AutoOpenRecentCalls,                // Auto expand recents hierarchy
        AutoOpenLastRecentCalls,            // True if last call is one in a list
        AutoScreenPop,                      // false | true
        ScreenPopURL,
        ScreenPopURLTestPattern,
        AutoStart,                          // false | true
        EnableAlerts,                       // false | true
        EnableSounds,                       // false | true
        EnableLogging,                      // false | true
        ReceptionistSortTilesBy,            // 0 = Ext, 1 = Name
        ReceptionistHideUnregisteredPhones, // false | true
        ReceptionistSmallTiles,             // false | true
        ReceptionistViewActive,             // true = Active calls, false = Events
        ReceptionistShowAllPhones,          // true = Show All Phones, false = DND
        EnableSoundAlertForMonitoring,      // false | true
        WindowLeft,                         // last coordinates of main window
        WindowTop,
        WindowListWidth,                    // last size in contact/call list view
        WindowListHeight,
        WindowTileWidth,                    // last size in tile view
        WindowTileHeight,
        WindowMaximized,                    // false | true
        ViewTileByDefault,                  // false = contact list, true = tiles
        WindowVisibility_ContactView,       // not empty: the call balloon offers View Contact
        MESSAGE_WINDOW_WIDTH,               // default from the exe's SettingDefaultString
        MESSAGE_WINDOW_HEIGHT
    }

    public class SettingsContainer
    {
        public enum SortContactsViewBy { Name, FirstPhone }

        /// <summary>
        /// These are the canonical boolean strings. Bool defaults and every cached bool use exactly
        /// these lowercase forms.
        /// </summary>
        private const string TRUE  = "true";
        private const string FALSE = "false";

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This is the default for DaDNormalizationRules. As a regex substitution, the line
        /// ^1([0-9]{10})$=$1 turns 15551234567 into 5551234567. Being multi-line, it would be
        /// stored as a multi-string if ever written back.
        /// </summary>
        private static string defaultDaDNormalizationRules = @"# Special symbol handling
[. ()-]+=
^\+(1[0-9]+)$=$1
^1\+([0-9]+)$=1$1
^\+011([0-9]+)$=011$1
^\+([0-9]+)$=011$1
[^0-9]=ERR

# Too short...
^[0-9]{0,2}$=ERR

# Local {3,6} digits extensions
^[0-9]{3,6}$=END

# US numbers
^1([0-9]{10})$=$1
^[0-9]{10}$=END

#Fallback rule
=ERR";

        /// <summary>
        /// Order matters: noise is trimmed and + forms converted before checks run. Example:
        /// "07700900123" matches the 0&lt;10 digits&gt; rule and becomes
        /// "011447700900123", which then ends on the 011 international rule.
        /// </summary>
        private static string defaultNormalizationRules = @"# Special noise symbols trimming
[. ()-]+=

# Transform various +e164 numbers to US numbering
^\+(1[0-9].+)$=$1
^1\+([0-9].+)$=1$1
^\+011([0-9].+)=011$1
^\+([0-9].+)=011$1

# Number validity check: Special numbers
# Pickup: *95{3,6} digits extensions
^\*9[59][0-9]{3,6}$=END
^\*9[67]$=END

# Number validity check: generic number
^([0-9]+)([,pP][0-9#*,pP]*[0-9*#])?$=ERR_IF_NOT

# Too short...
^[0-9]{0,2}([,pP].*)?$=ERR

# Local {3,6} digits extensions
^[0-9]{3,6}([,pP].*)?$=END

# ?UK? International numbers written in 00<e164> format.
# We assume that there is no local numbers starting with 00.
# Just transform, any checking performed in ?US? 011<e164> stanza.
^01100([0-9]{10,})([,pP].*)?$=011$1$2
^00([0-9]{10,})([,pP].*)?$=011$1$2

# ?UK? Local numbers written with 0<num> prefix.
# We assume them to be 10 digits length.
^0110([0-9]{10})([,pP].*)?$=01144$1$2
^0([0-9]{10})([,pP].*)?$=01144$1$2

# ?UK? Fix for numbers written in 440<num> format
^(011)?440([0-9]{10})([,pP].*)?$=01144$2$3

# ?US? International numbers in 011<e164> format.
^011[0-9]{5,15}([,pP].*)?$=END
^011=ERR

# Dirty workaround for <e164> numbers not in <011...> or <+e164> format
^([^1][0-9]{10,})([,pP].*)?$=011$1$2
^011[^0][0-9]{4,14}([,pP].*)?$=END
^011=ERR

# US numbers
^1([0-9]{10})([,pP].*)?$=$1$2
^[0-9]{10}([,pP].*)?$=END

# Fallback rule
=ERR";

        /// <summary>
        /// As a regex substitution, the US Local line ^([0-9]{3})([0-9]{3})([0-9]{1,4})$=($1)$2-$3
        /// turns 5551234567 into (555)123-4567.
        /// </summary>
        private static string defaultDisplayRules = @"# Local and few first digits
^([0-9]{1,6})([,pP].*)$=$1 $2
^[0-9]{1,6}( [,pP].*)?$=END

# RUS
^0117([0-9]{3})([0-9]{3})([0-9]{4})([,pP].*)$=(011)7($1)$2-$3 $4
^0117([0-9]{3})([0-9]{3})([0-9]{1,4})$=(011)7($1)$2-$3
^0117([0-9]{3})([0-9]{1,3})$=(011)7($1)$2
^0117([0-9]{1,3})$=(011)7($1
^\(011\)=END

# UK
^01144([0-9]{3})([0-9]{3})([0-9]{4})([,pP].*)$=(011)44($1)$2-$3 $4
^01144([0-9]{3})([0-9]{3})([0-9]{1,4})$=(011)44($1)$2-$3
^01144([0-9]{3})([0-9]{1,3})$=(011)44($1)$2
^01144([0-9]{1,3})$=(011)44($1
^\(011\)=END

# International
^011([0-9]{2,})([,pP].*)$=(011)$1 $2
^011([0-9]{2,})$=(011)$1
^\(011\)=END

# US Local
^([0-9]{3})([0-9]{3})([0-9]{4})([,pP].*)$=($1)$2-$3 $4
^([0-9]{3})([0-9]{3})([0-9]{1,4})$=($1)$2-$3
^([0-9]{3})([0-9]{1,3})$=($1)$2
^([0-9]{1,3})$=($1

# Fallback
=END";

        /// <summary>
        /// Matches phone-like runs that start with a digit, ( or +, end with a digit or ), and have
        /// digits, dots, spaces, parentheses or hyphens between. A match is therefore at least
        /// three characters long. In "call +1 (555) 123-4567 now" it matches "+1 (555) 123-4567".
        /// </summary>
        private static string defaultDaDFindSequenceRegex = @"[0-9(+][0-9. )(-]+[0-9)]";

        public static string GetDefaultSetting(SettingType setting)
        {
            // A setting with no entry in defaultSetting takes its default from a
            // SettingDefaultString attribute of a loaded assembly; with neither it throws
            // KeyNotFoundException.
            if (!defaultSetting.ContainsKey(setting))
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (SettingDefaultStringAttribute attribute in assembly.GetCustomAttributes(typeof(SettingDefaultStringAttribute), false))
                    {
                        // A value found here is stored in defaultSetting, so the assembly scan
                        // runs only once per setting. If several attributes name the same setting,
                        // the last one enumerated wins.
                        if (attribute.Setting == setting) defaultSetting[setting] = attribute.Value;
                    }
                }
            }
            return defaultSetting[setting];
        }

        /// <summary>
        /// GetDefaultSetting is evaluated before the registry is read, so every setting needs a
        /// default even when the registry holds a value. The result is cached, even when it is the
        /// default, but it is never written back to the registry.
        /// </summary>
        public static string GetSetting(SettingType setting, bool forceRead = false)
        {
            string value;
            if (!forceRead && cachedSetting.ContainsKey(setting))
            {
                value = cachedSetting[setting];
            }
            else
            {
                value = RegistryGetString(Enum.GetName(typeof(SettingType), setting), GetDefaultSetting(setting));
                cachedSetting[setting] = value;
            }
            return value;

        }
        
        /// <summary>
        /// The registry text is compared with "true" and "false" ignoring case, so "TRUE" reads as
        /// true and is cached as "true". Any other text, such as "yes", is logged and replaced by
        /// the setting's default.
        /// </summary>
        public static bool GetSettingBool(SettingType setting, bool forceRead = false)
        {
            bool value;
            if (!forceRead && cachedSetting.ContainsKey(setting))
            {
                // This cached branch is an exact, case-sensitive match on "true". It relies on the
                // read branch below storing only TRUE or FALSE.
                value = (cachedSetting[setting] == TRUE);
            }
            else
            {
                string strValue = RegistryGetString(Enum.GetName(typeof(SettingType), setting), GetDefaultSetting(setting));
                if( String.Equals( strValue, TRUE, StringComparison.CurrentCultureIgnoreCase )) 
                {
                    value = true;
                }
                else if( String.Equals( strValue, FALSE, StringComparison.CurrentCultureIgnoreCase) )
                {
                    value = false;
                }
                else
                {
                    logger.Warn("Cannot read boolean setting \"{0}\" from registry. It must be either \"{1}\" or \"{2}\". Current value is \"{3}\". Using default \"{4}\"",
                        Enum.GetName(typeof(SettingType), setting), TRUE, FALSE, strValue, GetDefaultSetting(setting));
                    value = String.Equals( GetDefaultSetting(setting), TRUE, StringComparison.CurrentCultureIgnoreCase);
                }
                cachedSetting[setting] = (value ? TRUE : FALSE);
            }
            return value;
        }
        
        /// <summary>
        /// Reads a DWORD, falling back to the parsed default, and caches the number as decimal
        /// text. The cached branch uses Int32.Parse, so that cache entry must hold an integer
        /// string.
        /// </summary>
        public static int GetSettingInt(SettingType setting, bool forceRead = false)
        {
            int value;
            if (!forceRead && cachedSetting.ContainsKey(setting))
            {
                value = Int32.Parse(cachedSetting[setting]);
            }
            else
            {
                value = RegistryGetInt(Enum.GetName(typeof(SettingType), setting), GetDefaultSetting(setting));
                cachedSetting[setting] = value.ToString();
            }

            return value;
        }
        /// <summary>
        /// Without forceWrite, the current value is loaded first, so SetSetting(s, "x") when "x" is
        /// already stored touches neither the cache nor the registry. With forceWrite the load is
        /// skipped and the value is always written.
        /// </summary>
        public static void SetSetting(SettingType setting, string value, bool forceWrite = false)
        {
            if (!forceWrite && !cachedSetting.ContainsKey(setting)) GetSetting(setting);
            if (forceWrite || !cachedSetting.ContainsKey(setting) || (cachedSetting[setting] != value))
            {
                cachedSetting[setting] = value;
                RegistrySetString(Enum.GetName(typeof(SettingType), setting), value);
            }
        }
        public static void SetSettingBool(SettingType setting, bool value, bool forceWrite = false) 
        {
            if (!forceWrite && !cachedSetting.ContainsKey(setting)) GetSettingBool(setting);
            string strVal = (value ? TRUE : FALSE);
            if (forceWrite || !cachedSetting.ContainsKey(setting) || (cachedSetting[setting] != strVal))
            {
                cachedSetting[setting] = strVal;
                RegistrySetString(Enum.GetName(typeof(SettingType), setting), strVal);
            }
        }
        /// <summary>
        /// Unlike SetSetting, this writes a DWORD. A numeric setting written as text through
        /// SetSetting is later rejected by RegistryGetInt, which then falls back to the default.
        /// </summary>
        public static void SetSettingInt(SettingType setting, int value, bool forceWrite = false) 
        {
            if (!forceWrite && !cachedSetting.ContainsKey(setting)) GetSettingInt(setting);
            string strVal = value.ToString();
            if (forceWrite || !cachedSetting.ContainsKey(setting) || (cachedSetting[setting] != strVal))
            {
                cachedSetting[setting] = strVal;
                RegistrySetInt(Enum.GetName(typeof(SettingType), setting), value);
            }
        }
        public static string RegistryPath
        {
            get { return registryPath; }
        }

        /// <summary>
        /// Static initializers run in textual order, so the rule strings above must stay declared
        /// before this table; otherwise it would hold null for them. Members without an entry here
        /// are added at run time by GetDefaultSetting.
        /// </summary>
        private static Dictionary<SettingType, string> defaultSetting = new Dictionary<SettingType, string>
        {
            { SettingType.ServerAddress            , "wss://nexus.example:9090/websocket" },
            { SettingType.LoginDID                 , "" },
            { SettingType.Password                 , "" },
            { SettingType.DaDFindSequenceRegex     , defaultDaDFindSequenceRegex },
            { SettingType.DaDNormalizationRules    , defaultDaDNormalizationRules },
            { SettingType.NormalizationRules       , defaultNormalizationRules },
            { SettingType.DisplayRules             , defaultDisplayRules },

            { SettingType.Base_Port                , "65535" },
            { SettingType.ClickToCallDelay         , "2000" },
            { SettingType.AnswerDelay              , "1000" },
            { SettingType.ReleaseDelay             , "1000" },

            { SettingType.IsRememberMe             , FALSE },
           
            { SettingType.Path                     , "" },
            { SettingType.ReloadContactsInterval   , "1800" },
            { SettingType.ReloadContactsFailureInterval,"60" },

            { SettingType.Version                  , "unknown" },
            { SettingType.NotificationTimeout      , "10000" },
            { SettingType.ErrorMessageTimeout      , "6000" },
            { SettingType.AutoUpdateTimerStart     , "120" },
            { SettingType.AutoUpdateTimerPeriod    , "3600" },
            { SettingType.CriticalUpdateTimerPeriod, "86400" },
            { SettingType.ConnectToPhoneTimeout    , "7500" },
            { SettingType.MaxRecentListSize        , "100" },
            { SettingType.MaxRecentDays            , "31" },
            { SettingType.AutoOpenRecentCalls      , FALSE },
            { SettingType.AutoOpenLastRecentCalls  , TRUE },
            { SettingType.DatabaseVersion          , "6" },
            { SettingType.AlwaysOnTop              , FALSE },
            { SettingType.DialpadAlwaysOnTop       , FALSE },
            { SettingType.EnableGlobalHotKey       , TRUE },
            { SettingType.HideContactsWithoutName  , TRUE },
            { SettingType.HideContactsWithoutNumber, TRUE },
            { SettingType.AutoOpenContactGroups    , FALSE },
            { SettingType.SortContactsViewBy       , "0" },
            { SettingType.HideUnregisteredPhones   , FALSE },
            { SettingType.ReceptionistSmallTiles   , TRUE },
            { SettingType.SortFavoritesByName      , TRUE },
            { SettingType.AddFavoriteFirst         , TRUE },
            { SettingType.AutoStart                , TRUE },
            { SettingType.EnableAlerts             , TRUE },
            { SettingType.EnableSounds             , TRUE },
            { SettingType.EnableLogging            , FALSE },
            { SettingType.AutoScreenPop            , FALSE },
            { SettingType.ScreenPopURL             , "" },
            { SettingType.ScreenPopURLTestPattern  , @"^https?:\/\/\w" },
            { SettingType.ReceptionistSortTilesBy  , "0" },
            { SettingType.ReceptionistHideUnregisteredPhones, FALSE },
            { SettingType.ReceptionistViewActive   , TRUE },
            { SettingType.ReceptionistShowAllPhones, TRUE },
            { SettingType.EnableSoundAlertForMonitoring, FALSE },
            { SettingType.WindowLeft               , "0" },
            { SettingType.WindowTop                , "0" },
            { SettingType.WindowListWidth          , "0" },
            { SettingType.WindowListHeight         , "0" },
            { SettingType.WindowTileWidth          , "0" },
            { SettingType.WindowTileHeight         , "0" },
            { SettingType.WindowMaximized          , FALSE },
            { SettingType.ViewTileByDefault        , FALSE },
            { SettingType.WindowVisibility_ContactView, "" }
        };

        /// <summary>
        /// Holds the string form of each setting read or written so far in this process. An entry
        /// is refreshed only by a forceRead or a Set call.
        /// </summary>
        private static Dictionary<SettingType, string> cachedSetting = new Dictionary<SettingType, string>();

        /// <summary>
        /// The path includes the hive name, which is the form Registry.GetValue and
        /// Registry.SetValue expect. CompanyName C and AppFullName A give
        /// HKEY_CURRENT_USER\Software\C\A, and SetValue creates that key on the first write.
        /// </summary>
        private static string registryPath = String.Format(@"HKEY_CURRENT_USER\Software\{0}\{1}",
            SettingsMain.Label["CompanyName"], SettingsMain.Label["AppFullName"]);

        /// <summary>
        /// Registry.GetValue returns null when the key itself is missing and returns defaultValue
        /// when only the value is missing; both cases end as defaultValue. A DWORD value comes back
        /// as its decimal text.
        /// </summary>
        private static string RegistryGetString(string keyname, string defaultValue)
        {
            try
            {
                Object value = Registry.GetValue(registryPath, keyname, defaultValue);
                // A multi-string value is joined with "\n" between its lines, as RegistrySetString
                // splits it, so a value read and written back stays the same.
                if (value is String[])
                {
                    return String.Join("\n", value as String[]);
                }
                return value != null ? value.ToString() : defaultValue;
            }
            catch (Exception e)
            {
                logger.ErrorException("Cannot get registry value \"" + keyname + "\" of string type, located in \"" + registryPath + "\"", e);
            }
            return defaultValue;
        }

        /// <summary>
        /// Passing null as the default lets a missing value be told apart. A DWORD is returned
        /// directly, while any other kind is logged. That case and a missing value both fall
        /// through to parsing defaultValue, so "1800" gives 1800; an unparsable default is logged
        /// and gives 0.
        /// </summary>
        private static int RegistryGetInt(string keyname, string defaultValue)
        {
            try
            {
                Object value = Registry.GetValue(registryPath, keyname, null);
                if (value != null)
                {
                    if (value is int)
                    {
                        return (int)value;
                    }
                    logger.Error("Registry setting \"" + keyname + "\" must be DWORD type. Value is \"" + value.ToString() + "\"");
                }
            }
            catch (Exception e)
            {
                logger.ErrorException("Cannot get registry value \"" + keyname + "\" of integer type, located in \"" + registryPath + "\"", e);
            }
            int output;
            if (Int32.TryParse(defaultValue, out output)) return output;
            logger.Error("Default value for registry setting \"" + keyname + "\" must be DWORD type. Value is \"" + defaultValue + "\"");
            return 0;  
        }

        /// <summary>
        /// A value containing "\n" is split and stored as a multi-string, so "a\nb" becomes
        /// {"a","b"}; anything else is stored as a plain string. Errors are only logged, and the
        /// caller has already updated the cache.
        /// </summary>
        private static void RegistrySetString(string keyname, string value)
        {
            try
            {
                if (value.Split('\n').Length > 1)
                {
                    Registry.SetValue(registryPath, keyname, value.Split('\n'), RegistryValueKind.MultiString);
                }
                else
                {
                    Registry.SetValue(registryPath, keyname, value, RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                logger.ErrorException("Cannot set registry value \"" + keyname + "\" of type STRING, located in \"" + registryPath + "\"", e);
            }
        }

        /// <summary>
        /// Writes a DWORD. As with strings, a failure is only logged, and the cached value stays in
        /// effect for this process.
        /// </summary>
        private static void RegistrySetInt(string keyname, int value)
        {
            try
            {
                Registry.SetValue(registryPath, keyname, value, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                logger.ErrorException("Cannot set registry value \"" + keyname + "\" of type DWORD, located in \"" + registryPath + "\"", e);
            }
        }

    }
}
