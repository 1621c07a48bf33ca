/*
 * Keeps a WebSocket link to a NEXUS server: it logs in when the socket opens and retries with
 * growing delays after errors or closes. Connection work runs under lock(this). A one-shot timer
 * calls OnReconnect, which replaces any current socket, and socket handlers ignore events from
 * sockets no longer current. Incoming JSON is posted raw to OnRawMessage, then deserialized and
 * handed to ProcessMessage, whose login outcomes arrive in the Login overrides that set State and
 * schedule the next attempt. Dispose disarms the timer and makes later ticks and posted callbacks
 * do nothing.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocket4Net;
using SuperSocket.ClientEngine;

namespace CSPhone.Controller
{
    using Model;

    
    public class NotificationManager:ANotificationManager
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        
        private WebSocket ws;
        /// <summary>
        /// Created disarmed (-1, -1); each Change with period -1 arms a single tick.
        /// </summary>
        private System.Threading.Timer reconnectionTimer;
        private int reconnectionPos;
        /// <summary>
        /// Retry delays in ms (5 s, 10 s, 30 s, 1 min, 5 min); once exhausted, the last one
        /// repeats.
        /// </summary>
        private long[] reconnectionTMS = new long[] { 5000, 10000, 30000, 60000, 5*60000 };

        /// <summary>
        /// Keep-alive in seconds, used as the ping interval and sent in the login message as
        /// milliseconds.
        /// </summary>
        private int keepAliveInterval = 15;

        public NotificationManager(SynchronizationContext context)
        {
            logger.Trace("Creating...");
            this.context = context;
            shouldStopProcess = false;
            State = new NotificationManagerState(LoginStateType.Processing, "Loading...");
            Started = DateTime.Now;
            reconnectionTimer = new Timer(OnReconnect, null, -1, -1);
            logger.Debug("Created");
        }

        /// <summary>
        /// Resets backoff. Empty credentials mean logged out and the link is dropped; otherwise the
        /// timer fires at once on a pool thread.
        /// </summary>
        public override void Reconnect()
        {
            RestartReconnectionTMS();
            if (loginPassword.Equals("") || LoginDID.Equals("")) {
                State = new NotificationManagerState(LoginStateType.NotLoggedIn, "Logged Out");
                DropConnection();
            } else {
                reconnectionTimer.Change(0, -1);
            }
        }
        
        public override string ServerAddress { 
            get { return serverAddress; } 
            set { 
                serverAddress = value; 
                // A new address resets keep-alive, so a value lowered by an earlier server's login
                // response does not carry over.
                keepAliveInterval = 15;
            } 
        }
        
        public override void Dispose()
        {
            logger.Trace("Disposing...");
            lock (this) {
                reconnectionTimer.Change(-1, -1);
                shouldStopProcess = true;
                DropConnection();
            }
            logger.Debug("Disposed");
        }

        /// <summary>
        /// Returns the current delay and advances; successive calls give 5000, 10000, 30000, 60000,
        /// 300000, 300000.
        /// </summary>
        private long NextReconnectionTMS() {
            if (reconnectionPos >= reconnectionTMS.Length) {
                reconnectionPos = reconnectionTMS.Length - 1;
            };
            return reconnectionTMS[reconnectionPos++];
        }

        private void RestartReconnectionTMS() {
            reconnectionPos = 0;
        }

        private void OnReconnect(object state) {
            lock (this) {
                // A tick that was already waiting for the lock while Dispose ran opens nothing.
                if (shouldStopProcess) return;
                // The old socket is unhooked and closed first, so its events cannot reach the
                // handlers.
                DropConnection();
                try {
                    logger.Info("Connecting to NEXUS server: "+serverAddress);
                    State = new NotificationManagerState(LoginStateType.Processing, "Connecting...");
                    ws = new WebSocket(serverAddress);
                    ws.Security.AllowUnstrustedCertificate = false;
                    ws.AutoSendPingInterval = keepAliveInterval;
                    ws.EnableAutoSendPing = true;
                    ws.MessageReceived += wsMessageReceived;
                    ws.Error += wsError;
                    ws.Opened += wsOpened;
                    ws.Closed += wsClosed;
                    Started = DateTime.Now;
                    ws.Open();
                } catch (Exception e) {
                    // No retry is scheduled here; the state stays Unavailable until Reconnect.
                    logger.ErrorException("Cannot open NEXUS connection", e);
                    State = new NotificationManagerState(LoginStateType.Unavailable, "Error: Invalid server address");
                    DropConnection();
                }
            }
        }

        /// <summary>
        /// Handlers are detached before Close, so the dropped socket's Closed event cannot schedule
        /// a reconnect. ws is cleared even when Close throws.
        /// </summary>
        private void DropConnection() {
            if (ws != null) {
                try {
                    logger.Warn("Dropping NEXUS connection");
                    ws.MessageReceived -= wsMessageReceived;
                    ws.Error -= wsError;
                    ws.Opened -= wsOpened;
                    ws.Closed -= wsClosed;
                    ws.Close();
                } catch (Exception e) {
                    logger.WarnException("Exception dropping NEXUS connection", e);
                } finally {
                    ws = null;
                }
            }
        }

        private void wsMessageReceived(object sender, MessageReceivedEventArgs args) {
            lock (this) {
                // The sender check ignores late events from a socket that has already been
                // replaced.
                if (ws != null && ws.Equals(sender)) {
	         	    string formatted = JsonConvert.SerializeObject(JObject.Parse(args.Message), Formatting.Indented);
                    logger.Debug("Received from NEXUS:\n" + formatted);
                    Console.WriteLine("Received from NEXUS:\n" + formatted);
                    // The posted callback locks again and does nothing after Dispose.
                    context.Post((param)=>{
                        lock(this) {
                            if (!shouldStopProcess) {
                                if (OnRawMessage != null) OnRawMessage(param as string);
                            }
                        }
                    },args.Message);
                    try {
                        NexusMsgType message = JsonConvert.DeserializeObject<NexusMsgType>(args.Message, new NexusMsgTypeConverter(), new EventTypeConverter());
                        ProcessMessage(message);
                    } catch (Exception e) {
                        logger.ErrorException("Cannot deserialize and process NEXUS message", e);
                    }
	            }
            }
        }

        /// <summary>
        /// A 6xx server error retries after the next backoff delay.
        /// </summary>
        protected override void Login600xResponse(NexusMsgType msg) {
            State = new NotificationManagerState(LoginStateType.Unavailable, "Server error: " + msg.transaction.status, msg.transaction.status);
            DropConnection();
            reconnectionTimer.Change(NextReconnectionTMS(), -1);
        }

        /// <summary>
        /// A 4xx client error schedules no retry; the state stays NotLoggedIn until Reconnect.
        /// </summary>
        protected override void Login400xResponse(NexusMsgType msg) {
            State = new NotificationManagerState(LoginStateType.NotLoggedIn, "Client error: " + msg.transaction.status, msg.transaction.status);
            DropConnection();
        }

        protected override void Login200xResponse(NexusLoginResponse response) {
            // Accepts a shorter keep-alive in ms of at least 1000. With the current 15, a response
            // of 10000 sets 10 and reconnects at once; the next login then sends 10000, which is
            // not below 10, so it goes Online. Responses of 15000 or 500 are ignored.
            if (response.keepalive != 0 && response.keepalive/1000 < keepAliveInterval && response.keepalive>=1000) {
                keepAliveInterval = response.keepalive/1000;
                DropConnection();
                reconnectionTimer.Change(0, -1);
	      	} else {
                RestartReconnectionTMS();
                State = new NotificationManagerState(LoginStateType.Active, "Online");
    	      	if (loginResponse.enterpriseEvent!=null) {
                    context.Post((param)=>{
                        lock(this) {
                            if (!shouldStopProcess) {
                                processEnterpriseEvent(param as EnterpriseEvent);
                            }
                        }
                    },loginResponse.enterpriseEvent);
                }
    	    }
        }

        protected override void sendACK(NexusNotifyRequest notify) {
            string ack = CreateAckMessage(notify);
            logger.Debug("Send to NEXUS:\n" + ack);
            ws.Send(ack);
        }

        private void wsError(object sender, ErrorEventArgs args) {
            lock (this) {
                if (ws != null && ws.Equals(sender)) {
                    logger.ErrorException("NEXUS connection error", args.Exception);
                    State = new NotificationManagerState(LoginStateType.Unavailable, "Error: Server is unavailable");
                    DropConnection();
                    reconnectionTimer.Change(NextReconnectionTMS(), -1);
                }
            }
        }

        /// <summary>
        /// Logs in with the keep-alive in ms, e.g. 15 gives 15000.
        /// </summary>
        private void wsOpened(object sender, EventArgs args) {
            lock (this) {
                logger.Info("NEXUS connection opened");
                string s = CreateLoginMessage(keepAliveInterval * 1000);
                logger.Debug("Send to NEXUS:\n" + s);
                ws.Send(s);
            }
        }

        private void wsClosed(object sender, EventArgs args) {
            lock (this) {
                if (ws != null && ws.Equals(sender)) {
                    logger.Info("NEXUS connection closed");
                    ws = null;
                    // A close after a 4xx keeps NotLoggedIn and schedules no retry; other closes
                    // back off.
                    if (State.state != LoginStateType.NotLoggedIn) {
                        State = new NotificationManagerState(LoginStateType.Unavailable, "Disconnected");
                        reconnectionTimer.Change(NextReconnectionTMS(), -1);
                    }
                }
            }
        }

    }
}
