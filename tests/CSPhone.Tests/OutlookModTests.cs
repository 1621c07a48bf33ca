/*
 * Starts the tray's NMQServer on one UI thread and the Outlook add-in on another, then checks what
 * passes between them. The constructor binds the server, fills the Outlook session with a contacts
 * folder and an Exchange address list, and starts the add-in. It then blocks until the add-in's
 * first notification, the contact groups, reaches the server. Notifications the server receives
 * are queued for the test thread, and notifications the tray sends go to the last client key seen.
 * Dispose shuts down the add-in, then the server, then both threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AddinExpress.MSO;
using CSPhone.Common;
using CSPhone.Controller;
using CSPhone.Model;
using CSPhoneLib.Model;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace CSPhone.Tests
{
    /// <summary>
    /// The Outlook add-in (OutlookMod) loaded into the stand-in Outlook, its start-up raised on a UI
    /// thread of its own, talking to the tray's NMQServer run as MainWindow runs it on its UI thread:
    /// Base_Port saved on bind, the login state sent to each client that connects. Needs a display
    /// (WinForms): run under xvfb-run.
    /// </summary>
    [Collection("NMQ")]
    public class OutlookModTests : IDisposable
    {
        /// <summary>
        /// Bounds every blocking wait and polling loop, so a stalled exchange fails its assertion
        /// instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(20);
        private readonly UiThread ui = new UiThread();
        private readonly UiThread tray = new UiThread();
        private NMQServer server;
        /// <summary>
        /// Written on the tray thread when the add-in connects, and read by tests to address
        /// notifications to it.
        /// </summary>
        private string clientKey;
        /// <summary>
        /// Hands notifications from the tray thread's handler to the test thread, in arrival order.
        /// </summary>
        private readonly BlockingCollection<ProtoNotification> serverReceived = new BlockingCollection<ProtoNotification>();
        private readonly Outlook.Application outlook = new Outlook.Application();
        /// <summary>
        /// Kept as a field so tests can compare its EntryID, give it an e-mail address and count
        /// its displays.
        /// </summary>
        private readonly Outlook.ContactItem ann = new Outlook.ContactItem { FullName = "Ann Smith", BusinessTelephoneNumber = "(555) 010-1001", MobileTelephoneNumber = "555 010 2001" };
        private OutlookMod module;
        private readonly ProtoNotification contactsSent;

        public OutlookModTests()
        {
            // A constructor that throws leaves xUnit no instance to dispose, so the catch below
            // stops the threads and server itself.
            try
            {
                // The port must be saved before the add-in starts, so the constructor waits for
                // OnBind.
                var bound = new ManualResetEventSlim();
                tray.Run(() =>
                {
                    // Current is the tray UiThread here, so the server raises its events on that
                    // thread.
                    server = new NMQServer(SynchronizationContext.Current);
                    server.OnBind += port => { SettingsContainer.SetSettingInt(SettingType.Base_Port, port, true); bound.Set(); };
                    server.OnClientConnected += key =>
                    {
                        clientKey = key;
                        server.SendNotification(key, ProtoNotification.CreateBuilder().SetConnectionStatus((uint)LoginStateType.Active).Build());
                    };
                    server.OnReceiveNotification += (key, ntfy) => serverReceived.Add(ntfy);
                });
                Assert.True(bound.Wait(wait), "server did not bind");

                Outlook.MAPIFolder contacts = new Outlook.MAPIFolder("Contacts");
                contacts.Items.Add(ann);
                contacts.Items.Add(new Outlook.ContactItem { FullName = "Bob Jones", HomeTelephoneNumber = "555-010-1002" });
                // The folder serves both as Outlook's default contacts folder and as an Outlook
                // address list; the second list stands for the Exchange directory.
                outlook.Session.DefaultFolders[Outlook.OlDefaultFolders.olFolderContacts] = contacts;
                outlook.Session.AddressLists.Add(new Outlook.AddressList("Contacts", Outlook.OlAddressListType.olOutlookAddressList, contacts));
                Outlook.AddressList gal = new Outlook.AddressList("Global Address List", Outlook.OlAddressListType.olExchangeGlobalAddressList);
                gal.AddressEntries.Add(new Outlook.AddressEntry
                {
                    ID = "carl", Address = "carl@example.com",
                    ExchangeUser = new Outlook.ExchangeUser { ID = "carl", Name = "Carl Brown", PrimarySmtpAddress = "carl@example.com", BusinessTelephoneNumber = "555-010-1003" }
                });
                outlook.Session.AddressLists.Add(gal);

                // OnConnection comes before OnStartupComplete, and both run on the add-in's own UI
                // thread.
                ui.Run(() =>
                {
                    module = new OutlookMod();
                    module.OnConnection(outlook);
                    module.OnStartupComplete();
                });
                contactsSent = ServerReceives();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Fields may still be null when this runs from the constructor's catch. The add-in is
            // shut down before the server goes, and the threads are stopped last because Run needs
            // the UI thread's queue.
            if (module != null) ui.Run(() => { module.OnBeginShutdown(); module.OnDisconnection(); });
            if (server != null) server.Dispose();
            ui.Dispose();
            tray.Dispose();
        }

        private ProtoNotification ServerReceives()
        {
            ProtoNotification received;
            Assert.True(serverReceived.TryTake(out received, wait), "server received nothing");
            return received;
        }

        private T Component<T>(Func<T, bool> match) where T : ADXRibbonControl
        {
            // First throws if no control matches, which fails the test.
            return module.GetContainer().Components.OfType<T>().First(match);
        }

        [Fact]
        public void StartUpSendsOutlookContactsAndTakesTheTrayState()
        {
            Assert.Equal(LoginStateType.Active, module.LoginState);
            Assert.True(contactsSent.ActionReplaceGroup);
            Assert.Equal(new[] { "Contacts", "Global Address List" }, contactsSent.GroupsList.Select(g => g.Name));
            ProtoGroupWrapper outlookContacts = contactsSent.GroupsList[0];
            Assert.Equal(new[] { "Ann Smith", "Bob Jones" }, outlookContacts.ContactsList.Select(c => c.Name));
            Assert.Equal(ann.EntryID, outlookContacts.ContactsList[0].Uniqueid);
            // Ann's business number arrives with type 1 and her mobile number with type 2.
            Assert.Equal(new[] { "(555) 010-1001/1", "555 010 2001/2" }, outlookContacts.ContactsList[0].PhonesList.Select(p => p.Number + "/" + p.Phonetype));
            // Single fails unless the directory list yields exactly one contact; its
            // PrimarySmtpAddress arrives as the LyncAddress.
            ProtoContactWrapper carl = contactsSent.GroupsList[1].ContactsList.Single();
            Assert.Equal("Carl Brown", carl.Name);
            Assert.Equal("carl@example.com", carl.LyncAddress);
        }

        [Fact]
        public void CallViaListsTheSelectedContactsNumbersAndCallsTheClickedOne()
        {
            // The tray's directory knows Ann's mobile as available: that number moves to the top.
            server.SendNotification(clientKey, ProtoNotification.CreateBuilder().SetActionReplaceGroup(true)
                .AddGroups(ProtoGroupWrapper.CreateBuilder().SetUniqueid("Company").SetName("Company")
                    .AddContacts(ProtoContactWrapper.CreateBuilder().SetName("Ann Smith").SetUniqueid("a1")
                        .AddPhones(ProtoPhoneWrapper.CreateBuilder().SetNumber("555 010 2001").SetPhonetype((uint)PhoneType.Mobile).SetStatus((uint)PhoneStatusType.Available))))
                .Build());
            ADXRibbonMenu callVia = Component<ADXRibbonMenu>(menu => menu.Dynamic);
            List<ADXRibbonControl> items = null;
            DateTime deadline = DateTime.Now + wait;
            // The tray's group arrives asynchronously, so the menu is rebuilt every 100 ms until
            // its first item has an image other than -1 or the deadline passes.
            do
            {
                Thread.Sleep(100);
                ui.Run(() => items = callVia.Create(new Outlook.Selection(ann)).ToList());
            } while (items[0].Image == -1 && DateTime.Now < deadline);

            // Description holds the bare number, and the mobile number now leads because the tray
            // reports it available.
            Assert.Equal(new[] { "555 010 2001", "(555) 010-1001" }, items.Select(i => i.Description));
            Assert.StartsWith("Mobile: ", items[0].Caption);
            Assert.Equal(16, items[0].Image);
            Assert.StartsWith("Business: ", items[1].Caption);

            // Clicking the second item places a call to the business number, which the server then
            // receives.
            ui.Run(() => ((ADXRibbonButton)items[1]).Click(new Outlook.Selection(ann)));
            ProtoNotification call = ServerReceives();
            Assert.True(call.ActionCallNumber);
            Assert.Equal("(555) 010-1001", call.Phone.Number);
        }

        [Fact]
        public void DialNumberShowsTheTraysSearchWindow()
        {
            ADXRibbonButton dial = Component<ADXRibbonButton>(button => button.Caption == "Dial Number");
            ui.Run(() => dial.Click(null));
            Assert.True(ServerReceives().ActionShowSearchWindow);
        }

        [Fact]
        public void MailContactsNameTheSenderAndNoneForADraft()
        {
            // The sender's address differs from this one only in case, yet it still matches Ann.
            ann.Email1Address = "ann@example.com";
            List<Contact> contacts = null;
            var received = new Outlook.MailItem { Sender = new Outlook.AddressEntry { Address = "Ann@Example.com" } };
            ui.Run(() => contacts = module.GetContacts(new Outlook.Inspector { CurrentItem = received }));
            // Ann yields one entry, with her business number.
            Assert.Equal(new[] { "Ann Smith/(555) 010-1001" }, contacts.Select(c => c.name + "/" + c.phone));
            // A mail being composed has no sender yet.
            ui.Run(() => contacts = module.GetContacts(new Outlook.Inspector { CurrentItem = new Outlook.MailItem() }));
            Assert.Empty(contacts);
        }

        [Fact]
        public void ShowContactCardDisplaysThatContact()
        {
            // The card is shown on the add-in's thread after the notification arrives, so the test
            // polls the display count.
            server.SendNotification(clientKey, ProtoNotification.CreateBuilder().SetShowContactCard(true).SetEntryID(ann.EntryID).Build());
            DateTime deadline = DateTime.Now + wait;
            while (ann.DisplayCount == 0 && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(1, ann.DisplayCount);
        }
    }
}
