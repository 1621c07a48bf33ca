/*
 * Runs a ZeroMQ ROUTER socket on a loopback port chosen by the OS, keeps a table of clients keyed
 * by their routing identity, and passes their messages to subscribers through the given
 * SynchronizationContext. The constructor starts a background thread running DoWork. DoWork binds
 * the socket, posts the port, then polls in a loop. socket_ReceiveReady runs inside each Poll on
 * that thread: it records the sender, answers PING and INIT, and posts events. Every few seconds
 * the loop pings quiet clients and drops silent ones. Sends from other threads and Dispose pulse
 * the poller and take its lock, so socket use never overlaps a poll; syncRespondents guards the
 * client tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ZeroMQ;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace CSPhone.Controller {
    using Model;
    /// <summary>
    /// Events are raised through the context's Post, so handlers run on the context's thread, never
    /// on the polling thread.
    /// </summary>
    public class NMQServer:IDisposable {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private int _port;
        /// <summary>
        /// The setter is called only from DoWork's posted callback, so it and OnBind run on the
        /// context thread. Without a handler the value is still stored, but nothing is logged.
        /// </summary>
        public int Port {
            get { return _port; }
            private set {
                _port = value;
                if (OnBind != null) {
                    logger.Debug("Server listening port set to: " + _port);
                    OnBind(value);
                }
            }
        }
        public event Action<int> OnBind;

        /// <summary>
        /// Volatile because the polling thread reads it while Dispose sets it on another thread; it
        /// ends both the DoWork loop and the receive drain loop.
        /// </summary>
        private volatile bool shouldStopProcess;

        private readonly SynchronizationContext context;

        

        // Zero MQ
        private ZmqContext ctx;
        private ZmqSocket socket;
        private Poller poller;

        /// <summary>
        /// Tick time of the last liveness sweep; read and written only on the polling thread.
        /// </summary>
        private long lastCheck;
        private object syncRespondents = new object();
        /// <summary>
        /// Maps the hex text of a client's routing identity to the raw identity bytes. Those bytes
        /// become the first frame of every outgoing message, which is how ROUTER picks the peer.
        /// respondentsActivity uses the same keys; entries are added in CheckRespondent and removed
        /// from both tables together.
        /// </summary>
        private SortedDictionary<string, byte[]> respondents = new SortedDictionary<string, byte[]>();
        private SortedDictionary<string, long> respondentsActivity = new SortedDictionary<string, long>();
        /// <summary>
        /// Three seconds serves as the Poll wait and the sweep period. A client is pinged after 5x
        /// (15 s) of silence and dropped after 7x (21 s).
        /// </summary>
        private TimeSpan timeout = new TimeSpan(0, 0, 3);
        public event Action<string,NMQMessageType, byte[]> OnReceive;
        public event Action<string, ProtoNotification> OnReceiveNotification;
        public event Action<string> OnClientConnected;
        public event Action<string> OnClientLost;

        /// <summary>
        /// Process id padded to four digits plus "S", e.g. pid 42 gives "0042S"; it is sent in the
        /// body of every control message.
        /// </summary>
        public string ProcessID { get; private set; }
        public NMQServer(SynchronizationContext context){
            logger.Trace("Creating server...");
            this.context = context;
            this.ProcessID = Process.GetCurrentProcess().Id.ToString("0000") + "S";
            
            shouldStopProcess = false;
            ctx = ZmqContext.Create();
            socket = ctx.CreateSocket(SocketType.ROUTER);
            // With zero linger, closing the socket discards unsent messages instead of blocking.
            socket.Linger = TimeSpan.Zero;
            poller = new Poller();
            socket.ReceiveReady += new EventHandler<SocketEventArgs>(socket_ReceiveReady);
            poller.AddSocket(socket); 
            logger.Debug("Starting server "+ProcessID);
            Thread th = new Thread(new ThreadStart(DoWork));
            // A background thread does not keep the process alive once foreground threads end.
            th.IsBackground = true;
            th.Start();
        }
        public void Dispose() {
            logger.Trace("Disposing...");
            lock (this) {
                // Pulse ends the current Poll, and taking the poller lock waits until it has
                // returned, so neither the STOP messages nor ClearSockets run during a poll.
                poller.Pulse.Set();
                lock (poller) {
                    lock (syncRespondents) {
                        List<string> toRemove = new List<string>();
                        // Keys are collected and removed after the loop, because removing entries
                        // while enumerating a SortedDictionary throws.
                        foreach (string clientKey in respondents.Keys) {
                            SendMessageWithType(clientKey, NMQMessageType.STOP);
                            toRemove.Add(clientKey);
                        }
                        RemoveRespondents(toRemove);
                    }
                    // Set while still holding the poller lock, so the loop sees it at its next
                    // check and exits.
                    shouldStopProcess = true;
                    poller.ClearSockets();
                }
                socket.Close();
            }
            logger.Debug("Disposed");
        }
        /// <summary>
        /// Writes two uppercase hex digits per byte, e.g. {0x00, 0x6B} gives "006B"; this is the
        /// key used for a client identity.
        /// </summary>
        static string ByteToHex(byte[] buffer) {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in buffer) {
                builder.Append(string.Format("{0:X2}", b));
            }
            return builder.ToString();
        }
        /// <summary>
        /// Takes hex pairs at even offsets, e.g. "006B" gives {0x00, 0x6B}. An odd-length string
        /// throws on its last single character.
        /// </summary>
        static byte[] StringToByteArray(string hex) {
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        public void DoWork() {
            try {
                int port=0;
                socket.Bind("tcp://127.0.0.1:*");
                lastCheck = DateTime.Now.Ticks;
                string[] addrParts = socket.LastEndpoint.Split(':');
                port = Int32.Parse(addrParts[addrParts.Length - 1]);
                context.Post((param) => {
                    Port = (int)param;
                }, port);

                logger.Info("Server listening on port: " + port);
                while (!shouldStopProcess) {
                    lock (poller) {
                        // Waits up to timeout; socket_ReceiveReady runs inside this call, still
                        // under the poller lock.
                        poller.Poll(timeout);
                        long now = DateTime.Now.Ticks;
                        // Sweeps at most once per timeout, however often Poll returns early
                        // because of messages or pulses.
                        if (now - lastCheck >= timeout.Ticks) {
                            lock (syncRespondents) {
                                // ask about activity
                                foreach (string clientKey in respondents.Keys) {
                                    // Any received message resets activity, so a client that
                                    // answers a ping leaves this range. A silent one is re-pinged
                                    // every sweep, from 15 s until it is dropped.
                                    if (now - respondentsActivity[clientKey] >= 5 * timeout.Ticks) {
                                        SendMessageWithType(clientKey, NMQMessageType.PING);
                                    }
                                }
                                // check for timeout
                                List<string> toRemove = new List<string>();
                                foreach (string clientKey in respondents.Keys) {
                                    // For example, a client last heard at t=0 gets pings from t≈15
                                    // s and is removed at the first sweep at or after t=21 s.
                                    if (now - respondentsActivity[clientKey] >= 7 * timeout.Ticks) {
                                        toRemove.Add(clientKey);
                                        logger.Info("Client " + clientKey + " disconnected by timeout");
                                    }
                                }
                                RemoveRespondents(toRemove);
                            }
                            lastCheck = now;
                        }
                    }
                    // Out of the poller lock for a moment, so a send or Dispose waiting for it gets
                    // its turn before the next Poll takes it again.
                    Thread.Sleep(1);
                }
            } catch (Exception e) {
                logger.WarnException("Exception handling clients connections loop", e);
            }
        }

        /// <summary>
        /// Callers must hold syncRespondents; every caller does. Entries leave both tables first,
        /// then OnClientLost is posted for each key. A key missing from the tables is still
        /// reported as lost.
        /// </summary>
        private void RemoveRespondents(List<string> toRemove) {
            foreach (string clientKey in toRemove) {
                respondents.Remove(clientKey);
                respondentsActivity.Remove(clientKey);
            }
            foreach (string clientKey in toRemove) {
                context.Post((param) => {
                    if (OnClientLost != null) {
                        OnClientLost((string)param);
                    }
                }, clientKey);
            }
        }
        

        /// <summary>
        /// Drains every queued message with zero-wait receives. Frames are identity, type, and an
        /// optional body. The loop ends at the first message with no type frame, or once a stop is
        /// requested.
        /// </summary>
        void socket_ReceiveReady(object sender, SocketEventArgs e) {
            while(!shouldStopProcess) {
                ZmqMessage incoming = socket.ReceiveMessage(TimeSpan.Zero);
                Frame clientKeyFrame = incoming.Unwrap();
                Frame messageTypeFrame = incoming.Unwrap();
                if (messageTypeFrame == null) break;
                try {
                    // The type text is matched to NMQMessageType ignoring case. An unknown name
                    // throws, and the catch drops the message before the sender is recorded.
                    NMQMessageType messageType = messageTypeFrame == null ? NMQMessageType.NONE :
                        (NMQMessageType)Enum.Parse(typeof(NMQMessageType),
                        Encoding.UTF8.GetString(messageTypeFrame.Buffer), true);
                    string clientKey = ByteToHex(clientKeyFrame.Buffer);
                    byte[] clientKeyBytes = clientKeyFrame.Buffer;
                    Frame messageBodyFrame = incoming.Unwrap();
                    byte[] messageBody = messageBodyFrame == null ? null :
                        messageBodyFrame.Buffer;
                    if (messageType != NMQMessageType.NTFY) {
                        logger.Log(messageType == NMQMessageType.PING || messageType == NMQMessageType.PONG ? NLog.LogLevel.Trace : NLog.LogLevel.Debug, "Server received from " + clientKey + " MSG " + messageType.ToString() + " " + (messageBody == null ? "null" : Encoding.UTF8.GetString(messageBody)));
                    }
                    // Each valid message registers an unseen identity and refreshes its activity,
                    // so a client is tracked even without sending INIT first.
                    CheckRespondent(clientKey, clientKeyBytes, messageType);
                    // STOP removes the client and posts OnClientLost, yet the message still
                    // reaches OnReceive below.
                    if (messageType == NMQMessageType.STOP) {
                        lock (syncRespondents) {
                            RemoveRespondents(new List<string>() { clientKey });
                        }
                    }
                    // CheckRespondent has already stored the identity, so the ACKN lookup in
                    // SendMessageWithType finds it; OnClientConnected is posted after the reply is
                    // sent.
                    if (messageType == NMQMessageType.INIT) {
                        SendMessageWithType(clientKey, NMQMessageType.ACKN);
                        context.Post((param) => {
                            if (OnClientConnected != null) OnClientConnected((string)param);
                        }, clientKey);
                    }
                    if (messageType == NMQMessageType.NTFY) {
                        try {
                            // The NTFY body is parsed as a protobuf. On failure it is logged and
                            // dropped, and nothing is posted; all other types go to OnReceive.
                            ProtoNotification notification = ProtoNotification.ParseFrom(messageBody);
                            logger.Debug("Server received from " + clientKey + " NTFY: " + VerboseNTFY(notification));
                            context.Post((param) => {
                                ArrayList p = param as ArrayList;
                                if (OnReceiveNotification != null) {
                                    OnReceiveNotification((string)p[0], (ProtoNotification)p[1]);
                                }
                            }, new ArrayList { clientKey, notification });
                        } catch (Exception ex) {
                            logger.WarnException("Exception parsing NTFY message from " + clientKey, ex);
                        }
                    } else {
                        context.Post((param) => {
                            ArrayList p = param as ArrayList;
                            if (OnReceive != null) {
                                OnReceive((string)p[0], (NMQMessageType)p[1], p[2] as byte[]);
                            }
                        }, new ArrayList { clientKey, messageType, messageBody });
                    }
                } catch (Exception ex) {
                    logger.ErrorException("Exception handling message", ex);
                }
            }
        }

        /// <summary>
        /// The PONG for a PING is sent before activity is updated. If anything throws, the client
        /// is removed from both tables and OnClientLost is posted directly.
        /// </summary>
        private void CheckRespondent(string clientKey, byte[] clientKeyBytes, NMQMessageType messageType) {
            lock (syncRespondents) {
                try {
                    if (!respondents.ContainsKey(clientKey)) {
                        respondents.Add(clientKey, clientKeyBytes);
                    }
                    if (messageType == NMQMessageType.PING) {
                        SendMessageWithType(clientKey, NMQMessageType.PONG);
                    }
                    respondentsActivity[clientKey] = DateTime.Now.Ticks;
                } catch (Exception ex) {
                    logger.WarnException("Exception checking client " + clientKey, ex);
                    if (respondents.ContainsKey(clientKey)) {
                        respondents.Remove(clientKey);
                        respondentsActivity.Remove(clientKey);
                        context.Post((param) => {
                            if (OnClientLost != null) {
                                OnClientLost((string)param);
                            }
                        }, clientKey);
                    }
                }

            }
        }

        /// <summary>
        /// Push prepends, so the frames go out as identity, type, then a body of ProcessID and
        /// local time. The identity lookup throws for a key not in respondents. A status other than
        /// Sent is only logged.
        /// </summary>
        private void SendMessageWithType(string clientKey, NMQMessageType messageType) {
            logger.Log(messageType == NMQMessageType.PING || messageType == NMQMessageType.PONG ? NLog.LogLevel.Trace : NLog.LogLevel.Debug, "Server sending to "+clientKey+" "+messageType.ToString());
            ZmqMessage msg = new ZmqMessage();
            msg.Push(Encoding.UTF8.GetBytes(ProcessID + " " + DateTime.Now.ToLongTimeString()));
            msg.Push(Encoding.UTF8.GetBytes(messageType.ToString()));
            msg.Push(respondents[clientKey]);
            SendStatus status = socket.SendMessage(msg);
            if (status != SendStatus.Sent) {
                logger.Warn("Cannot send message to " + clientKey + ": " + status.ToString());
            }
        }

        /// <summary>
        /// Builds log text naming each field set on the notification, each followed by ", "; it
        /// returns an empty string when none is set.
        /// </summary>
        private string VerboseNTFY(ProtoNotification ntfy) {
            StringBuilder b = new StringBuilder();
            if (ntfy.HasActionReplaceGroup) {
                b.Append("ReplaceGroup (" + ntfy.GroupsCount + " items):");
                foreach (ProtoGroupWrapper pgw in ntfy.GroupsList) {
                    b.Append(String.Format(" \"{0}\" ({1} items)", pgw.HasName ? pgw.Name : "", pgw.ContactsCount));
                }
                b.Append(", ");
            }
            if (ntfy.HasActionUpdatePhoneStatus) {
                b.Append("ActionUpdatePhoneStatus (").Append(ntfy.PhonesCount).Append(" items), ");
            }
            if (ntfy.HasActionCallContact) {
                b.Append("ActionCallContact, ");
            }
            if (ntfy.HasActionCallNumber) {
                b.Append("ActionCallNumber, ");
            }
            if (ntfy.HasActionShowSearchWindow) {
                b.Append("ActionShowSearchWindow, ");
            }
            if (ntfy.HasConnectionStatus) {
                b.Append("ConnectionStatus ").Append(ntfy.ConnectionStatus.ToString()).Append(", ");
            }
            if (ntfy.HasUpdateConnectionStatus) {
                b.Append("UpdateConnectionStatus ").Append(ntfy.ConnectionStatus).Append(", ");
            }
            if (ntfy.HasSettingChanged) {
                b.Append("SettingChanged, ");
            }
            if (ntfy.HasShowContactCard) {
                b.Append("ShowContactCard, ");
            }
            if (ntfy.HasTelNumber) {
                b.Append("ActionTelNumber, ");
            }
            return b.ToString();
        }

        /// <summary>
        /// Body then type are pushed before taking the locks, and the identity is pushed last, so
        /// the frame order matches SendMessageWithType. Failures never reach the caller; they are
        /// only logged.
        /// </summary>
        public void SendNotification(string clientKey, ProtoNotification ntfy) {
            try {
                logger.Debug("Server sending to " + clientKey + " NTFY: " + VerboseNTFY(ntfy));
                ZmqMessage msg = new ZmqMessage();
                msg.Push(ntfy.ToByteArray());
                msg.Push(Encoding.UTF8.GetBytes(NMQMessageType.NTFY.ToString()));
                // Pulse ends the current Poll, and the poller lock keeps the socket off the polling
                // thread while this sends. An unknown or already removed key throws, and the catch
                // below logs it.
                poller.Pulse.Set();
                lock (poller) {
                    lock (syncRespondents) {
                        msg.Push(respondents[clientKey]);
                        SendStatus status = socket.SendMessage(msg);
                        if (status != SendStatus.Sent) {
                            logger.Warn("Cannot send NTFY message to " + clientKey + ": " + status.ToString());
                        }
                    }
                }
            } catch (Exception ex) {
                logger.ErrorException("Cannot send NTFY message", ex);
            }
        }

        /// <summary>
        /// Each known client gets its own message with a freshly serialized payload. A bad send
        /// status is logged and the loop goes on, but an exception stops the remaining sends. With
        /// no clients, nothing is sent and only the log line is written.
        /// </summary>
        public void SendNotificationToAll(ProtoNotification ntfy) {
            try {
                StringBuilder b = new StringBuilder();
                b.Append("Server send to ALL: ");
                // As in SendNotification: the socket is used only under the poller lock.
                poller.Pulse.Set();
                lock (poller) {
                    lock (syncRespondents) {
                        foreach (string clientKey in respondents.Keys) {
                            b.Append(clientKey + " ");
                            ZmqMessage msg = new ZmqMessage();
                            msg.Push(ntfy.ToByteArray());
                            msg.Push(Encoding.UTF8.GetBytes(NMQMessageType.NTFY.ToString()));
                            msg.Push(respondents[clientKey]);
                            SendStatus status = socket.SendMessage(msg);
                            if (status != SendStatus.Sent) {
                                logger.Warn("Cannot send NTFY message to " + clientKey + ": " + status.ToString());
                            }
                        }

                    }
                }
                b.Append("NTFY: " + VerboseNTFY(ntfy));
                logger.Debug(b.ToString());
            } catch (Exception ex) {
                logger.ErrorException("Cannot send NTFY message to ALL", ex);
            }
        }
    }


}
