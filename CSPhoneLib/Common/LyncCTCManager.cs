/*
 * Registers the running program as a click-to-call application by writing keys under
 * HKEY_LOCAL_MACHINE. The same subkey name sits under three client branches, and every public
 * method applies one primitive to all three branches in both the 64-bit and the 32-bit registry
 * view, six keys in all. CheckLyncCTC wraps CheckCTC, EnableLyncCTC wraps PutCTC and
 * DisableLyncCTC wraps DelCTC, and each wrapper catches and logs exceptions. The message strings
 * are texts for callers to show after an enable or disable attempt.
 */
using Microsoft.Win32;
using System;
using NLog;

namespace CSPhone.Common
{
    public class LyncCTCManager
    {

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The three paths are relative to HKEY_LOCAL_MACHINE and end in the same braced
        /// identifier. Only the branch before SessionManager differs, so the keys are written,
        /// checked and removed as a set.
        /// </summary>
        private static string keyLync2010 = @"Software\Microsoft\Communicator\SessionManager\Apps\{005C0156-50C7-483B-8244-DE45BFB2DDAA}";
        private static string keyLync15   = @"Software\Microsoft\Office\15.0\Lync\SessionManager\Apps\{005C0156-50C7-483B-8244-DE45BFB2DDAA}";
        private static string keyLync16   = @"Software\Microsoft\Office\16.0\Lync\SessionManager\Apps\{005C0156-50C7-483B-8244-DE45BFB2DDAA}";

        /// <summary>
        /// This is the absolute path of the process's entry assembly, read once when the class is
        /// first used. It is written both as the install path and inside the launch command.
        /// </summary>
        public static string selfExe = System.Reflection.Assembly.GetEntryAssembly().Location;

        public static string messageEnableSuccess = "Click-to-call from Microsoft Skype for Business has been enabled!" + "\n\nYou need to restart your Microsoft Skype for Business to start using click-to-call." ;
        public static string messageEnableFailure = "Warning! Click-to-call from Microsoft Skype for Business has NOT been enabled!";

        public static string messageDisableSuccess = "Click-to-call from Microsoft Skype for Business has been disabled!" + "\n\nYou need to restart your Microsoft Skype for Business for this change to take effect.";
        public static string messageDisableFailure = "Warning! Click-to-call from Microsoft Skype for Business has NOT been disabled!";

        /// <summary>
        /// This text is for the case where no registration was found, so nothing was removed.
        /// </summary>
        public static string messageNeedNotUninstall = "Click-to-call from Microsoft Skype for Business was not enabled!" + "\n\nNo action performed.";

        /// <summary>
        /// Opens the key read-only in the given view and reports only whether it exists. The values
        /// inside are not checked, so an empty key still counts as present.
        /// </summary>
        public static bool CheckCTC(RegistryView view, string keyName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                if (baseKey != null)
                {
                    using ( RegistryKey key = baseKey.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (key != null)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// CreateSubKey opens the key when it exists and creates it otherwise, so a repeated call
        /// overwrites the values instead of failing. Writing under HKEY_LOCAL_MACHINE normally
        /// needs administrator rights, and a denial reaches the caller as an exception.
        /// </summary>
        public static void PutCTC(RegistryView view, string keyName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                using (RegistryKey key = baseKey.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    // With AppFullName A, Name becomes "Call with A" and HelpMessage becomes "You
                    // can click-to-call using A.".
                    key.SetValue("Name", "Call with " + CSPhoneSettings.SettingsMain.Label["AppFullName"]);
                    key.SetValue("HelpMessage", "You can click-to-call using " + CSPhoneSettings.SettingsMain.Label["AppFullName"] + ".");
                    key.SetValue("ApplicationType", 0, RegistryValueKind.DWord);
                    key.SetValue("ApplicationInstallPath", selfExe);
                    // For selfExe C:\P\app.exe this writes "C:\P\app.exe" (quoted) followed by
                    // lync: %contact-id%. The %contact-id% token is stored literally and not
                    // expanded here.
                    key.SetValue("Path", string.Format("\"{0}\" lync: %contact-id%", selfExe));
                    key.SetValue("SessionType", 0, RegistryValueKind.DWord);
                    key.SetValue("ExtensibleMenu", "ConversationWindowActions;MainWindowRightClick;ConversationWindowRightClick");
                }
            }
        }

        /// <summary>
        /// Passing false to DeleteSubKeyTree turns a missing key into a no-op rather than an error,
        /// so disabling succeeds even when nothing was registered.
        /// </summary>
        public static void DelCTC(RegistryView view, string keyName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                baseKey.DeleteSubKeyTree(keyName, false);
            }
        }

        public static bool CheckLyncCTC()
        {
            try
            {
                // The || chain stops at the first key found, so no further views or branches are
                // opened once one matches.
                return CheckCTC(RegistryView.Registry64, keyLync2010) ||
                       CheckCTC(RegistryView.Registry64, keyLync15  ) ||
                       CheckCTC(RegistryView.Registry64, keyLync16  ) ||
                       CheckCTC(RegistryView.Registry32, keyLync2010) ||
                       CheckCTC(RegistryView.Registry32, keyLync15  ) ||
                       CheckCTC(RegistryView.Registry32, keyLync16  );
            }
            catch (Exception e)
            {
                logger.ErrorException("Exception checking click-to-call from Skype for Business", e);
            }
            return true;
        }

        public static bool EnableLyncCTC()
        {
            try
            {
                // The six writes run in order with no rollback. If one throws, the keys already
                // written stay in place and the method returns false.
                PutCTC(RegistryView.Registry64, keyLync2010);
                PutCTC(RegistryView.Registry64, keyLync15  );
                PutCTC(RegistryView.Registry64, keyLync16  );
                PutCTC(RegistryView.Registry32, keyLync2010);
                PutCTC(RegistryView.Registry32, keyLync15  );
                PutCTC(RegistryView.Registry32, keyLync16  );
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorException("Exception enabling click-to-call from Skype for Business", e);
            }
            return false;
        }

        public static bool DisableLyncCTC()
        {
            try
            {
                // As with enabling, a failure part way through leaves the earlier keys deleted and
                // the later ones untouched.
                DelCTC(RegistryView.Registry64, keyLync2010);
                DelCTC(RegistryView.Registry64, keyLync15  );
                DelCTC(RegistryView.Registry64, keyLync16  );
                DelCTC(RegistryView.Registry32, keyLync2010);
                DelCTC(RegistryView.Registry32, keyLync15  );
                DelCTC(RegistryView.Registry32, keyLync16  );
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorException("Exception disabling click-to-call from Skype for Business", e);
            }
            return false;
        }

    }
}
