using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CSPhone.Common;
using CSPhone.Controller;
using CSPhone.Model;
using CSPhoneLib.Model;
using Xunit;

namespace CSPhone.Tests
{
    /// <summary>
    /// Each tray these classes start saves its port in the one Base_Port setting its clients read:
    /// they never run side by side.
    /// </summary>
    [CollectionDefinition("NMQ", DisableParallelization = true)]
    public class NmqCollection { }

    /// <summary>
    /// The tray's NMQServer and an NMQClient (tel: handler, Outlook add-in) on 127.0.0.1; the client
    /// finds the server through the Base_Port setting that the tray saves on bind.
    /// </summary>
    [Collection("NMQ")]
    public class NmqTests : IDisposable
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(20);
        private readonly UiThread context = new UiThread();
        private NMQServer server;
        private NMQClient client;
        private string clientKey;
        private readonly BlockingCollection<KeyValuePair<string, ProtoNotification>> serverReceived = new BlockingCollection<KeyValuePair<string, ProtoNotification>>();
        private readonly BlockingCollection<ProtoNotification> clientReceived = new BlockingCollection<ProtoNotification>();
        private readonly BlockingCollection<string> clientStates = new BlockingCollection<string>();

        public NmqTests()
        {
            try
            {
                server = StartTray();
                var connected = new ManualResetEventSlim();
                client = new NMQClient(context);
                client.OnStateChanged += state => { clientStates.Add(state); if (state == "Connected") connected.Set(); };
                client.OnReceiveNotification += ntfy => clientReceived.Add(ntfy);
                Assert.True(connected.Wait(wait), "client did not connect");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>The tray's server, created and subscribed on its UI thread as MainWindow does, so OnBind, posted there, finds its handler.</summary>
        private NMQServer StartTray()
        {
            NMQServer tray = null;
            var bound = new ManualResetEventSlim();
            context.Run(() =>
            {
                tray = new NMQServer(context);
                // As MainWindow.OnServerBind.
                tray.OnBind += port => { SettingsContainer.SetSettingInt(SettingType.Base_Port, port, true); bound.Set(); };
                tray.OnClientConnected += key => clientKey = key;
                tray.OnReceiveNotification += (key, ntfy) => serverReceived.Add(new KeyValuePair<string, ProtoNotification>(key, ntfy));
            });
            Assert.True(bound.Wait(wait), "server did not bind");
            return tray;
        }

        public void Dispose()
        {
            if (client != null) client.Dispose();
            if (server != null) server.Dispose();
            context.Dispose();
        }

        private KeyValuePair<string, ProtoNotification> ServerReceives()
        {
            KeyValuePair<string, ProtoNotification> received;
            Assert.True(serverReceived.TryTake(out received, wait), "server received nothing");
            return received;
        }

        [Fact]
        public void TelLinkIsHandedToTheTray()
        {
            // As TelHandlerApplication.OnClientStateChanged.
            client.SendNotification(ProtoNotification.CreateBuilder()
                .SetActionTelNumber(true).SetTelNumber("tel:+15551234567").Build());

            var received = ServerReceives();
            Assert.Equal(clientKey, received.Key);
            Assert.True(received.Value.HasActionTelNumber && received.Value.ActionTelNumber);
            Assert.Equal("tel:+15551234567", received.Value.TelNumber);
        }

        [Fact]
        public void ClientFollowsTheTrayToItsNewPort()
        {
            // A new tray binds another port and saves it; the old one stops, telling its clients.
            NMQServer old = server;
            server = StartTray();
            old.Dispose();

            string state;
            do Assert.True(clientStates.TryTake(out state, wait), "client did not reconnect"); while (state != "Disconnected");
            do Assert.True(clientStates.TryTake(out state, wait), "client did not reconnect"); while (state != "Connected");
            TelLinkIsHandedToTheTray();
        }

        [Fact]
        public void ClientIsDisposedOnTheUiThreadWhenTheTrayStops()
        {
            // As a handler on the UI thread that gives up once the tray has gone.
            NMQClient leaving = client;
            client = null;
            Exception error = null;
            var disposed = new ManualResetEventSlim();
            leaving.OnStateChanged += state => {
                if (state != "Disconnected" || disposed.IsSet) return;
                try { leaving.Dispose(); } catch (Exception e) { error = e; }
                disposed.Set();
            };
            server.Dispose();
            server = null;
            // Handlers run in the order added, so the state is taken before the one above disposes.
            string state;
            do Assert.True(clientStates.TryTake(out state, wait), "client did not disconnect"); while (state != "Disconnected");
            // Less than the 20 s after which UiThread gives up on a Send, which would end a deadlock.
            Assert.True(disposed.Wait(TimeSpan.FromSeconds(10)), "Dispose did not return");
            Assert.Null(error);
        }

        [Fact]
        public void ConnectionStatusZeroReachesTheClient()
        {
            // As MainWindow's broadcast; Processing is the first state, sent as 0.
            server.SendNotificationToAll(new ProtoNotification.Builder().SetConnectionStatus((uint)LoginStateType.Processing).Build());

            ProtoNotification received;
            Assert.True(clientReceived.TryTake(out received, wait), "client received nothing");
            Assert.True(received.HasConnectionStatus);
            Assert.Equal(0u, received.ConnectionStatus);
            Assert.False(received.HasActionReplaceGroup);
        }

        [Fact]
        public void OutlookContactsAreFoundByNameAndNumber()
        {
            // As OutlookMod.ContactsFound builds it.
            ProtoNotification.Builder ntfy = ProtoNotification.CreateBuilder();
            ntfy.SetActionReplaceGroup(true);
            ProtoGroupWrapper.Builder gr = ProtoGroupWrapper.CreateBuilder();
            gr.SetUniqueid("Outlook");
            gr.SetName("Outlook");
            ProtoContactWrapper.Builder con = ProtoContactWrapper.CreateBuilder();
            con.SetName("Ann Smith");
            con.SetUniqueid("entry-1");
            con.SetIsOutlookContact(true);
            con.SetLyncAddress("");
            con.AddPhones(ProtoPhoneWrapper.CreateBuilder().SetNumber("(555) 123-4567").SetExt("").SetPhonetype((uint)PhoneType.Mobile));
            gr.AddContacts(con);
            ntfy.AddGroups(gr);
            client.SendNotification(ntfy.Build());

            // As MainWindow.OnServerReceiveNotification.
            var received = ServerReceives().Value;
            Assert.True(received.HasActionReplaceGroup && received.ActionReplaceGroup);
            var found = new BlockingCollection<List<ContactWrapper>>();
            using (AContactCache contactCache = new AContactCache(context))
            {
                contactCache.OnContactsFound += (search, param, contacts) => found.Add(contacts);
                contactCache.ReplaceGroups(received.GroupsList);

                foreach (string search in new[] { "smith", "5551234567" })
                {
                    contactCache.FindContacts(search, new List<ContactWrapper>(), null);
                    List<ContactWrapper> contacts;
                    Assert.True(found.TryTake(out contacts, wait), "search did not finish");
                    ContactWrapper ann = Assert.Single(contacts);
                    Assert.Equal("Ann Smith", ann.Name);
                    Assert.Equal("Outlook", ann.GroupName);
                    Assert.True(ann.IsOutlookContact);
                    Assert.Equal("(555) 123-4567", ann.Phones[PhoneType.Mobile].Number);
                }
            }
        }
    }
}
