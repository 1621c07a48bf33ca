/*
 * Tracks a login session and the state of an enterprise's phones from parsed server messages, and
 * reports each change through public delegate fields. A subclass owns the transport and the
 * synchronization context. It sends the text from CreateLoginMessage, feeds each parsed reply into
 * ProcessMessage, and overrides sendACK to answer notifications. A matching successful login reply
 * sets State to Active and posts the enterprise snapshot to processEnterpriseEvent. That method
 * rebuilds the phone dictionary and then replays the snapshot's call and registration events
 * through processEvent. Later notifications go through processEvent on the context's thread, and
 * each event there is kept only if its sequence number is newer than the one stored.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using CSPhone.Controller;
using CSPhone.Common;
using System.Windows;
using System.Threading;
using WebSocket4Net;
using Newtonsoft.Json;
using CSPhone.Model;
using CSPhoneSettings;

namespace CSPhone.Controller {
    /// <summary>
    /// Immutable login-state snapshot handed to OnStateChanged; comment is display text, while
    /// commentInternal carries the raw value, e.g. the server's bare status string in the error
    /// states.
    /// </summary>
    public class NotificationManagerState
    {
        public readonly LoginStateType state;
        public readonly string comment;
        public readonly string commentInternal;
        /// <summary>
        /// With no separate internal text, both comment fields receive the same string.
        /// </summary>
        public NotificationManagerState(LoginStateType state, string comment) 
        {
            this.state = state;
            this.comment = this.commentInternal = comment;
        }
        public NotificationManagerState(LoginStateType state, string comment, string commentInternal) {
            this.state = state;
            this.comment = comment;
            this.commentInternal = commentInternal;
        }
    }

    public abstract class ANotificationManager : IDisposable
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /*
         * Events
        */
        public Action OnSettingsChanged;
        /// <summary>
        /// These are plain delegate fields rather than events, so a subscriber assigning with =
        /// replaces any earlier handler; each one invoked in this class is checked for null first.
        /// </summary>
        public Action<NotificationManagerState> OnStateChanged;
        public Action<KeyValuePair<string, string>> OnEnterpriseChanged;
        public Action<List<string>, List<string>> OnPhonesChanged;
        public Action<string> OnPhoneDataChanged;
        public Action<string> OnPhoneStatusChanged;
        public Action<string> OnPhoneCallsChanged;
        public Action<string> OnPhoneRegistrationChanged;
        public Action<string> OnPhoneLastCallChanged;
        public Action<string> OnPhoneMwiChanged;
        public Action<string> OnRawMessage;
        public Action OnAfterEnterpriseEvent;
        public Action OnActivate;
        /*
         * Send-receive parameters
        */
        protected bool _shouldStopProcess;
        /// <summary>
        /// Guarded by locking this instance so it can be set from another thread; once set,
        /// callbacks already queued on the context skip their work.
        /// </summary>
        protected bool shouldStopProcess { 
            get {
                lock (this) {
                    return _shouldStopProcess;
                }
            } 
            set { 
                lock (this) {
                    _shouldStopProcess = value;
                }
            } 
        }
        protected String serverAddress = "";
        protected String proxyAddress = "";
        protected String loginDID = "";
        protected String loginPassword = "";
        /// <summary>
        /// State changes, notification events and the enterprise snapshot are posted here, so the
        /// subclass must assign it before State is first set or any message is processed, or those
        /// calls throw.
        /// </summary>
        protected System.Threading.SynchronizationContext context;

        /*
         * Internal objects params
        */
        protected NotificationManagerState _state;
        protected NexusLoginRequest loginRequest;
        public NexusLoginRequest LoginRequest {
            get {
                return loginRequest;
            }
        }
        protected NexusLoginResponse loginResponse;
        public NexusLoginResponse LoginResponse {
            get {
                return loginResponse;
            }
        }
        /// <summary>
        /// Last accepted enterprise snapshot; a new one must carry a greater sequenceNumber, and
        /// because CreateLoginMessage clears this field the first snapshot after a login is
        /// accepted whatever its number.
        /// </summary>
        protected EnterpriseEvent enterpriseEvent;
        protected KeyValuePair<string, string> enterprise;
        /*
         * Getters/Setters
        */
        public NotificationManagerState State {
            get { return _state; } 
            // The field changes at once, but listeners run later on the context, each getting the
            // value passed to this set rather than whatever _state holds by then.
            protected set { 
                _state = value; 
                context.Post(param=>{
                    if (!shouldStopProcess) {
                        NotificationManagerState par = param as NotificationManagerState;
                        
                        // Any state other than Active drops every phone: with phones A and B
                        // known, listeners get del = [A, B] and add = []; nothing is raised when
                        // the dictionary was already empty.
                        if (par.state != LoginStateType.Active) {
                            // clear phones list
                            List <string> del = new List<string>(phones.Keys);
                            List <string> add = new List<string>();
                            phones.Clear();
                            if (OnPhonesChanged != null) {
                                if (del.Count > 0 || add.Count > 0) {
                                    OnPhonesChanged(del, add);
                                }
                            }
                        }
                        if (OnStateChanged != null) OnStateChanged(par);
                    }
                }, value); 
            }
        }
        public DateTime Started { get ; protected set; }
        public KeyValuePair<string, string> Enterprise {
            get { return enterprise; }
            // Unlike State, this raises OnEnterpriseChanged synchronously on the setter's thread.
            protected set {
                enterprise = value;
                if (OnEnterpriseChanged != null)
                    OnEnterpriseChanged(value);
            }
        }
        /// <summary>
        /// Keyed by puid; the getter hands out the live dictionary that event processing mutates.
        /// </summary>
        protected Dictionary<String, PhoneState> phones = new Dictionary<string, PhoneState>();
        public Dictionary<String, PhoneState> Phones {
            get { return phones; }
        }

        public virtual string ServerAddress {
            get { return serverAddress; }
            set { serverAddress = value; }
        }
        public String LoginDID {
            get { return loginDID; }
            set { loginDID = value; }
        }
        public String LoginPassword {
            get { return loginPassword; }
            set { loginPassword = value; }
        }

        /// <summary>
        /// True while processEnterpriseEvent runs, including while the OnPhone* handlers it raises
        /// are running; OnAfterEnterpriseEvent is raised only after it is cleared.
        /// </summary>
        public bool DirtyEnterpriseEvent { get; private set; } 
        protected void processEnterpriseEvent(EnterpriseEvent ev) {
            DirtyEnterpriseEvent = true;
            log.Debug("Enterprise event processing started...");

            try {
                // A snapshot whose sequence number is not greater than the stored one is ignored,
                // yet the flag reset and OnAfterEnterpriseEvent below still happen.
                if (enterpriseEvent == null || enterpriseEvent.sequenceNumber < ev.sequenceNumber) {
                    enterpriseEvent = ev;
                    if (enterpriseEvent.leid != null && enterpriseEvent.name != null) 
                        Enterprise = new KeyValuePair<string,string>(enterpriseEvent.leid, enterpriseEvent.name);

                    // the phones list
                    List <string> del = new List<string>(phones.Keys);
                    List <string> add = new List<string>();
                    // del starts with every known puid and loses each one the snapshot repeats:
                    // known A,B and snapshot A,C give del = [B], add = [C], and A and C both get
                    // Data set and OnPhoneDataChanged. Entries with a null puid are skipped.
                    foreach (PhoneData p in enterpriseEvent.phoneDataList) {
                        if (p.puid != null) {
                            if (!phones.TryGetValue(p.puid, out PhoneState phone)) {
                                phones.Add(p.puid, phone = new PhoneState());
                                add.Add(p.puid);
                            } else {
                                del.Remove(p.puid);
                            }
                            phone.Data = p;
                            if (OnPhoneDataChanged != null)
                                OnPhoneDataChanged(p.puid);
                        }
                    }
                    foreach (string s in del) {
                        phones.Remove(s);
                    }
                    // Raised even when both lists are empty, unlike the clearing done in the State
                    // setter.
                    if (OnPhonesChanged != null) 
                        OnPhonesChanged(del, add);
                    
                    // Call events
                    foreach (CallEvent e in enterpriseEvent.phoneStatusEventList) {
                        // These call events, and the registration events below, run only after the
                        // dictionary is rebuilt, so events for newly added phones find their
                        // entry; processEvent's sequence checks still apply.
                        processEvent(e);
                    }

                    // Registration events
                    foreach (RegistrationEvent e in enterpriseEvent.registrationEventList) {
                        processEvent(e);
                    }
                }
            } catch (Exception x) {
                // A failure leaves the update partly applied; it is logged, and the flag reset and
                // after-event notification still run.
                log.ErrorException("Exception processing enterprise event", x);
            }
            
            log.Debug("Enterprise event processing finished");
            DirtyEnterpriseEvent = false;
            if (OnAfterEnterpriseEvent != null)
                OnAfterEnterpriseEvent();
        }
        /// <summary>
        /// Routes one event to the phone it names, dropping events with a null or unknown puid.
        /// Each kind is stored only if its sequenceNumber is strictly greater than the stored one,
        /// so an equal or older event changes and raises nothing.
        /// </summary>
        protected void processEvent(EventType ev) {
            if (ev.puid != null && phones.TryGetValue(ev.puid, out PhoneState phone)) {
                if (ev is RegistrationEvent) {
                    
                    if (phone.Registration == null || phone.Registration.sequenceNumber < ev.sequenceNumber) {
                        phone.Registration = ev as RegistrationEvent;
                        if (OnPhoneRegistrationChanged != null)
                            OnPhoneRegistrationChanged(ev.puid);
                    }                
                }
                if (ev is CallEvent) {
                    CallEvent callEvent = ev as CallEvent;
                    
                    if (phone.Status == null || phone.Status.sequenceNumber < callEvent.sequenceNumber) {
                        // PhoneStatus and IsRinging are captured before the new status is stored,
                        // so OnPhoneStatusChanged fires only when one of them actually changes.
                        bool? oldMWI = phone.PhoneStatus;
                        bool oldRinging = phone.IsRinging;
                        
                        phone.Status = callEvent;

                        if (phones.ContainsKey(callEvent.puid)) { 
                            // The phone's call record updates now, but OnPhoneCallsChanged is
                            // posted, so it runs later on the context rather than inside this
                            // call.
                            phones[callEvent.puid].newCallEvent(callEvent);
                            
                            context.Post(param => {
                                if (OnPhoneCallsChanged != null)
                                    OnPhoneCallsChanged(param as string); 
                            }, callEvent.puid);
                        }
                        
                        if ((phone.PhoneStatus != oldMWI || phone.IsRinging != oldRinging) && OnPhoneStatusChanged != null)
                        {
                            OnPhoneStatusChanged(ev.puid);
                        }
                    } 
                }
                else if (ev is NewCallEvent) {
                    // Reached only when ev is not a CallEvent; the MsgCountEvent check below is
                    // independent of both branches.
                    if (phone.LastCall == null || phone.LastCall.sequenceNumber < ev.sequenceNumber) {
                        phone.LastCall = ev as NewCallEvent;
                        if (OnPhoneLastCallChanged != null)
                            OnPhoneLastCallChanged(ev.puid);
                    }              
                }

                if (ev is MsgCountEvent) {
                    if (phone.Mwi == null || phone.Mwi.sequenceNumber < ev.sequenceNumber) {
                        phone.Mwi = ev as MsgCountEvent;
                        if (OnPhoneMwiChanged != null)
                            OnPhoneMwiChanged(ev.puid);
                    }              
                }
            }
        }

        /// <summary>
        /// Acknowledges a notification by echoing its transaction id with status "200 OK",
        /// serialized as indented JSON; request.transaction must be set.
        /// </summary>
        protected string CreateAckMessage(NexusNotifyRequest request) {
            NexusNotifyResponse response = new NexusNotifyResponse();
            response.message = NexusMsgType.Message.NOTIFY_RESPONSE.ToString();
            response.transaction = new Transaction();
            response.transaction.status = "200 OK";
            response.transaction.method = Transaction.Method.NOTIFY.ToString();
            response.transaction.id = request.transaction.id;
            return JsonConvert.SerializeObject(response, Formatting.Indented);
        }
        /// <summary>
        /// Starts a new login: State goes to Processing, and this request becomes the one whose
        /// transaction id ProcessMessage matches replies against; keepAlive is copied into it
        /// unchanged.
        /// </summary>
        protected String CreateLoginMessage(int keepAlive = 60000) 
        {
            State = new NotificationManagerState(LoginStateType.Processing, "Authenticating...");
            NexusLoginRequest request = new NexusLoginRequest();
            request.message = NexusMsgType.Message.LOGIN_REQUEST.ToString();
            request.transaction = new Transaction();
            request.transaction.status = "REQUEST";
            request.transaction.method = Transaction.Method.LOGIN.ToString();
            request.loginInfo = new LoginInfo();
            request.loginInfo.username = loginDID;
            request.loginInfo.password = loginPassword;
            request.loginInfo.appVersion = SettingsMain.Label["AppFullName"] + " " + SettingsContainer.GetSetting(SettingType.Version, false);
            
            loginRequest = request;
            loginRequest.keepalive = keepAlive;
            // The previous session's reply and enterprise snapshot are dropped here.
            loginResponse = null;
            enterpriseEvent = null;
            return JsonConvert.SerializeObject(request, Formatting.Indented);
        }
        /*
         *  Incoming messages processing
        */
        protected void ProcessMessage(NexusMsgType msg)
        {
            // A login reply is used only if it carries the current loginRequest's transaction id
            // and a non-null status; replies to any other request are ignored.
            if (msg is NexusLoginResponse) {
                NexusLoginResponse response = msg as NexusLoginResponse;
                if (response.transaction != null 
                        && loginRequest != null && loginRequest.transaction.id.Equals(response.transaction.id) 
                        && response.transaction.status != null) 
                {
                    loginResponse = response;
                    // The first character of the status picks the handler: "403 Forbidden" goes to
                    // Login400xResponse and becomes NotLoggedIn with comment "Client error: 403
                    // Forbidden"; any class other than 2, 4 or 6 is handled as a server error.
                    switch (msg.transaction.status.Substring(0, 1)) {
                        case "2": Login200xResponse(response); break;    // OK
                        case "4": Login400xResponse(msg); break;    // CLIENT ERROR
                        case "6": Login600xResponse(msg); break;    // SERVER ERROR
                        default: Login600xResponse(msg); break;    // UNKNOWN ERROR
                    }
                }
            }        

            if (msg is NexusNotifyRequest) {
                NexusNotifyRequest notify = msg as NexusNotifyRequest;
                // The acknowledgement is sent at once on the calling thread, before the events are
                // applied; here sendACK does nothing, so a subclass that answers notifications
                // overrides it.
                sendACK(notify);
                
                // Events are applied on the context's thread, the same thread the State setter
                // clears phones on, and are skipped once stopping has begun.
                context.Post(param => {
                    if (!shouldStopProcess)
                        foreach (var e in (param as NexusNotifyRequest).events) {
                            processEvent(e);
                        }
                }, notify);
            }
        }
        protected virtual void sendACK(NexusNotifyRequest notify) {
            return;
        }
        protected virtual void Login600xResponse(NexusMsgType msg) {
            State = new NotificationManagerState(LoginStateType.Unavailable, "Server error: " + msg.transaction.status, msg.transaction.status);
        }
        protected virtual void Login400xResponse(NexusMsgType msg) {
            State = new NotificationManagerState(LoginStateType.NotLoggedIn, "Client error: " + msg.transaction.status, msg.transaction.status);
        }
        /// <summary>
        /// The enterprise snapshot is posted after the Active state change, and its processing is
        /// skipped if stopping has begun by the time it runs.
        /// </summary>
        protected virtual void Login200xResponse(NexusLoginResponse response) {
            State = new NotificationManagerState(LoginStateType.Active, "Online");
            if (loginResponse.enterpriseEvent != null)
                context.Post(param => {
                    if (!shouldStopProcess)
                        processEnterpriseEvent(param as EnterpriseEvent);
                }, loginResponse.enterpriseEvent);
        }

        /// <summary>
        /// Both fire* methods only queue the notification on the context; the handler runs later,
        /// and not at all once stopping has begun.
        /// </summary>
        public void fireSettingsChanged() {
            context.Post(param => {
                if (!shouldStopProcess)
                    if (OnSettingsChanged != null)
                        OnSettingsChanged();
            }, null);
        }
        public virtual void fireActivateApp() {
            context.Post(param => {
                if (!shouldStopProcess)
                    if (OnActivate != null)
                        OnActivate();
            }, null);
        }
        /// <summary>
        /// Linear scan returning the first phone whose Did or Ext equals the normalized number as
        /// an exact string, or null when none does.
        /// </summary>
        public PhoneState GetPhoneStateByNumber (String number) {
            string normalizedNumber = PhoneManager.NormalizePhoneNoException(number);
            foreach (var phone in phones.Values) { 
                if (normalizedNumber.Equals(phone.Did) || normalizedNumber.Equals(phone.Ext))
                    return phone;
            }
            return null;
        }
        public abstract void Reconnect();
        public abstract void Dispose();
    }
}
