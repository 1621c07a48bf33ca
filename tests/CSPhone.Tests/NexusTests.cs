/*
 * Runs the client's notification and desk-phone managers against a separate NexusServer process,
 * which the fixture starts on a free loopback port. The fixture polls the server's /phones
 * endpoint until it answers, then offers an HTTP helper that can ring a phone, hang it up or read
 * what the phone was told. Each test logs in with a DID and PIN, then waits on one AutoResetEvent
 * that the handlers it cares about set, rechecking a condition over locked lists of phone ids. For
 * phone operations a PhoneManager is built from the logged-in phone's registration and dial data.
 * The test then compares the commands the server logged after that point with the expected vendor
 * command or key sequence. Dispose hangs up all three phones so that each test starts with idle
 * phones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CSPhone.Common;
using CSPhone.Controller;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CSPhone.Tests
{
    /// <summary>
    /// Runs stubs/NexusServer (notification server and desk phones) on a free port of 127.0.0.1
    /// with its own nexus-data.json, and stops it after the tests.
    /// </summary>
    public class NexusServerFixture : IDisposable
    {
        /// <summary>
        /// The running server: Start assigns a new process each time, and Stop kills whichever
        /// process is current.
        /// </summary>
        private Process process;
        /// <summary>
        /// Collects lines from both redirected streams, which arrive on other threads, hence the
        /// lock; it is read only to build the start-failure message.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Picked once per fixture and never changed, so a Start after a Stop brings the server
        /// back at the same WsAddress that the tests have already put in the settings.
        /// </summary>
        public readonly int Port = FreePort();
        public string WsAddress { get { return "ws://127.0.0.1:" + Port + "/nexus"; } }

        /// <summary>
        /// xUnit creates this class fixture once for all NexusTests and disposes it after them, so
        /// one server process serves the whole class.
        /// </summary>
        public NexusServerFixture()
        {
            Start();
        }

        /// <summary>Starts the stand-in on Port and waits until it answers.</summary>
        public void Start()
        {
            // The test project builds it first (ProjectReference); its output is under stubs/NexusServer/bin.
            string dir = Path.GetDirectoryName(typeof(NexusServerFixture).Assembly.Location);
            while (!Directory.Exists(Path.Combine(dir, "stubs", "NexusServer", "bin"))) dir = Path.GetDirectoryName(dir);
            // Takes the newest NexusServer.dll under bin by write time, across every configuration
            // folder; First throws if none has been built.
            string dll = Directory.GetFiles(Path.Combine(dir, "stubs", "NexusServer", "bin"), "NexusServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            // Starts the server through the dotnet host with --urls, so it listens only on
            // loopback at Port; redirecting its output requires UseShellExecute to be false.
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls http://127.0.0.1:" + Port) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            DataReceivedEventHandler keep = (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            // Reading asynchronously keeps the child's output pipes drained while the tests run.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls every 200 ms for up to 30 s. A WebException means the server is not listening
            // yet or returned an error status, since GetResponse throws in both cases. The loop
            // stops early if the process has exited, and the failure message carries everything
            // the process printed.
            for (DateTime until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200)) {
                try { Http("GET", "/phones"); return; } catch (WebException) {
                    if (DateTime.Now > until || process.HasExited) throw new Exception("NexusServer did not start:\n" + output);
                }
            }
        }

        /// <summary>
        /// Lets the OS choose a port by binding port 0, reads the port number and releases it;
        /// NoServerEndsUnavailable uses this to get an address where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Sends one request and returns the response body as text; a non-success status surfaces
        /// as a WebException from GetResponse.
        /// </summary>
        public string Http(string method, string path)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = method;
            req.Timeout = req.ReadWriteTimeout = 5000;
            // POST requests here carry no body, so the content length is declared as zero.
            if (method == "POST") req.ContentLength = 0;
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream()))
                return r.ReadToEnd();
        }

        /// <summary>What the desk phone was told, in order.</summary>
        public List<JToken> Commands(string puid)
        {
            // The phone's JSON object holds a commands array, where each element is one request
            // the desk phone received.
            return JObject.Parse(Http("GET", "/phones/" + puid))["commands"].ToList();
        }

        /// <summary>The server goes down as a crashed process does: its connections drop.</summary>
        public void Stop()
        {
            // Kills the process and waits up to 5 s. Any exception is swallowed, so a Stop after
            // the process has already exited, or before any process was started, does not fail the
            // caller.
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// NotificationManager and PhoneManager joined as MainWindow joins them, against the stand-in.
    /// </summary>
    public class NexusTests : IClassFixture<NexusServerFixture>, IDisposable
    {
        // From stubs/NexusServer/nexus-data.json.
        const string AliceDid = "5550100101", AlicePin = "1011";   // p101, Polycom_VVX500
        const string BobDid = "5550100102", BobPin = "1022";       // p102, Cisco_SPA504
        const string CarolDid = "5550100103", CarolPin = "1033";   // p103, Yealink_T46G

        private readonly NexusServerFixture server;
        /// <summary>
        /// Every manager is created on this context, and most of their state is read through its
        /// Run; it is disposed last, after the managers.
        /// </summary>
        private readonly UiThread context = new UiThread();
        private NotificationManager nm;
        private PhoneManager pm;
        /// <summary>
        /// Written by the state handler and read by the test thread in Until; volatile makes the
        /// latest write visible there.
        /// </summary>
        private volatile NotificationManagerState lastState;
        /// <summary>
        /// Set by the enterprise handler; LostServerIsLoggedInAgainWhenItComesBack clears it so it
        /// can wait for a second login.
        /// </summary>
        private volatile bool enterpriseDone;
        /// <summary>
        /// Phone ids reported by each event. Handlers append them under the list's lock, and the
        /// test thread reads them with Has.
        /// </summary>
        private readonly List<string> lastCallChanged = new List<string>(), callsChanged = new List<string>(), mwiChanged = new List<string>();
        /// <summary>
        /// Operation results in arrival order; tests index them by position, for example refusal,
        /// refusal, then success in the transfer test.
        /// </summary>
        private readonly List<PhoneManagerState> responses = new List<PhoneManagerState>();
        /// <summary>Set by every event the tests wait for.</summary>
        private readonly AutoResetEvent changed = new AutoResetEvent(false);
        /// <summary>
        /// Number of commands the server had logged for the phone when the PhoneManager was made;
        /// Commands skips that many.
        /// </summary>
        private int commandsBefore;

        /// <summary>
        /// xUnit makes a new instance for each test, so these settings are rewritten every time.
        /// This also restores the server address that NoServerEndsUnavailable changes. Zero delays
        /// let phone operations go out without waiting.
        /// </summary>
        public NexusTests(NexusServerFixture server)
        {
            this.server = server;
            SettingsContainer.SetSetting(SettingType.ServerAddress, server.WsAddress);
            SettingsContainer.SetSettingInt(SettingType.ClickToCallDelay, 0);
            SettingsContainer.SetSettingInt(SettingType.AnswerDelay, 0);
            SettingsContainer.SetSettingInt(SettingType.ReleaseDelay, 0);
            SettingsContainer.SetSettingInt(SettingType.ConnectToPhoneTimeout, 5000);
        }

        /// <summary>
        /// Managers are disposed before the context they were created on. Hanging up all three
        /// phones clears any ringing or placed call, so the next test begins with idle phones.
        /// </summary>
        public void Dispose()
        {
            if (pm != null) pm.Dispose();
            if (nm != null) nm.Dispose();
            context.Dispose();
            foreach (var puid in new[] { "p101", "p102", "p103" }) server.Http("POST", "/phones/" + puid + "/hangup");
        }

        /// <summary>Waits, up to 20 s, for a condition that the manager's events make true.</summary>
        private void Until(Func<bool> condition, string what)
        {
            // Checks the condition before waiting, so a condition that is already true returns at
            // once. A Set made before WaitOne stays signalled, so an event that fires between the
            // check and the wait is not lost.
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                TimeSpan left = until - DateTime.Now;
                // Reads as (time left && signalled) || condition. Once 20 s have passed, WaitOne
                // is skipped, and the condition gets one last check before the assertion fails; a
                // wait that times out also falls through to that check.
                Assert.True(left > TimeSpan.Zero && changed.WaitOne(left) || condition(), "Timed out waiting for " + what);
            }
        }

        /// <summary>
        /// Adds the item under the list's lock, then signals Until.
        /// </summary>
        private void Changed<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
            changed.Set();
        }

        /// <summary>As MainWindow: handlers, then address and DID from settings, the PIN, Reconnect.</summary>
        private void LogIn(string did, string pin)
        {
            // The DID goes through the settings and is read back, while the PIN is passed straight
            // in. All handlers are attached before Reconnect is called.
            SettingsContainer.SetSetting(SettingType.LoginDID, did);
            nm = new NotificationManager(context);
            nm.OnStateChanged += s => { lastState = s; changed.Set(); };
            nm.OnAfterEnterpriseEvent += () => { enterpriseDone = true; changed.Set(); };
            nm.OnPhoneLastCallChanged += puid => Changed(lastCallChanged, puid);
            nm.OnPhoneCallsChanged += puid => Changed(callsChanged, puid);
            nm.OnPhoneMwiChanged += puid => Changed(mwiChanged, puid);
            nm.ServerAddress = SettingsContainer.GetSetting(SettingType.ServerAddress);
            nm.LoginDID = SettingsContainer.GetSetting(SettingType.LoginDID);
            nm.LoginPassword = pin;
            nm.Reconnect();
        }

        private void LogInActive(string did, string pin)
        {
            LogIn(did, pin);
            // LoginWithDidAndPinIsActiveWithEnterpriseAndPhones shows that the phone list is
            // filled once this event has come, so callers can use the phone list right after this
            // wait.
            Until(() => enterpriseDone, "the ENTERPRISE event");
            // Runs after the events the enterprise event posted, so only later ones are recorded.
            context.Run(() => { lastCallChanged.Clear(); callsChanged.Clear(); });
        }

        /// <summary>As MainWindow.SetDialPhone: registration's prvIp, dialData and model of the user's phone.</summary>
        private void MakePhoneManager(string puid, string password = null)
        {
            // The stand-in keeps what each phone was told for the whole run.
            commandsBefore = server.Commands(puid).Count;
            // The phone entry is read and the PhoneManager is built on the context, the same
            // context its operations are later called on.
            context.Run(() => {
                var phone = nm.Phones[puid];
                // Dial username and password come from the phone's data unless a password is
                // passed in; WrongDialPasswordFailsAfterOneRetry passes "wrong". The address used
                // is the private IP from the phone's registration.
                pm = new PhoneManager(context, phone.Registration.privateIp, phone.Data.dialData.username,
                    password ?? phone.Data.dialData.password, phone.Data.model, puid);
                pm.OnOperationResponse += s => Changed(responses, s);
            });
        }

        private bool Has(List<string> list, string puid)
        {
            lock (list) return list.Contains(puid);
        }

        /// <summary>What the desk phone was told during this test.</summary>
        private List<JToken> Commands(string puid)
        {
            // Drops the first commandsBefore entries; for example, with 4 logged before and 5 now,
            // only the fifth is returned.
            return server.Commands(puid).Skip(commandsBefore).ToList();
        }

        private PhoneManagerState[] Responses()
        {
            // Copies the list under the lock, so callers index a stable snapshot while handlers
            // may still be adding.
            lock (responses) return responses.ToArray();
        }

        [Fact]
        public void LoginWithDidAndPinIsActiveWithEnterpriseAndPhones()
        {
            LogIn(AliceDid, AlicePin);
            Until(() => enterpriseDone, "the ENTERPRISE event");
            context.Run(() => {
                Assert.Equal(LoginStateType.Active, lastState.state);
                Assert.Equal(new KeyValuePair<string, string>("1001", "Example Company"), nm.Enterprise);
                Assert.Equal(new[] { "p101", "p102", "p103" }, nm.Phones.Keys.OrderBy(k => k));
                // Only the user's own phone carries dial credentials.
                Assert.True(nm.Phones["p101"].SelfPhone);
                Assert.False(nm.Phones["p102"].SelfPhone);
                Assert.Equal("Alice Archer", nm.Phones["p101"].FullName);
                Assert.True(nm.Phones["p101"].Registration.registered);
                // The registration's private IP is on loopback, and MakePhoneManager passes this
                // address to the PhoneManager.
                Assert.StartsWith("127.0.0.1:", nm.Phones["p101"].Registration.privateIp);
            });
        }

        /// <summary>A wrong PIN, and no PIN at all (as after Logout), which is not even sent.</summary>
        [Theory]
        [InlineData("9999", "Client error: 401 Unauthorized")]
        [InlineData("", "Logged Out")]
        public void WrongOrNoPinEndsNotLoggedIn(string pin, string comment)
        {
            LogIn(AliceDid, pin);
            // A wrong PIN ends with the server's 401 as the comment, and an empty PIN ends with
            // "Logged Out"; in both cases no phones are listed.
            Until(() => lastState != null && lastState.state == LoginStateType.NotLoggedIn, "NotLoggedIn");
            Assert.Equal(comment, lastState.comment);
            Assert.Empty(nm.Phones);
        }

        [Fact]
        public void NoServerEndsUnavailable()
        {
            // Uses a port that FreePort has just released, so nothing is listening there.
            SettingsContainer.SetSetting(SettingType.ServerAddress, "ws://127.0.0.1:" + NexusServerFixture.FreePort() + "/nexus");
            LogIn(AliceDid, AlicePin);
            Until(() => lastState != null && lastState.state == LoginStateType.Unavailable, "Unavailable");
            Assert.Equal("Error: Server is unavailable", lastState.comment);
        }

        [Fact]
        public void LostServerIsLoggedInAgainWhenItComesBack()
        {
            LogInActive(AliceDid, AlicePin);
            // Cleared so that the final wait needs a new ENTERPRISE event rather than the one from
            // the first login.
            enterpriseDone = false;
            // Killing the process drops its connections, as a crash would.
            server.Stop();
            try
            {
                Until(() => lastState.state == LoginStateType.Unavailable, "Unavailable");
            }
            finally
            {
                // Restarted in finally so the server runs again for the class's other tests even
                // if the wait fails; it comes back on the same port.
                server.Start();
            }
            // The first retry comes 5 s after the loss.
            Until(() => enterpriseDone && lastState.state == LoginStateType.Active, "the login again");
        }

        /// <summary>Each vendor's dial command, with a pause ('p') in the number, as MainWindow.PlaceCall calls it.</summary>
        [Theory]
        [InlineData(AliceDid, AlicePin, "p101", "102p5", "Bob Baker", "application/x-com-polycom-spipx",
            "<PolycomIPPhone><Data priority='Critical'>tel://102;postd=,5;Line1</Data></PolycomIPPhone>")]
        [InlineData(BobDid, BobPin, "p102", "103p5", "Carol Cole", "application/x-www-form-urlencoded",
            "XML=<CiscoIPPhoneExecute><ExecuteItem Priority=\"0\" URL=\"Dial:103 ,5\" /></CiscoIPPhoneExecute>")]
        [InlineData(CarolDid, CarolPin, "p103", "101p5", "Alice Archer", "text/xml",
            "xml=<YealinkIPPhoneExecute><ExecuteItem URI=\"Dial:101 ,5\"/></YealinkIPPhoneExecute>\n")]
        public void PlaceCallReachesDeskPhoneAndCallEventsComeBack(string did, string pin, string puid, string number, string callee, string contentType, string body)
        {
            LogInActive(did, pin);
            MakePhoneManager(puid);
            string placing = null;
            // OnPlacingCall is attached and the call placed within one Run; the assertion after it
            // shows the event was raised before Run returned.
            context.Run(() => {
                pm.OnPlacingCall += (n, name) => placing = n + "/" + name;
                pm.PlaceCallWithName(number, callee);
            });
            Assert.Equal(number + "/" + callee, placing);
            // Only the first response is checked: it must report success, and its comment becomes
            // the failure message if it does not.
            Until(() => Responses().Length > 0, "the phone's response");
            Assert.True(Responses()[0].success, Responses()[0].comment);

            // Single requires that exactly one command reached the desk phone since the
            // PhoneManager was made.
            var command = Commands(puid).Single();
            Assert.Equal(contentType, (string)command["contentType"]);
            // For "102p5" on the Polycom, the pause becomes ;postd=,5 after 102; on the Cisco and
            // Yealink phones it becomes " ,5" after the digits.
            Assert.Equal(body, (string)command["body"]);

            Until(() => Has(lastCallChanged, puid) && Has(callsChanged, puid), "the CALL events");
            context.Run(() => {
                var lastCall = nm.Phones[puid].LastCall;
                // Only the digits before the pause are the remote party number: "102p5" gives
                // "102".
                Assert.Equal(number.Substring(0, 3), lastCall.RemotePartyNumber);
                Assert.Equal(callee, lastCall.RemotePartyName);
                Assert.False(lastCall.IncomingCall);
                var call = nm.Phones[puid].Calls.Single();
                // The placed call is still early, and the phone counts as busy.
                Assert.Equal(CSPhone.Model.CallEvent.CallStatus.early, call.status);
                Assert.True(nm.Phones[puid].Status.busy);
            });
        }

        [Fact]
        public void TransferSendsTheKeySequenceStepByStepThenCompletes()
        {
            LogInActive(BobDid, BobPin);
            MakePhoneManager("p102");
            // As MainWindow: transfer, then Complete; another transfer or a Complete while the
            // sequence runs is refused, and none of its keys reach the phone.
            context.Run(() => { pm.TransferToWithName("103", "Carol Cole"); pm.TransferTo("101"); pm.CompleteTransfer(); });
            // Expects three responses: two refusals for the calls made while the sequence ran,
            // then the sequence's own response.
            Until(() => Responses().Length == 3, "the sequence's response");
            Assert.Equal("Another request to the phone is still running.", Responses()[0].comment);
            Assert.Equal("Another request to the phone is still running.", Responses()[1].comment);
            // One response for the whole sequence, after its last step.
            Assert.True(Responses()[2].success, Responses()[2].comment);
            // The expected keys are Soft4, then the digits 1, 0 and 3 of "103" one by one, then
            // Soft1; nothing from the refused calls appears.
            Assert.Equal(new[] { "Key:Soft4", "Key:KeyPad1", "Key:KeyPad0", "Key:KeyPad3", "Key:Soft1" },
                Commands("p102").Select(c => (string)c["command"]));

            // Once the sequence is over, a lone CompleteTransfer is accepted and its last command
            // is Soft4.
            context.Run(() => pm.CompleteTransfer());
            Until(() => Responses().Length == 4, "Complete's response");
            Assert.True(Responses()[3].success, Responses()[3].comment);
            Assert.Equal("Key:Soft4", (string)Commands("p102").Last()["command"]);
        }

        [Fact]
        public void WrongDialPasswordFailsAfterOneRetry()
        {
            LogInActive(AliceDid, AlicePin);
            MakePhoneManager("p101", "wrong");
            // With the wrong dial password, the response must be a failure and the server must
            // have logged no command for p101.
            context.Run(() => pm.PlaceCall("102"));
            Until(() => Responses().Length > 0, "the phone's response");
            Assert.False(Responses()[0].success);
            Assert.StartsWith("Unable to connect to the phone.", Responses()[0].comment);
            Assert.Empty(Commands("p101"));
        }

        [Fact]
        public void IncomingCallOnMonitoredPhoneRingsThenEnds()
        {
            LogInActive(AliceDid, AlicePin);
            // Rings p103, a phone that Alice sees but does not own; the caller name is
            // URL-encoded.
            server.Http("POST", "/phones/p103/ring?from=5551234567&name=Dana%20Doe");
            Until(() => Has(callsChanged, "p103"), "OnPhoneCallsChanged");
            context.Run(() => {
                var phone = nm.Phones["p103"];
                Assert.False(phone.SelfPhone);
                Assert.True(phone.IsRinging);
                var call = phone.Calls.Single();
                Assert.True(call.ringing);
                Assert.True(call.IncomingCall);
                Assert.Equal("5551234567", call.RemotePartyNumber);
                Assert.Equal("Dana Doe", call.RemotePartyName);
            });
            // A NEW_CALL goes only to the phone's own user.
            Assert.False(Has(lastCallChanged, "p103"));

            // The caller hangs up: the call leaves the phone.
            lock (callsChanged) callsChanged.Clear();
            // Ends the ringing call from the server side, as when the caller hangs up.
            server.Http("POST", "/phones/p103/hangup");
            Until(() => Has(callsChanged, "p103"), "the end of the call");
            context.Run(() => {
                Assert.Empty(nm.Phones["p103"].Calls);
                Assert.False(nm.Phones["p103"].IsRinging);
            });
        }

        [Fact]
        public void VoicemailCountsReachTheUsersPhone()
        {
            LogInActive(AliceDid, AlicePin);
            // Two unread voicemails, one of them urgent, are expected back as unreadVms 2 and
            // unreadUrgentVms 1.
            server.Http("POST", "/phones/p101/mwi?unread=2&unreadUrg=1");
            Until(() => Has(mwiChanged, "p101"), "OnPhoneMwiChanged");
            context.Run(() => {
                Assert.Equal(2, nm.Phones["p101"].Mwi.unreadVms);
                Assert.Equal(1, nm.Phones["p101"].Mwi.unreadUrgentVms);
            });
        }

        /// <summary>As the call balloon's Answer and the Release command.</summary>
        [Fact]
        public void IncomingCallAnsweredThenReleased()
        {
            LogInActive(AliceDid, AlicePin);
            MakePhoneManager("p101");
            server.Http("POST", "/phones/p101/ring?from=5551234567&name=Dana%20Doe");
            Until(() => Has(callsChanged, "p101"), "the ringing call");

            // Cleared before Answer so that Until waits for the next change, not the one the
            // ringing call already recorded.
            lock (callsChanged) callsChanged.Clear();
            context.Run(() => pm.Answer());
            Until(() => Has(callsChanged, "p101"), "the answered call");
            context.Run(() => {
                var call = nm.Phones["p101"].Calls.Single();
                Assert.Equal(CSPhone.Model.CallEvent.CallStatus.confirmed, call.status);
                Assert.False(call.ringing);
                Assert.False(nm.Phones["p101"].IsRinging);
            });

            // Cleared again so that only the change caused by Hangup satisfies the next wait.
            lock (callsChanged) callsChanged.Clear();
            context.Run(() => pm.Hangup());
            Until(() => Has(callsChanged, "p101"), "the released call");
            context.Run(() => {
                Assert.Empty(nm.Phones["p101"].Calls);
                Assert.False(nm.Phones["p101"].Status.busy);
            });
        }

        /// <summary>As MainWindow's Pickup: *95 and the ringing phone's extension.</summary>
        [Fact]
        public void PickupEndsTheRingingOfTheOtherPhone()
        {
            LogInActive(AliceDid, AlicePin);
            MakePhoneManager("p101");
            server.Http("POST", "/phones/p103/ring?from=5551234567&name=Dana%20Doe");
            Until(() => Has(callsChanged, "p103"), "the ringing call");

            lock (callsChanged) callsChanged.Clear();
            // "*95103" is *95 followed by 103, the extension of the ringing phone.
            context.Run(() => pm.PlaceCallWithName("*95103", "Pickup 103"));
            // Both phones must report a change: p103 loses its ringing call, and p101 gains the
            // picked-up call, now confirmed and carrying the caller's number.
            Until(() => Has(callsChanged, "p103") && Has(callsChanged, "p101"), "the picked up call");
            context.Run(() => {
                Assert.Empty(nm.Phones["p103"].Calls);
                Assert.False(nm.Phones["p103"].IsRinging);
                var call = nm.Phones["p101"].Calls.Single();
                Assert.Equal("5551234567", call.RemotePartyNumber);
                Assert.Equal(CSPhone.Model.CallEvent.CallStatus.confirmed, call.status);
            });
        }
    }
}
