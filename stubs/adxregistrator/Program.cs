// Stands in for Add-in Express's registrator (adxregistrator.exe), which PluginManager runs from the
// program's folder to register or unregister the Outlook add-in for the current user. It handles the
// arguments PluginManager passes:
//   /install="<add-in dll>" /privileges=user /returnExitCode=true /LogFileLocation="<log file>"
//   /uninstall="<add-in dll>" /privileges=user /returnExitCode=true /LogFileLocation="<log file>"
// It finds the add-in module in the dll by reflection (the public class with a ProgId deriving from
// ADXAddinModule) and, as regasm does, calls the module's [ComRegisterFunction] / [ComUnregisterFunction]
// method, which hands on to ADXAddinModule.ADXRegister / ADXUnregister: they write / remove
// HKCU\Software\Microsoft\Office\Outlook\Addins\<ProgId> (LoadBehavior 3 and the values Outlook reads).
// The add-in module itself is not created. Appends to the log file; exit code 0 on success, 1 on failure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AddinExpress.Registrator
{
    static class Program
    {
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
                Type registerAttribute = install ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
                MethodInfo register = module.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(m => m.IsDefined(registerAttribute));
                if (register == null)
                {
                    throw new ApplicationException(string.Format("{0} has no {1} method", module.FullName, registerAttribute.Name));
                }
                register.Invoke(null, new object[] { module });
                Log(logFile, string.Format("{0} {1}", install ? "Registered" : "Unregistered", module.FullName));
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
