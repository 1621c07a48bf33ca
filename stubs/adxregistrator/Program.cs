// Stands in for Add-in Express's registrator (adxregistrator.exe), which PluginManager runs from the
// program's folder to register or unregister the Outlook add-in for the current user. It handles the
// arguments PluginManager passes:
//   /install="<add-in dll>" /privileges=user /returnExitCode=true /LogFileLocation="<log file>"
//   /uninstall="<add-in dll>" /privileges=user /returnExitCode=true /LogFileLocation="<log file>"
// /install writes HKCU\Software\Microsoft\Office\Outlook\Addins\<ProgId of the add-in module> with the
// values Outlook reads (LoadBehavior 3 = load at startup), /uninstall removes that key. The add-in
// module is found by reflection (the public class with a ProgId deriving from ADXAddinModule); the
// add-in itself is not run. Exit code 0 on success, 1 on failure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AddinExpress.Registrator
{
    static class Program
    {
        private const string addinsKey = @"Software\Microsoft\Office\Outlook\Addins\";
        private const string moduleBaseType = "AddinExpress.MSO.ADXAddinModule";

        static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                options[(eq < 0 ? arg : arg.Substring(0, eq)).TrimStart('/')] = eq < 0 ? "" : arg.Substring(eq + 1);
            }
            string logFile;
            options.TryGetValue("LogFileLocation", out logFile);

            try
            {
                string dll;
                bool install = options.TryGetValue("install", out dll);
                if (!install && !options.TryGetValue("uninstall", out dll))
                {
                    throw new ArgumentException("Usage: adxregistrator /install=<add-in dll> | /uninstall=<add-in dll> [/LogFileLocation=<log file>]");
                }

                Assembly assembly = Assembly.LoadFrom(dll);
                Type module = assembly.GetExportedTypes().FirstOrDefault(t => IsAddinModule(t) && t.GetCustomAttribute<ProgIdAttribute>() != null);
                if (module == null)
                {
                    throw new ApplicationException("No add-in module with a ProgId in " + dll);
                }
                string keyName = addinsKey + module.GetCustomAttribute<ProgIdAttribute>().Value;

                if (install)
                {
                    string friendlyName = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly.GetName().Name;
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
                    {
                        key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                        key.SetValue("FriendlyName", friendlyName, RegistryValueKind.String);
                        key.SetValue("Description", assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? "", RegistryValueKind.String);
                    }
                }
                else
                {
                    Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
                }
                Log(logFile, string.Format("{0} {1}: HKEY_CURRENT_USER\\{2}", install ? "Registered" : "Unregistered", module.FullName, keyName));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Log(logFile, "Failed: " + e);
                return 1;
            }
        }

        private static bool IsAddinModule(Type type)
        {
            for (Type t = type.BaseType; t != null; t = t.BaseType)
            {
                if (t.FullName == moduleBaseType)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Log(string logFile, string message)
        {
            if (string.IsNullOrEmpty(logFile))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile)));
            File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, message, Environment.NewLine));
        }
    }
}
