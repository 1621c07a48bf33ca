/*
 * Turns an Outlook add-in on or off for the current user by running an external registrator
 * executable from the program's own folder. EnablePlugin and DisablePlugin build a command line
 * with /install or /uninstall, the add-in DLL path and a log path, and pass it to
 * RunRegistratorProcess. That method blocks until the process ends and turns every failure into an
 * exception, which the callers log and report as false. IsPluginEnabled walks the add-in's branch
 * under HKEY_CURRENT_USER with GetRegistryKey and checks one value. All paths are computed once,
 * when the class is first used.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using CSPhone;
using CSPhone.Common;
using NLog;

namespace CSPhone.Common
{
    public class PluginManager
    {

        private static Logger logger = LogManager.GetCurrentClassLogger();

        private static string entryAssemblyFileName = "CSPhoneOutlookPlugin.dll";
        /// <summary>
        /// The Replace call gives "CSPhoneOutlookPlugin.AddinModule", so the branch is
        /// Software\Microsoft\Office\Outlook\Addins\CSPhoneOutlookPlugin.AddinModule.
        /// </summary>
        private static string registryBranch = @"Software\Microsoft\Office\Outlook\Addins\" + entryAssemblyFileName.Replace(".dll", ".AddinModule");

        /// <summary>
        /// This is the longest wait, in milliseconds, before the registrator is killed. The calling
        /// thread blocks for up to this long.
        /// </summary>
        private static int registratorTimeoutMs = 15000;
        private static string registratorName = "adxregistrator.exe";
        /// <summary>
        /// The log path is built from the Path setting at type initialization, so first use of this
        /// class reads that setting. With its default of empty text, Path.Combine yields the
        /// relative path logs\OutlookPluginRegistrator.log.
        /// </summary>
        private static string registratorLogPath = Path.Combine(SettingsContainer.GetSetting(SettingType.Path), "logs\\OutlookPluginRegistrator.log");

        /// <summary>
        /// Both the registrator and the add-in DLL are looked up beside the entry assembly.
        /// </summary>
        private static string installationFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
        private static string registratorPath = Path.Combine(installationFolder, registratorName);
        private static string connectorPath = Path.Combine(installationFolder, entryAssemblyFileName);

        public static string messageEnableSuccess = "Microsoft Outlook plug-in has been enabled!" + "\n\nYou need to restart your Microsoft Outlook to start using the plug-in.";
        public static string messageEnableFailure = "Warning! Microsoft Outlook plug-in has NOT been enabled!";

        public static string messageDisableSuccess = "Microsoft Outlook plug-in has been disabled!" + "\n\nYou need to restart your Microsoft Outlook for this change to take effect.";
        public static string messageDisableFailure = "Warning! Microsoft Outlook plug-in has NOT been disabled!";

        /// <summary>
        /// Walks keyPath one backslash-separated name at a time from rootKey. It returns null as
        /// soon as a level is missing, or after logging an exception. The returned key belongs to
        /// the caller to dispose.
        /// </summary>
        private static RegistryKey GetRegistryKey(RegistryKey rootKey, string keyPath, bool writable = false)
        {
            try
            {
                string[] keyPathEntityList = keyPath.Split(@"\".ToCharArray());

                RegistryKey key = rootKey;
                for (int i = 0; key != null && i < keyPathEntityList.Length; i++)
                {
                    RegistryKey parent = key;
                    // Only the final level gets the writable flag. For example, "A\B\C" with
                    // writable true opens A and B read-only and C writable.
                    key = key.OpenSubKey(keyPathEntityList[i], writable && (i == keyPathEntityList.Length - 1));
                    // Each key opened on the way is closed once its child is open; the root stays open.
                    if (parent != rootKey) parent.Dispose();
                }

                return key;

            }
            catch (Exception e)
            {
                logger.ErrorException(
                    string.Format("An exception has occurred while trying to get registry key: rootKey={0}, keyPath={1}", rootKey.ToString(), keyPath),
                    e);
            }
            return null;
        }

        public static bool IsPluginEnabled
        {
            get 
            {
                try
                {
                    // The using block also accepts the null that GetRegistryKey returns for a
                    // missing branch.
                    using (RegistryKey branch = GetRegistryKey(Microsoft.Win32.Registry.CurrentUser, registryBranch))
                    {
                        // The as int? conversion only matches a DWORD value. A value of 3 gives
                        // true, while 2 or a missing value gives false. A string "3" converts to
                        // null and so also gives false.
                        return (branch != null) && (branch.GetValue("LoadBehavior", null) as int? == 3);
                    }
                }
                catch (Exception e)
                {
                    logger.ErrorException("Exeption checking Outlook plug-in status", e);
                }
                return false;
            }
        }

        private static void RunRegistratorProcess(string param)
        {
            logger.Debug("Running registrator process: {0} {1}", registratorPath, param);
            // Process.Start can return null, which is checked below; a missing executable throws
            // instead. Both cases reach the caller's catch.
            using (Process p = Process.Start(registratorPath, param))
            {
                if (p == null)
                {
                    throw new ApplicationException("Cannot create plug-in registrator process");
                }
                // On timeout the process is killed before the exception is thrown, and the using
                // block then releases the process handle.
                if (!p.WaitForExit(registratorTimeoutMs))
                {
                    p.Kill();
                    throw new ApplicationException(string.Format("Plug-in registrator process is not exited in {0} ms", registratorTimeoutMs));
                }
                // Any nonzero exit code, for example 1, counts as failure.
                if (p.ExitCode != 0)
                {
                    throw new ApplicationException(string.Format("Plug-in registrator process exited with exit code {0}", p.ExitCode));
                }
            }
        }

        public static bool EnablePlugin()
        {
            try
            {
                // Both paths are quoted so that paths containing spaces stay single arguments.
                RunRegistratorProcess(string.Format("/install=\"{0}\" /privileges=user /returnExitCode=true /LogFileLocation=\"{1}\"", connectorPath, registratorLogPath));
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorException("Exception enabling Outlook plug-in", e);
            }
            return false;
        }

        public static bool DisablePlugin()
        {
            try
            {
                RunRegistratorProcess(string.Format("/uninstall=\"{0}\" /privileges=user /returnExitCode=true /LogFileLocation=\"{1}\"", connectorPath, registratorLogPath));
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorException("Exception disabling Outlook plug-in", e);
            }
            return false;
        }

    }
}
