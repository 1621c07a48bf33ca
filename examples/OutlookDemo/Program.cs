using System;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookDemo
{
    /// <summary>
    /// Does Outlook's part for the add-in: an in-memory Outlook with a few contacts, the add-in
    /// module loaded into it and its start-up raised on a WinForms thread, as Outlook does. The
    /// module then connects to the tray program (CSPhone.exe) if one runs and sends it the contacts.
    /// Runs for the given number of seconds (default 10), printing the module's state, then shuts
    /// the module down.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            int seconds = args.Length > 0 ? int.Parse(args[0]) : 10;

            Outlook.Application outlook = new Outlook.Application();
            Outlook.MAPIFolder contacts = new Outlook.MAPIFolder("Contacts");
            contacts.Items.Add(new Outlook.ContactItem { FullName = "Ann Smith", BusinessTelephoneNumber = "(555) 010-1001", MobileTelephoneNumber = "555 010 2001" });
            contacts.Items.Add(new Outlook.ContactItem { FullName = "Bob Jones", HomeTelephoneNumber = "555-010-1002", Email1Address = "bob@example.com" });
            outlook.Session.DefaultFolders[Outlook.OlDefaultFolders.olFolderContacts] = contacts;
            outlook.Session.AddressLists.Add(new Outlook.AddressList("Contacts", Outlook.OlAddressListType.olOutlookAddressList, contacts));

            CSPhone.OutlookMod module = new CSPhone.OutlookMod();
            Timer timer = new Timer { Interval = 1000 };
            timer.Tick += (sender, e) =>
            {
                Console.WriteLine("{0:T} add-in state: {1}", DateTime.Now, module.LoginState);
                if (--seconds <= 0)
                {
                    timer.Stop();
                    module.OnBeginShutdown();
                    module.OnDisconnection();
                    Application.ExitThread();
                }
            };
            module.OnConnection(outlook);
            Console.WriteLine("Add-in loaded: " + module.Description);
            // Outlook raises start-up from its running message loop.
            timer.Start();
            Application.Idle += StartUp;
            void StartUp(object sender, EventArgs e)
            {
                Application.Idle -= StartUp;
                module.OnStartupComplete();
                Console.WriteLine("Start-up complete");
            }
            Application.Run();
        }
    }
}
