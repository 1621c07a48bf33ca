// Stands in for the phone system's notification server (WebSocket, JSON "NEXUS/1.1": LOGIN_REQUEST
// with DID + PIN, LOGIN_RESPONSE with the ENTERPRISE event, NOTIFY_REQUEST events ACKed with
// NOTIFY_RESPONSE) and for the users' desk phones (HTTP POST push commands with digest
// authentication: Polycom /push, Cisco /CGI/Execute, Yealink /). It is a plain stand-in: no
// vendor's firmware is rebuilt. Accounts, the enterprise and its phones come from nexus-data.json
// beside it (or --data PATH).
//
//   dotnet NexusServer.dll --urls http://127.0.0.1:PORT      client: ServerAddress ws://127.0.0.1:PORT/nexus
//   GET  /phones, /phones/{puid}            each phone's prvIp, live calls and the commands it was told
//   POST /phones/{puid}/ring?from=N&name=X  an incoming call rings on that phone
//   POST /phones/{puid}/hangup              ends that phone's calls
//   POST /phones/{puid}/mwi?unread=N&...    new voicemail counts for that phone (MWI event)
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;

// Each desk phone runs its own small HTTP server, and its authenticated push commands become Dial
// or Key calls on Nexus. These change the phones' Call lists under one lock and pass the resulting
// events to Push, which queues NOTIFY_REQUEST text on every logged-in Session's channel; one
// sender task per WebSocket drains that channel. All events share the sequence counter sn, so each
// change takes the gate before numbering its events. The /phones routes read the same state, and
// ring, hangup and mwi inject calls and counts from outside.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "nexus-data.json");
var nexus = new Nexus(JsonNode.Parse(File.ReadAllText(dataPath)).AsObject());
await nexus.StartPhonesAsync();

var app = builder.Build();
app.UseWebSockets();
app.Map("/nexus", async ctx => {
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    await nexus.RunSessionAsync(await ctx.WebSockets.AcceptWebSocketAsync());
});
app.MapGet("/phones", () => nexus.Describe(null));
app.MapGet("/phones/{puid}", (string puid) => nexus.Describe(puid) is JsonNode n ? Results.Text(n.ToJsonString(), "application/json") : Results.NotFound());
app.MapPost("/phones/{puid}/ring", (string puid, string from, string name) => nexus.Ring(puid, from, name ?? "") is string gid ? Results.Text(gid) : Results.NotFound());
app.MapPost("/phones/{puid}/hangup", (string puid) => nexus.Hangup(puid) ? Results.Ok() : Results.NotFound());
app.MapPost("/phones/{puid}/mwi", (string puid, int? unread, int? read, int? unreadUrg, int? readurg, int? unreadFax, int? readFax) =>
    nexus.Mwi(puid, new JsonObject { ["unread"] = unread ?? 0, ["read"] = read ?? 0, ["unreadUrg"] = unreadUrg ?? 0,
        ["readurg"] = readurg ?? 0, ["unreadFax"] = unreadFax ?? 0, ["readFax"] = readFax ?? 0 }) ? Results.Ok() : Results.NotFound());
app.Run();

class Phone
{
    public JsonObject Data;
    public string Puid => (string)Data["puid"];
    public string Did => (string)Data["did"];
    public string Ext => (string)Data["ext"];
    public string Model => (string)Data["model"] ?? "";
    public string FullName => ((string)Data["first"] + " " + (string)Data["last"]).Trim();
    public string PrvIp;
    public string Realm;
    public readonly HashSet<string> Nonces = new HashSet<string>();
    public readonly List<Call> Calls = new List<Call>();
    public readonly JsonArray Commands = new JsonArray();
    // The push path each vendor's phone answers on (the path the client posts to).
    public string PushPath => Model.StartsWith("Polycom", StringComparison.OrdinalIgnoreCase) ? "/push"
        : Model.StartsWith("Cisco", StringComparison.OrdinalIgnoreCase) ? "/CGI/Execute" : "/";
    // The keys PhoneManager sends this model: answer, release, then the transfer's start, confirm
    // (after its digits), complete and cancel.
    public string[] Keys => Regex.IsMatch(Model, "^Polycom_IP33[15]", RegexOptions.IgnoreCase) ? new[] { "softkey2", "softkey1", "softkey2", "softkey1", "softkey1", "softkey2" }
        : Model.StartsWith("Polycom", StringComparison.OrdinalIgnoreCase) ? new[] { "softkey1", "softkey2", "softkey3", "softkey1", "softkey3", "softkey2" }
        : Model.StartsWith("Cisco_SPA525", StringComparison.OrdinalIgnoreCase) ? new[] { "Soft1", "Soft2", "Soft3", "Soft1", "Soft4", "Soft2" }
        : Model.StartsWith("Cisco", StringComparison.OrdinalIgnoreCase) ? new[] { "Soft1", "Soft2", "Soft4", "Soft1", "Soft4", "Soft2" }
        : new[] { "HOTKEY1", "HOTKEY4", "HOTKEY1", "OK", "HOTKEY1", "CANCEL" };
    public int Transfer;   // 0: none, 1: its digits are keyed, 2: confirmed, until complete or cancel
}

class Call
{
    public string Gid, Num, Name, Status = "early";
    public bool Incoming, Internal, Ringing;
}

class Session
{
    public string Did;   // set once logged in
    public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
    public readonly HashSet<string> Pending = new HashSet<string>();
}

class Nexus
{
    private readonly object gate = new object();
    private readonly JsonObject data;
    private readonly List<Phone> phones;
    private readonly List<Session> sessions = new List<Session>();
    private int sn;

    public Nexus(JsonObject data)
    {
        this.data = data;
        phones = data["phones"].AsArray().Select(p => new Phone { Data = p.AsObject() }).ToList();
    }

    // One small HTTP server per desk phone; its bound address is the phone's prvIp.
    public async Task StartPhonesAsync()
    {
        foreach (var phone in phones) {
            var b = WebApplication.CreateSlimBuilder();
            b.Logging.SetMinimumLevel(LogLevel.Warning);
            b.WebHost.UseUrls("http://127.0.0.1:" + ((int?)phone.Data["port"] ?? 0));
            var a = b.Build();
            a.Run(ctx => HandlePhoneAsync(phone, ctx));
            await a.StartAsync();
            phone.PrvIp = new Uri(a.Urls.First()).Authority;
            phone.Realm = phone.Model + " " + phone.Data["macAddress"];
            Console.WriteLine($"Desk phone {phone.Puid} ({phone.Model}, ext {phone.Ext}) at http://{phone.PrvIp}{phone.PushPath}");
        }
    }

    // ---------------- notification server ----------------

    public async Task RunSessionAsync(WebSocket ws)
    {
        var s = new Session();
        lock (gate) sessions.Add(s);
        var sender = Task.Run(async () => {
            try {
                await foreach (var m in s.Out.Reader.ReadAllAsync())
                    await ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, CancellationToken.None);
            } catch (Exception) { }
        });
        try {
            var buffer = new byte[8192];
            var text = new MemoryStream();
            while (ws.State == WebSocketState.Open) {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                text.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) {
                    Handle(s, Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                }
            }
        } catch (Exception e) {
            Console.WriteLine("Session ended: " + e.Message);
        } finally {
            lock (gate) {
                sessions.Remove(s);
                if (s.Pending.Count > 0) Console.WriteLine($"Session {s.Did} closed with {s.Pending.Count} notifications not ACKed");
            }
            s.Out.Writer.TryComplete();
            await sender;
        }
    }

    private void Handle(Session s, string text)
    {
        JsonObject msg;
        try { msg = JsonNode.Parse(text).AsObject(); } catch (Exception) { Console.WriteLine("Not JSON: " + text); return; }
        string id = (string)msg["transaction"]?["id"];
        switch ((string)msg["message"]) {
            case "LOGIN_REQUEST":
                string did = (string)msg["loginInfo"]?["username"], pin = (string)msg["loginInfo"]?["password"];
                bool ok = data["accounts"].AsArray().Any(a => (string)a["did"] == did && (string)a["pin"] == pin);
                Console.WriteLine($"LOGIN {did}: " + (ok ? "200 OK" : "401 Unauthorized"));
                lock (gate) {
                    var response = new JsonObject {
                        ["message"] = "LOGIN_RESPONSE",
                        ["transaction"] = Transaction(ok ? "200 OK" : "401 Unauthorized", "LOGIN", id),
                        ["version"] = "NEXUS/1.1",
                        ["keepalive"] = (int?)msg["keepalive"] ?? 60000,
                    };
                    if (ok) {
                        response["enterpriseEvent"] = EnterpriseEvent(did);
                        s.Did = did;
                    }
                    s.Out.Writer.TryWrite(response.ToJsonString());
                }
                break;
            case "NOTIFY_RESPONSE":
                lock (gate) {
                    if (s.Pending.Remove(id ?? "")) Console.WriteLine($"ACK {id} from {s.Did}: {msg["transaction"]?["status"]}");
                }
                break;
            default:
                Console.WriteLine("Ignored message: " + msg["message"]);
                break;
        }
    }

    private static JsonObject Transaction(string status, string method, string id) => new JsonObject {
        ["status"] = status, ["method"] = method, ["version"] = "NEXUS/1.1", ["id"] = id ?? Guid.NewGuid().ToString("N"),
    };

    // The directory for one logged-in user: only the user's own phone carries its dialData.
    private JsonObject EnterpriseEvent(string did)
    {
        var phoneData = new JsonArray();
        var status = new JsonArray();
        var registration = new JsonArray();
        foreach (var p in phones) {
            var d = new JsonObject();
            foreach (var kv in p.Data)
                if (kv.Key != "port" && (kv.Key != "dialData" || p.Did == did)) d[kv.Key] = kv.Value?.DeepClone();
            phoneData.Add(d);
            registration.Add(new JsonObject {
                ["event"] = "REGISTRATION", ["puid"] = p.Puid, ["sn"] = ++sn, ["reg"] = true,
                ["last"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), ["prvIp"] = p.PrvIp, ["pubIp"] = "127.0.0.1", ["proxy"] = "",
            });
            if (p.Calls.Count == 0)
                status.Add(new JsonObject { ["event"] = "CALL", ["puid"] = p.Puid, ["sn"] = ++sn, ["status"] = "terminated", ["busy"] = false });
            foreach (var c in p.Calls) status.Add(CallEvent(p, c));
        }
        var leid = (string)data["enterprise"]?["leid"];
        return new JsonObject {
            ["event"] = "ENTERPRISE", ["sn"] = ++sn, ["leid"] = leid, ["name"] = (string)data["enterprise"]?["name"],
            ["phoneDataList"] = phoneData, ["phoneStatusEventList"] = status, ["registrationEventList"] = registration,
        };
    }

    private JsonObject NewCallEvent(Phone p, Call c) => new JsonObject {
        ["event"] = "NEW_CALL", ["puid"] = p.Puid, ["sn"] = ++sn, ["num"] = c.Num, ["name"] = c.Name,
        ["ext"] = c.Internal, ["term"] = c.Incoming, ["page"] = false, ["group"] = "",
    };

    private JsonObject CallEvent(Phone p, Call c) => new JsonObject {
        ["event"] = "CALL", ["puid"] = p.Puid, ["sn"] = ++sn, ["num"] = c.Num, ["name"] = c.Name,
        ["ext"] = c.Internal, ["term"] = c.Incoming, ["page"] = false, ["group"] = "",
        ["busy"] = p.Calls.Count > 0, ["ringing"] = c.Ringing, ["status"] = c.Status, ["gid"] = c.Gid, ["sipId"] = "", ["tid"] = "",
    };

    // Sends each logged-in session one NOTIFY_REQUEST. NEW_CALL and MWI go only to the phone's own
    // user; CALL goes to everyone. Called under the gate, so sequence numbers reach clients in order.
    private void Push(List<(Phone phone, JsonObject ev)> events)
    {
        foreach (var s in sessions.Where(x => x.Did != null)) {
            var list = new JsonArray();
            foreach (var (phone, ev) in events)
                if ((string)ev["event"] == "CALL" || phone.Did == s.Did) list.Add(ev.DeepClone());
            if (list.Count == 0) continue;
            var id = Guid.NewGuid().ToString("N");
            s.Pending.Add(id);
            s.Out.Writer.TryWrite(new JsonObject {
                ["message"] = "NOTIFY_REQUEST", ["transaction"] = Transaction("REQUEST", "NOTIFY", id), ["events"] = list,
            }.ToJsonString());
        }
    }

    private void StartCall(List<(Phone, JsonObject)> events, Phone p, Call c)
    {
        p.Calls.Add(c);
        events.Add((p, NewCallEvent(p, c)));
        events.Add((p, CallEvent(p, c)));
    }

    private Phone Find(string number) => phones.FirstOrDefault(p => p.Did == number || p.Ext == number);

    // Answers every call of that gid that is not yet connected (both ends).
    private void Connect(List<(Phone, JsonObject)> events, string gid)
    {
        foreach (var q in phones)
            foreach (var c in q.Calls.Where(c => c.Gid == gid && c.Status != "confirmed")) {
                c.Status = "confirmed";
                c.Ringing = false;
                events.Add((q, CallEvent(q, c)));
            }
    }

    // A Dial from a desk phone: an outgoing call on it, and an incoming ringing call on the
    // directory phone dialled, if any. *95<ext> while that phone rings picks its call up.
    private void Dial(Phone from, string number)
    {
        lock (gate) {
            var events = new List<(Phone, JsonObject)>();
            var ringing = number.StartsWith("*95") ? Find(number.Substring(3)) : null;
            if (ringing?.Calls.FirstOrDefault(c => c.Ringing) is Call picked) {
                End(events, ringing, picked);
                StartCall(events, from, new Call { Gid = picked.Gid, Num = picked.Num, Name = picked.Name, Internal = picked.Internal, Incoming = true, Status = "confirmed" });
                Connect(events, picked.Gid);
                Push(events);
                return;
            }
            var to = Find(number);
            var gid = Guid.NewGuid().ToString("N");
            // A number that matches no directory phone gets only this outgoing call, which stays
            // early and never connects until the phone hangs up or its release key is pressed; a
            // real phone system would route it to the far end.
            StartCall(events, from, new Call { Gid = gid, Num = number, Name = to?.FullName ?? "", Internal = to != null });
            if (to != null && to != from)
                StartCall(events, to, new Call { Gid = gid, Num = from.Ext, Name = from.FullName, Internal = true, Incoming = true, Ringing = true });
            Push(events);
        }
    }

    public string Ring(string puid, string from, string name)
    {
        lock (gate) {
            var p = phones.FirstOrDefault(x => x.Puid == puid);
            if (p == null || string.IsNullOrEmpty(from)) return null;
            var events = new List<(Phone, JsonObject)>();
            var c = new Call { Gid = Guid.NewGuid().ToString("N"), Num = from, Name = name, Internal = Find(from) != null, Incoming = true, Ringing = true };
            StartCall(events, p, c);
            Push(events);
            return c.Gid;
        }
    }

    public bool Hangup(string puid)
    {
        lock (gate) {
            var p = phones.FirstOrDefault(x => x.Puid == puid);
            if (p == null) return false;
            EndCalls(p);
            return true;
        }
    }

    // Ends the phone's calls at both ends. Called under the gate.
    private void EndCalls(Phone p)
    {
        var gids = p.Calls.Select(c => c.Gid).ToList();
        var events = new List<(Phone, JsonObject)>();
        foreach (var q in phones)
            foreach (var c in q.Calls.Where(c => gids.Contains(c.Gid)).ToList()) End(events, q, c);
        Push(events);
    }

    // Ends one call on one phone; a phone left without calls ends its transfer sequence too.
    private void End(List<(Phone, JsonObject)> events, Phone q, Call c)
    {
        q.Calls.Remove(c);
        c.Status = "terminated";
        c.Ringing = false;
        events.Add((q, CallEvent(q, c)));
        if (q.Calls.Count == 0) q.Transfer = 0;
    }

    // A key pressed on the desk phone. Answer takes the ringing call, release ends the calls; the
    // keys of a transfer sequence (start, digits, confirm, complete or cancel) are only recorded.
    private void Key(Phone p, string key)
    {
        lock (gate) {
            var keys = p.Keys;
            bool Is(int i) => string.Equals(key, keys[i], StringComparison.OrdinalIgnoreCase);
            var events = new List<(Phone, JsonObject)>();
            if (p.Transfer == 1) {
                if (Is(3)) p.Transfer = 2;
            } else if (p.Transfer == 2) {
                if (Is(4) || Is(5)) p.Transfer = 0;
            } else if (Is(0) && p.Calls.FirstOrDefault(c => c.Ringing) is Call c) {
                Connect(events, c.Gid);
                Push(events);
            } else if (Is(2) && p.Calls.Count > 0) {
                p.Transfer = 1;
            } else if (Is(1) && p.Calls.Count > 0) {
                EndCalls(p);
            }
        }
    }

    public bool Mwi(string puid, JsonObject counts)
    {
        lock (gate) {
            var p = phones.FirstOrDefault(x => x.Puid == puid);
            if (p == null) return false;
            counts["event"] = "MWI";
            counts["puid"] = p.Puid;
            counts["sn"] = ++sn;
            Push(new List<(Phone, JsonObject)> { (p, counts) });
            return true;
        }
    }

    public JsonNode Describe(string puid)
    {
        lock (gate) {
            var list = new JsonArray();
            foreach (var p in phones.Where(x => puid == null || x.Puid == puid))
                list.Add(new JsonObject {
                    ["puid"] = p.Puid, ["did"] = p.Did, ["ext"] = p.Ext, ["model"] = p.Model, ["prvIp"] = p.PrvIp,
                    ["calls"] = new JsonArray(p.Calls.Select(c => (JsonNode)new JsonObject {
                        ["gid"] = c.Gid, ["num"] = c.Num, ["name"] = c.Name, ["incoming"] = c.Incoming, ["ringing"] = c.Ringing, ["status"] = c.Status,
                    }).ToArray()),
                    ["commands"] = p.Commands.DeepClone(),
                });
            return puid == null ? list : list.FirstOrDefault();
        }
    }

    // ---------------- desk phone ----------------

    private async Task HandlePhoneAsync(Phone p, HttpContext ctx)
    {
        if (ctx.Request.Method != "POST" || ctx.Request.Path.Value != p.PushPath) {
            ctx.Response.StatusCode = 404;
            return;
        }
        string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        if (!CheckDigest(p, ctx.Request)) {
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (gate) p.Nonces.Add(nonce);
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = $"Digest realm=\"{p.Realm}\", qop=\"auth\", nonce=\"{nonce}\", algorithm=MD5";
            return;
        }
        // Polycom: <Data>tel://N;Line1</Data> or <Data>Key:X</Data>; Cisco: URL="Dial:N" / "Key:X";
        // Yealink: URI="Dial:N" / "Key:X". Cisco and Yealink bodies start with XML= / xml=.
        var m = Regex.Match(body, "<Data[^>]*>(.*?)</Data>|(?:URL|URI)=\"([^\"]*)\"", RegexOptions.Singleline);
        string command = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        lock (gate) p.Commands.Add(new JsonObject { ["contentType"] = ctx.Request.ContentType, ["body"] = body, ["command"] = command });
        Console.WriteLine($"Desk phone {p.Puid}: {command}");
        var dial = Regex.Match(command, "^(?:tel://|Dial:)([^;, ]+)", RegexOptions.IgnoreCase);
        var key = Regex.Match(command, "^Key:(.+)$", RegexOptions.IgnoreCase);
        if (dial.Success) Dial(p, dial.Groups[1].Value);
        else if (key.Success) Key(p, key.Groups[1].Value);
        // Every push that passes the digest check gets an empty 200, whether or not its command
        // was understood; a real Cisco phone answers CGI/Execute with a CiscoIPPhoneResponse XML
        // body instead.
        ctx.Response.StatusCode = 200;
    }

    private bool CheckDigest(Phone p, HttpRequest req)
    {
        string h = req.Headers.Authorization;
        if (h == null || !h.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
        var f = Regex.Matches(h.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^\\s,]*))")
            .ToDictionary(x => x.Groups[1].Value.ToLowerInvariant(), x => x.Groups[2].Success ? x.Groups[2].Value : x.Groups[3].Value);
        string V(string k) => f.TryGetValue(k, out var v) ? v : null;
        var dialData = p.Data["dialData"];
        lock (gate) if (!p.Nonces.Contains(V("nonce") ?? "")) return false;
        if (V("username") != (string)dialData?["username"] || V("realm") != p.Realm) return false;
        if (V("uri") != req.Path.Value + req.QueryString.Value) return false;
        string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        string ha1 = Md5($"{V("username")}:{p.Realm}:{(string)dialData["password"]}");
        string ha2 = Md5($"{req.Method}:{V("uri")}");
        string expected = V("qop") != null ? Md5($"{ha1}:{V("nonce")}:{V("nc")}:{V("cnonce")}:{V("qop")}:{ha2}") : Md5($"{ha1}:{V("nonce")}:{ha2}");
        return string.Equals(expected, V("response"), StringComparison.OrdinalIgnoreCase);
    }
}
