// Stands in for the installer's updater (updater.exe in the Path folder), which the tray program's
// CheckForUpdate starts with /checknow (user request), no arguments (periodic check) or
// /silentcritical -nofreqcheck (critical check). It compares the installed version (the Version
// setting) with the one in updater.feed beside this program:
//   version=3.1.0
//   critical=true        (optional: the update is critical)
// and prints whether an update is available. Exit code 0: up to date, 1: update available,
// 2: cannot tell (no feed or an unreadable version). It downloads and installs nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CSPhone.Common;
using CSPhoneSettings;

namespace Updater
{
    static class Program
    {
        static int Main(string[] args)
        {
            bool checkNow = args.Any(a => a.Equals("/checknow", StringComparison.OrdinalIgnoreCase));
            bool criticalOnly = args.Any(a => a.Equals("/silentcritical", StringComparison.OrdinalIgnoreCase));
            int result = Check(criticalOnly);
            if (checkNow)
            {
                Console.WriteLine("Press Enter to close.");
                Console.ReadLine();
            }
            return result;
        }

        private static int Check(bool criticalOnly)
        {
            string appName = SettingsMain.Label["AppFullName"];
            string feedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.feed");
            if (!File.Exists(feedFile))
            {
                Console.WriteLine("No update feed found: " + feedFile);
                return 2;
            }
            var feed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(feedFile))
            {
                string[] keyValue = line.Split(new[] { '=' }, 2);
                if (keyValue.Length == 2) feed[keyValue[0].Trim()] = keyValue[1].Trim();
            }

            string installedText = SettingsContainer.GetSetting(SettingType.Version, true);
            string feedText;
            Version installed, offered;
            if (!Version.TryParse(installedText, out installed))
            {
                Console.WriteLine("Cannot read the installed version of " + appName + ": \"" + installedText + "\"");
                return 2;
            }
            if (!feed.TryGetValue("version", out feedText) || !Version.TryParse(feedText, out offered))
            {
                Console.WriteLine("No version in the update feed: " + feedFile);
                return 2;
            }

            string critical;
            bool isCritical = feed.TryGetValue("critical", out critical) && critical.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (offered > installed && (isCritical || !criticalOnly))
            {
                Console.WriteLine("An update of " + appName + " is available: " + offered + (isCritical ? " (critical)" : "") + ", installed " + installed + ".");
                return 1;
            }
            Console.WriteLine(appName + " " + installed + " is up to date" + (criticalOnly ? " (no critical update)." : "."));
            return 0;
        }
    }
}
