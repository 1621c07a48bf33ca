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
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        public readonly int Port = FreePort();
        public string WsAddress { get { return "ws://127.0.0.1:" + Port + "/nexus"; } }

        public NexusServerFixture()
        {
            // The test project builds it first (ProjectReference); its output is under stubs/NexusServer/bin.
            string dir = Path.GetDirectoryName(typeof(NexusServerFixture).Assembly.Location);
            while (!Directory.Exists(Path.Combine(dir, "stubs", "NexusServer", "bin"))) dir = Path.GetDirectoryName(dir);
            string dll = Directory.GetFiles(Path.Combine(dir, "stubs", "NexusServer", "bin"), "NexusServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls http://127.0.0.1:" + Port) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            DataReceivedEventHandler keep = (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (DateTime until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200)) {
                try { Http("GET", "/phones"); return; } catch (WebException) {
                    if (DateTime.Now > until || process.HasExited) throw new Exception("NexusServer did not start:\n" + output);
                }
            }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public string Http(string method, string path)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = method;
            req.Timeout = req.ReadWriteTimeout = 5000;
            if (method == "POST") req.ContentLength = 0;
            using (var resp = req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream()))
                return r.ReadToEnd();
        }

        /// <summary>What the desk phone was told, in order.</summary>
        public List<JToken> Commands(string puid)
        {
            return JObject.Parse(Http("GET", "/phones/" + puid))["commands"].ToList();
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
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

        private readonly NexusServerFixture server;
        private readonly UiThread context = new UiThread();
        private NotificationManager nm;
        private PhoneManager pm;
        private volatile NotificationManagerState lastState;
        private volatile bool enterpriseDone;
        private readonly List<string> lastCallChanged = new List<string>(), callsChanged = new List<string>();
        private readonly List<PhoneManagerState> responses = new List<PhoneManagerState>();

        public NexusTests(NexusServerFixture server)
        {
            this.server = server;
            SettingsContainer.SetSetting(SettingType.ServerAddress, server.WsAddress);
            SettingsContainer.SetSettingInt(SettingType.ClickToCallDelay, 0);
            SettingsContainer.SetSettingInt(SettingType.AnswerDelay, 0);
            SettingsContainer.SetSettingInt(SettingType.ReleaseDelay, 0);
            SettingsContainer.SetSettingInt(SettingType.ConnectToPhoneTimeout, 5000);
        }

        public void Dispose()
        {
            if (pm != null) pm.Dispose();
            if (nm != null) nm.Dispose();
            context.Dispose();
            foreach (var puid in new[] { "p101", "p102", "p103" }) server.Http("POST", "/phones/" + puid + "/hangup");
        }

        private static void Until(Func<bool> condition, string what, int ms = 10000)
        {
            for (DateTime until = DateTime.Now.AddMilliseconds(ms); !condition() && DateTime.Now < until; ) Thread.Sleep(50);
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        /// <summary>As MainWindow: handlers, then address and DID from settings, the PIN, Reconnect.</summary>
        private void LogIn(string did, string pin)
        {
            SettingsContainer.SetSetting(SettingType.LoginDID, did);
            nm = new NotificationManager(context);
            nm.OnStateChanged += s => lastState = s;
            nm.OnAfterEnterpriseEvent += () => enterpriseDone = true;
            nm.OnPhoneLastCallChanged += puid => { lock (lastCallChanged) lastCallChanged.Add(puid); };
            nm.OnPhoneCallsChanged += puid => { lock (callsChanged) callsChanged.Add(puid); };
            nm.ServerAddress = SettingsContainer.GetSetting(SettingType.ServerAddress);
            nm.LoginDID = SettingsContainer.GetSetting(SettingType.LoginDID);
            nm.LoginPassword = pin;
            nm.Reconnect();
        }

        private void LogInActive(string did, string pin)
        {
            LogIn(did, pin);
            Until(() => enterpriseDone, "the ENTERPRISE event");
            // Runs after the events the enterprise event posted, so only later ones are recorded.
            context.Run(() => { lastCallChanged.Clear(); callsChanged.Clear(); });
        }

        /// <summary>As MainWindow.SetDialPhone: registration's prvIp, dialData and model of the user's phone.</summary>
        private void MakePhoneManager(string puid, string password = null)
        {
            context.Run(() => {
                var phone = nm.Phones[puid];
                pm = new PhoneManager(context, phone.Registration.privateIp, phone.Data.dialData.username,
                    password ?? phone.Data.dialData.password, phone.Data.model, puid);
                pm.OnOperationResponse += s => { lock (responses) responses.Add(s); };
            });
        }

        private bool Has(List<string> list, string puid)
        {
            lock (list) return list.Contains(puid);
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
                Assert.StartsWith("127.0.0.1:", nm.Phones["p101"].Registration.privateIp);
            });
        }

        [Fact]
        public void WrongPinEndsNotLoggedInWithClientError()
        {
            LogIn(AliceDid, "9999");
            Until(() => lastState != null && lastState.state == LoginStateType.NotLoggedIn, "NotLoggedIn");
            Assert.Equal("Client error: 401 Unauthorized", lastState.comment);
            Assert.Empty(nm.Phones);
        }

        [Fact]
        public void NoServerEndsUnavailable()
        {
            SettingsContainer.SetSetting(SettingType.ServerAddress, "ws://127.0.0.1:" + NexusServerFixture.FreePort() + "/nexus");
            LogIn(AliceDid, AlicePin);
            Until(() => lastState != null && lastState.state == LoginStateType.Unavailable, "Unavailable");
            Assert.Equal("Error: Server is unavailable", lastState.comment);
        }

        [Fact]
        public void PlaceCallReachesDeskPhoneAndCallEventsComeBack()
        {
            LogInActive(AliceDid, AlicePin);
            MakePhoneManager("p101");
            context.Run(() => pm.PlaceCall("102"));
            Until(() => responses.Count > 0, "the phone's response");
            Assert.True(responses[0].success, responses[0].comment);

            var command = server.Commands("p101").Single();
            Assert.Equal("application/x-com-polycom-spipx", (string)command["contentType"]);
            Assert.Equal("<PolycomIPPhone><Data priority='Critical'>tel://102;Line1</Data></PolycomIPPhone>", (string)command["body"]);

            Until(() => Has(lastCallChanged, "p101") && Has(callsChanged, "p101"), "the CALL events");
            context.Run(() => {
                var lastCall = nm.Phones["p101"].LastCall;
                Assert.Equal("102", lastCall.RemotePartyNumber);
                Assert.Equal("Bob Baker", lastCall.RemotePartyName);
                Assert.False(lastCall.IncomingCall);
                var call = nm.Phones["p101"].Calls.Single();
                Assert.Equal(CSPhone.Model.CallEvent.CallStatus.early, call.status);
                Assert.True(nm.Phones["p101"].Status.busy);
            });
        }

        [Fact]
        public void TransferToSendsTheKeySequenceStepByStep()
        {
            LogInActive(BobDid, BobPin);
            MakePhoneManager("p102");
            context.Run(() => pm.TransferTo("103"));
            Until(() => responses.Count > 0, "the phone's response");
            Thread.Sleep(200);
            // One response for the whole sequence, after its last step.
            Assert.True(responses.Single().success, responses[0].comment);
            Assert.Equal(new[] { "Key:Soft4", "Key:KeyPad1", "Key:KeyPad0", "Key:KeyPad3", "Key:Soft1" },
                server.Commands("p102").Select(c => (string)c["command"]));
        }

        [Fact]
        public void WrongDialPasswordFailsAfterOneRetry()
        {
            LogInActive(AliceDid, AlicePin);
            MakePhoneManager("p101", "wrong");
            context.Run(() => pm.PlaceCall("102"));
            Until(() => responses.Count > 0, "the phone's response");
            Assert.False(responses[0].success);
            Assert.StartsWith("Unable to connect to the phone.", responses[0].comment);
            Assert.Empty(server.Commands("p101"));
        }

        [Fact]
        public void IncomingCallOnMonitoredPhoneArrivesThroughOnPhoneCallsChanged()
        {
            LogInActive(AliceDid, AlicePin);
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
        }
    }
}
