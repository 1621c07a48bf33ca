/*
 * Opens the local contact database when the tray application starts, and shuts the application
 * down with a message box if that fails. It then adds or removes the per-user Windows Run registry
 * entry to match the AutoStart setting, and flushes the log on exit.
 */
using System;
using System.Linq;
using System.Windows;
using NLog;
using CSPhoneLib.Model;
using CSPhone.Common;
using Microsoft.Win32;
using CSPhoneSettings;

namespace CSPhone
{
    /// <summary>
    /// Interaction logic for TrayApplication.xaml
    /// </summary>
    public partial class TrayApplication
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        // in case the application was called from the outside with telephone number and (or) info about group of contacts
        public string TelNumber;
        public string LyncContacts;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            logger.Info("Starting tray application...");

            // Initializing or preloading database
            if (!LocalStorage.InitDatabase())
            {
                MessageBox.Show(LocalStorage.FailureMessage, SettingsMain.Label["AppFullName"]);
                // Without a database the application cannot work, so the user sees
                // LocalStorage.FailureMessage and the application is shut down.
                this.Shutdown();
            }

            // check auto startup
            SetAutoStartShortcut();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Flushing on both sides of the final line writes out earlier buffered entries and
            // then the closing entry itself.
            NLog.LogManager.Flush();

            logger.Info("Tray application closed");
            
            NLog.LogManager.Flush();
        }

        public void SetAutoStartShortcut()
        {
            try
            {
                if (SettingsContainer.GetSettingBool(SettingType.AutoStart, false))
                {
                    string location = System.Reflection.Assembly.GetEntryAssembly().Location;
                    // Quoting the path keeps it intact when it contains spaces; the value is named
                    // after the AppName label, the same name the else branch deletes.
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run",
                        SettingsMain.Label["AppName"], "\"" + location + "\"",
                        RegistryValueKind.String);
                }
                else
                {
                    using (RegistryKey run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                    {
                        // DeleteValue with false does nothing when the value is absent; if
                        // OpenSubKey returns null because the Run key is missing, the resulting
                        // exception lands in the catch below.
                        run.DeleteValue(SettingsMain.Label["AppName"], false);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Unable to set up(/clean up) auto startup links");
            }
        }
    }
}
