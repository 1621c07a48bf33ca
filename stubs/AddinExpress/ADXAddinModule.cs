// Stands in for Add-in Express's AddinExpress.MSO.ADXAddinModule: the component an Office add-in
// module derives from. Office's calls to the add-in (connection, start-up complete, begin shutdown,
// disconnection) are the public On* methods here, which raise the module's events; a host (a test,
// the example) calls them as Outlook would. ADXRegister/ADXUnregister write and remove the add-in's
// key under HKCU\Software\Microsoft\Office\Outlook\Addins that Outlook reads at start.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);

    public enum ADXOfficeHostApp
    {
        ohaOutlook
    }

    public class ADXAddinModule : Component
    {
        private const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins\";

        public static ADXAddinModule CurrentInstance { get; private set; }

        public string Description { get; set; }
        public string AddinName { get; set; }
        public bool DisplayAlerts { get; set; }
        public bool HandleShortcuts { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }
        /// <summary>The host's application object, given to OnConnection.</summary>
        public object HostApplication { get; private set; }

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;
        public event ADXEvents_EventHandler AddinFinalize;

        public ADXAddinModule()
        {
            CurrentInstance = this;
        }

        public virtual IContainer GetContainer()
        {
            return null;
        }

        public virtual void UninstallControls()
        {
        }

        /// <summary>The host loads the add-in: HostApplication is set and AddinInitialize raised.</summary>
        public void OnConnection(object application)
        {
            HostApplication = application;
            AddinInitialize?.Invoke(this, EventArgs.Empty);
        }

        public void OnStartupComplete()
        {
            AddinStartupComplete?.Invoke(this, EventArgs.Empty);
        }

        public void OnBeginShutdown()
        {
            AddinBeginShutdown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The host unloads the add-in: AddinFinalize is raised and HostApplication dropped.</summary>
        public void OnDisconnection()
        {
            AddinFinalize?.Invoke(this, EventArgs.Empty);
            HostApplication = null;
        }

        /// <summary>Registers the module type t for Outlook: its ProgId key with LoadBehavior 3 (load at start).</summary>
        public static void ADXRegister(Type t)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddinsKey + ProgIdOf(t)))
            {
                key.SetValue("FriendlyName", t.FullName);
                key.SetValue("Description", t.FullName);
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }

        public static void ADXUnregister(Type t)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinsKey + ProgIdOf(t), false);
        }

        private static string ProgIdOf(Type t)
        {
            ProgIdAttribute progId = (ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute));
            return progId != null ? progId.Value : t.FullName;
        }
    }
}
