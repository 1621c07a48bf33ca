using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Windows;

using ZeroMQ;
using System.Linq;
using CSPhone.Common;
using CSPhone.Model;

namespace CSPhone.Controller
{
    public class NMQClient : IDisposable
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private int _port;
        public int Port { 
            get { return _port; }
        }
        /// <summary>
        /// These flags can be set from another thread (Dispose) or by the receive handler, and
        /// volatile makes each loop see the change at its next check.
        /// </summary>
        private volatile bool shouldStopProcess;
        private volatile bool needReconnect;
        private readonly SynchronizationContext context;
        private readonly ZmqContext ctx;
        private ZmqSocket socket;
        private Poller poller;
        /// <summary>
        /// DateTime ticks of the last received message or of the latest connect; DoWork measures
        /// silence from it.
        /// </summary>
        private long lastActiveTime;
        public string ProcessID { get; private set; }
        public event Action<NMQMessageType, string> OnSend;
        public event Action<NMQMessageType, byte[]> OnReceive;
        public event Action<ProtoNotification> OnSendNotification;
        public event Action<ProtoNotification> OnReceiveNotification;
        public event Action<string> OnStateChanged;
        public bool Connected { get; private set; }
        /// <summary>
        /// Poll wait and liveness unit: 5 units (10 s) of silence trigger pings, 7 units (14 s) end
        /// the connection.
        /// </summary>
        private TimeSpan timeout = new TimeSpan(0, 0, 2);
        /// <summary>
        /// Backoff exponent, kept between 1 and 6; see the wait at the end of DoWork.
        /// </summary>
        private int exponentialTimeoutStep = 1;
        public NMQClient(SynchronizationContext context)
        {
            log.Trace("Creating client...");
            // Process id padded to four digits plus a C, e.g. process 42 gives "0042C"; it
            // prefixes every plain payload this client sends.
            ProcessID = System.Diagnostics.Process.GetCurrentProcess().Id.ToString("0000") + "C";
            this.context = context;
            this.shouldStopProcess = false;
            this.needReconnect = false;

            ctx = ZmqContext.Create();
            socket = ctx.CreateSocket(SocketType.DEALER);
            // Zero linger discards unsent messages when the socket is closed, so closing does not
            // block.
            socket.Linger = TimeSpan.Zero;
            socket.ReceiveReady += socket_ReceiveReady;
            
            poller = new Poller();
            poller.ClearSockets();
            poller.AddSocket(socket);
           
            log.Debug("Starting client " + ProcessID);

            // A background thread does not keep the process alive; the socket created above is
            // replaced on the loop's first pass.
            Thread td = new Thread(DoWork);
            td.IsBackground = true;
            td.Start();
        }
        public void SendInitForReconnect() {
            try {
                SendMessageWithType(NMQMessageType.INIT);
            } catch (Exception e) {
                log.ErrorException("Cannot reconnect to server", e);
            }
        }
        /// <summary>
        /// Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        private static String ByteToHex(Byte[] buffer) {
            var stringBuilder = new System.Text.StringBuilder();
            foreach (var b in buffer) {
                stringBuilder.Append(String.Format("{0:X2}", b));
            }
            return stringBuilder.ToString();
        }
        
        /// <summary>
        /// Each pair of characters becomes one byte, e.g. "0AFF" gives {0x0A, 0xFF}.
        /// </summary>
        private static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                     .Where(x => x % 2 == 0)
                     .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                     .ToArray();
        }

        /// <summary>
        /// Raised by the poller inside Poll on the DoWork thread. It drains queued messages with
        /// zero-timeout receives and takes the lock only around each receive, so handlers reached
        /// through context.Send run without the lock held.
        /// </summary>
        private void socket_ReceiveReady(object sender, SocketEventArgs e)
        {
            while (!shouldStopProcess)
            {
                ZmqMessage msg;
                lock (this) {
                    msg = socket.ReceiveMessage(TimeSpan.Zero);
                }
                Frame type = msg.Unwrap();
                // A null first frame means nothing more is queued.
                if (type == null)
                    break;
                try {
                    // Type names match case-insensitively; an unknown name throws, is logged
                    // below, and the loop moves on to the next message.
                    NMQMessageType messageType = (NMQMessageType)Enum.Parse(typeof(NMQMessageType), Encoding.UTF8.GetString(type.Buffer), true);
                    Frame content = msg.Unwrap();
                    byte[] receivedBytes = content == null ? null : content.Buffer;
                    
                    // Any message whose type parses counts as activity and postpones the
                    // keep-alive ping.
                    lastActiveTime = DateTime.Now.Ticks;
                    if (NMQMessageType.NTFY != messageType)
                        log.Log(NMQMessageType.PING == messageType || NMQMessageType.PONG == messageType ? NLog.LogLevel.Trace : NLog.LogLevel.Debug, "Client received MSG " + messageType.ToString() + " " + (receivedBytes == null ? "null" : System.Text.Encoding.UTF8.GetString(receivedBytes)));
                    // Accepted are every NTFY and any other non-INIT message whose payload does
                    // not start with this ProcessID. An INIT, or in process 42 a PONG whose
                    // payload starts with "0042C", means the client is hearing itself, so the pass
                    // is ended for a reconnect.
                    if (NMQMessageType.INIT != messageType && (NMQMessageType.NTFY == messageType || !System.Text.Encoding.UTF8.GetString(receivedBytes).StartsWith(ProcessID))) {
                        // реагируем на сообщения, отправленного из других процессов. Значения сообщений, отправленных из того же процесса, игнорируются для исключения петель.
                    } else {
                        log.Warn("Connection loop detected between client and server");
                        lock (this) {
                            needReconnect = true;
                            this.poller.Pulse.Set();
                        }
                        continue;
                    }

                    // A PING is answered before the message is forwarded to OnReceive.
                    if (NMQMessageType.PING == messageType) {
                        SendMessageWithType(NMQMessageType.PONG);
                    }
                    
                    if (NMQMessageType.NTFY == messageType) {
                        try {
                            ProtoNotification ntfy = ProtoNotification.ParseFrom(receivedBytes);
                            log.Debug("Client received NTFY: " + VerboseNTFY(ntfy));
                            // context.Send blocks this thread until the handler returns, so
                            // notifications reach subscribers in arrival order and polling waits
                            // meanwhile.
                            context.Send(param => {
                                if (OnReceiveNotification != null) {
                                    OnReceiveNotification(param as ProtoNotification);
                                }
                            }, ntfy);

                        } catch (Exception ex) {
                            log.WarnException("Exception parsing NTFY message", ex);
                        }

                    } else {
                        context.Send(param => {
                            if (OnReceive != null) {
                                ArrayList args = param as ArrayList;
                                OnReceive((NMQMessageType)args[0], (byte[])args[1]);
                            }
                        }, new ArrayList() { messageType, receivedBytes });
                    }

                    // The first accepted message of a pass marks the client connected and resets
                    // the backoff exponent, so the wait after this pass ends is 200 ms.
                    if (!Connected) {
                        Connected = true;
                        exponentialTimeoutStep = 1;
                        log.Info("Client " + ProcessID + " connected to server");
                        context.Send(param => {
                            if (OnStateChanged != null) {
                                OnStateChanged(param.ToString());
                            }
                        }, "Connected");
                    }

                    // STOP from the server ends this pass for a reconnect, after it has been
                    // forwarded to OnReceive.
                    if (NMQMessageType.STOP == messageType) {
                        lock (this) {
                            needReconnect = true;
                            poller.Pulse.Set();
                        }
                    }
                } catch (Exception x) {
                    log.ErrorException("Exception handling message", x);                
                }
            }
        }
        
        /// <summary>
        /// Push prepends, so the type frame, pushed last, is sent first, followed by "ProcessID
        /// time". With no socket (between passes) nothing is sent, yet OnSend is still raised with
        /// the type and time.
        /// </summary>
        private void SendMessageWithType(NMQMessageType messageType)
        {
            string currentTime = DateTime.Now.ToLongTimeString();
            log.Log(messageType == NMQMessageType.PING || messageType == NMQMessageType.PONG ? NLog.LogLevel.Trace : NLog.LogLevel.Debug, "Client sending " + messageType.ToString());
            ZmqMessage msg = new ZmqMessage();
            
            msg.Push(Encoding.UTF8.GetBytes(ProcessID + " " + currentTime));
            msg.Push(Encoding.UTF8.GetBytes(messageType.ToString()));
            
            lock (this) {
                if (socket != null) {
                    SendStatus status = socket.SendMessage(msg);
                    if (status != SendStatus.Sent)
                        log.Warn("Cannot send message: " + status.ToString());       
                }
            }
            
            // OnSend is checked again inside the callback, since it may have changed by the time
            // the context runs it.
            if (OnSend != null) {
                context.Send(new SendOrPostCallback(param => {
                    ArrayList args = param as ArrayList;
                    NMQMessageType t = (NMQMessageType)args[0];
                    string s = (string)args[1];
                    if (OnSend != null) {
                        OnSend(t, s);
                    }
                }), new ArrayList() {messageType, currentTime});
            }
        }
        /// <summary>
        /// One-line log summary of the flags a notification carries, each followed by ", "; groups
        /// "A" with 3 contacts and an unnamed empty one give: ReplaceGroup (2 items): "A" (3 items)
        /// "" (0 items),
        /// </summary>
        private string VerboseNTFY(ProtoNotification ntfy) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (ntfy.HasActionReplaceGroup) {
                sb.Append("ReplaceGroup (" + ntfy.GroupsCount + " items):");
                foreach (ProtoGroupWrapper g in ntfy.GroupsList) {
                    sb.Append(string.Format(" \"{0}\" ({1} items)", g.HasName ? g.Name : "", g.ContactsCount));
                }
                sb.Append(", ");
            }
            if (ntfy.HasActionUpdatePhoneStatus) {
                sb.Append("ActionUpdatePhoneStatus (").Append(ntfy.PhonesCount).Append(" items), ");
            }
            if (ntfy.HasActionCallContact) {
                sb.Append("ActionCallContact, ");
            }
            if (ntfy.HasActionCallNumber) {
                sb.Append("ActionCallNumber, ");
            }
            if (ntfy.HasActionShowSearchWindow) {
                sb.Append("ActionShowSearchWindow, ");
            }
            if (ntfy.HasConnectionStatus) {
                sb.Append("ConnectionStatus ").Append(ntfy.ConnectionStatus.ToString()).Append(", ");
            }
            if (ntfy.HasUpdateConnectionStatus) {
                sb.Append("UpdateConnectionStatus ").Append(ntfy.ConnectionStatus).Append(", ");
            }
            if (ntfy.HasSettingChanged) {
                sb.Append("SettingChanged, ");
            }
            if (ntfy.HasShowContactCard) {
                sb.Append("ShowContactCard, ");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Frames are the NTFY type name and then the serialized protobuf, with no ProcessID
        /// prefix; the receive handler accepts every NTFY without the echo check. Errors are
        /// logged, not thrown.
        /// </summary>
        public void SendNotification(ProtoNotification ntfy)
        {
            try {
                log.Debug("Client sending NTFY: " + VerboseNTFY(ntfy));
                ZmqMessage msg = new ZmqMessage();
                msg.Push(ntfy.ToByteArray());
                msg.Push(Encoding.UTF8.GetBytes(NMQMessageType.NTFY.ToString()));
                lock (this) {
                    if (socket != null) {
                        SendStatus status = socket.SendMessage(msg);
                        if (status != SendStatus.Sent)
                            log.Warn("Cannot send NTFY message: " + status.ToString());    
                    }
                }
                if (OnSendNotification != null) {
                    context.Send(new SendOrPostCallback(param => {
                        ProtoNotification x = (ProtoNotification)param;
                        if (OnSendNotification != null) {
                            OnSendNotification(x);
                        }
                    }), ntfy);
                }
            }catch (Exception e) {
                log.ErrorException("Cannot send NTFY message", e);
            }    
        }
        /// <summary>
        /// Connection loop; the constructor already runs it on a background thread.
        /// </summary>
        public void DoWork()
        {
            string url = "";

            exponentialTimeoutStep = 1;
            
            while (!shouldStopProcess)
            {
                try {
                    lock (this) {
                        // The port is re-read each pass; an unparsable setting leaves it 0.
                        Int32.TryParse(SettingsContainer.GetSetting(SettingType.Base_Port, true), out _port);
                        log.Info("Client try to connect to server on port " + _port);
                        // Posted, not sent: this thread holds the lock, and a handler or Dispose on
                        // the context's thread waiting for it would never let a Send return.
                        context.Post(param => {
                            if (OnStateChanged != null) {
                                OnStateChanged(param.ToString());
                            }
                        }, "Connecting...");
                        
                        url = "tcp://127.0.0.1:" + Port;
                        // Every pass raises the backoff exponent by one, up to 6, before anything
                        // is known about the attempt.
                        exponentialTimeoutStep = Math.Min(exponentialTimeoutStep + 1, 6);
                        
                        log.Trace("Recreate socket and poller to clean up connection");
                        // Only the constructor's pair is still open here; later passes closed theirs.
                        if (socket != null) {
                            socket.Dispose();
                            poller.Dispose();
                        }
                        socket = ctx.CreateSocket(SocketType.DEALER);
                        socket.Linger = TimeSpan.Zero;
                        socket.ReceiveReady += socket_ReceiveReady;
                        disposed = false;
                        
                        poller = new Poller();
                        poller.ClearSockets();
                        poller.AddSocket(socket);
                    }
                    
                    try {
                        // Connect runs outside the lock; a failure is only logged and the pass
                        // continues into the polling loop.
                        socket.Connect(url);
                    } catch (Exception e) {
                        log.WarnException("Exception connecting to server", e);                                
                    }
                    // Cleared before INIT goes out so a flag from the previous pass cannot end
                    // this one; lastActiveTime restarts the silence clock.
                    needReconnect = false;
                    lastActiveTime = DateTime.Now.Ticks;
                    SendInitForReconnect();
                    while (!shouldStopProcess && !needReconnect)
                    {
                        // Waits up to timeout for socket activity; the receive handler and Dispose
                        // set Pulse to cut the wait short.
                        poller.Poll(timeout);
                        long diff = DateTime.Now.Ticks - lastActiveTime;
                        // With the 2 s timeout, after 10 s of silence a PING goes out on each
                        // poll, and at 14 s the pass gives up.
                        if (diff >= timeout.Ticks * 5) {
                            SendMessageWithType(NMQMessageType.PING);                        
                        }
                        if (diff >= timeout.Ticks * 7) {
                            break;
                        }
                    }
                } catch (Exception e) {
                    log.WarnException("Exception handling connection loop", e);                
                }
                lock (this) {
                    // disposed is set once this pass's socket and poller are closed (here or by
                    // Dispose) and cleared when the next pass creates new ones.
                    if (!disposed) {
                        // Disconnect, unhooking and closing all happen under the lock, so Dispose
                        // and the send methods cannot use the socket while it is being closed.
                        try {
                            socket.Disconnect(url);
                        } catch (Exception e) {
                            log.WarnException("Exception disconnecting from server", e);                
                        }
                        try {
                            poller.ClearSockets();
                            socket.ReceiveReady -= socket_ReceiveReady;
                            poller.Pulse.Set();
                            // The two zero sleeps yield the thread after the poller is pulsed and
                            // before its objects are closed.
                            Thread.Sleep(0);
                            Thread.Sleep(0);
                            socket.Dispose();
                            poller.Dispose();
                        } catch (Exception e) {
                            log.WarnException("Exception cleaning up socket and poller", e);                
                        }
                        disposed = true;
                    }
                    // A null socket marks the gap between passes; sends skip it until the next
                    // pass creates a new one.
                    socket = null;
                    Connected = false;
                    log.Info("Client " + ProcessID + " disconnected");
                    context.Post(param => {
                        if (OnStateChanged != null) {
                            OnStateChanged(param.ToString());
                        }
                    }, "Disconnected");
                }
                // The wait is 2^step × 100 ms with at most 50 steps: failing passes wait 400, 800,
                // 1600 and 3200 ms, then 5000 ms each, since 2^6 = 64 is capped to 50. A pass that
                // connected reset the step to 1 and waits 200 ms. The stop flag is checked every
                // 100 ms.
                int waitSteps = Math.Min(1 << exponentialTimeoutStep, 50);
                log.Debug("Waiting for reconnection for " + (waitSteps * 100) + "ms");
                for (int i = 0; i < waitSteps && !shouldStopProcess; i++) {
                    Thread.Sleep(100);
                }
            }
        }
        private bool disposed = false;
        /// <summary>
        /// Sends STOP while the socket may still exist, sets the stop flag and pulses the poller so
        /// the loops end; holding the lock keeps DoWork from creating or closing the socket
        /// meanwhile.
        /// </summary>
        public void Dispose()
        {
            log.Trace("Disposing...");
            lock (this) {
                SendMessageWithType(NMQMessageType.STOP);
                shouldStopProcess = true;
                poller.Pulse.Set();
                Thread.Sleep(0);
                Thread.Sleep(0);
                // Between passes the connection loop has already closed them and dropped the socket.
                if (!disposed) {
                    socket.Dispose();
                    poller.Dispose();
                }
                disposed = true;
            }
            log.Debug("Disposed");
        }
    }
}
