/*
 * Data classes for the JSON messages exchanged with the Nexus server: login and notify requests
 * and responses, plus the event payloads they carry. Every message carries a message name and a
 * Transaction. Every event carries an event name, a puid and a sequence number. JsonProperty names
 * map short wire keys such as sn, reg, prvIp, num and term onto readable fields. When reading, the
 * converters in this namespace pick the subclass from the message or event string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CSPhone.Model
{
    [JsonObject] public class NexusMsgType
    {
        /// <summary>
        /// A plain string holds one of the Message names, and that string is what the message
        /// converter switches on.
        /// </summary>
        [JsonProperty]
        public string message;

        [JsonProperty]
        public Transaction  transaction;

        public enum Message
        {
            LOGIN_REQUEST, LOGIN_RESPONSE,NOTIFY_REQUEST,NOTIFY_RESPONSE
        };
    };

    [JsonObject]
    public class NexusLoginRequest : NexusMsgType
    {
        [JsonProperty]
        public LoginInfo loginInfo;

        /// <summary>
        /// This default is sent unless the caller overrides it. NexusLoginResponse carries a
        /// keepalive of its own.
        /// </summary>
        [JsonProperty]
        public int keepalive = 60000;
    };

    [JsonObject]
    public class LoginInfo
    {
        /// <summary>
        /// Environment.OSVersion is read once, when the class is first used, and every new
        /// LoginInfo copies its VersionString into osVersion.
        /// </summary>
        private static  OperatingSystem osInfo = Environment.OSVersion;

        [JsonProperty]
        public string username;

        [JsonProperty]
        public string password;

        [JsonProperty]
        public bool updateOnlyUser;

        /// <summary>
        /// This stays "unknown" unless the caller sets the real application version before
        /// serializing.
        /// </summary>
        [JsonProperty]
        public string appVersion = "unknown";

        [JsonProperty]
        public string osVersion = osInfo.VersionString;
    }

    [JsonObject]
    public class NexusNotifyRequest : NexusMsgType
    {
        /// <summary>
        /// When the list is read through EventTypeConverter, each element becomes the subclass
        /// named by its own "event" field.
        /// </summary>
        [JsonProperty]
        public List<EventType> events;
    }

    /// <summary>
    /// The response adds nothing, so only the message name and the transaction are read into it.
    /// </summary>
    [JsonObject]
    public class NexusNotifyResponse : NexusMsgType
    {
        
    }


    [JsonObject]
    public class EventType
    {
        /// <summary>
        /// The JSON key is "event", which EventTypeConverter reads to choose the subclass. The
        /// Event enum lists the same names.
        /// </summary>
        [JsonProperty(PropertyName = "event")]
        public string eventName;

        [JsonProperty]
        public string puid;

        [JsonProperty(PropertyName = "sn")]
        public int sequenceNumber;

        public enum Event
        {
            CALL,        // used for both the controlled and the backup phone
            MWI,         // used for both the controlled and the backup phone
            REGISTRATION,// used for both the controlled and the backup phone
            ENTERPRISE,  // used in the login response only and is sent only for the controlled phone
            NEW_CALL     // new incoming call event sent for BACKUP phone only
        };
    };


    [JsonObject]
    public class NexusLoginResponse : NexusMsgType
    {
        [JsonProperty]
        public string version;

        [JsonProperty]
        public int keepalive;

        /// <summary>
        /// The enterprise data returned at login: the phone list, initial call states and
        /// registrations.
        /// </summary>
        [JsonProperty]
        public EnterpriseEvent enterpriseEvent;
    }


    [JsonObject]
    public class EnterpriseEvent : EventType
    {
        [JsonProperty]
        public string leid;

        [JsonProperty]
        public string name;

        [JsonProperty]
        public List<PhoneData> phoneDataList;

        /// <summary>
        /// The initial call state of each phone, in the same CallEvent shape as later CALL events.
        /// </summary>
        [JsonProperty]
        public List<CallEvent> phoneStatusEventList;

        [JsonProperty]
        public List<RegistrationEvent> registrationEventList;
    }


    [JsonObject]
    public class PhoneData
    {
        [JsonProperty]
        public string did;

        [JsonProperty(PropertyName = "first")]
        public string firstName;

        [JsonProperty(PropertyName = "last")]
        public string lastName;

        [JsonProperty(PropertyName = "ext")]
        public string extension;

        [JsonProperty]
        public string puid;                             // this is the unique id of the controlled phone

        [JsonProperty(PropertyName="pid")]
        public string portId;

        [JsonProperty]
        public string model;

        [JsonProperty]
        public string firmware;

        [JsonProperty]
        public string macAddress;

        /// <summary>
        /// PhoneState.SelfPhone treats a phone as its own exactly when this object is present.
        /// </summary>
        [JsonProperty]
        public DialData dialData;
    }


    [JsonObject]
    public class DialData
    {
        [JsonProperty]
        public string username;

        [JsonProperty]
        public string password;
    };


    [JsonObject]
    public class RegistrationEvent : EventType
    {
        [JsonProperty(PropertyName="reg")]
        public bool registered;

        /// <summary>
        /// The "last" key is kept as a raw string and is not parsed as a date.
        /// </summary>
        [JsonProperty(PropertyName="last")]
        public string lastRegistrationTime;

        [JsonProperty(PropertyName="prvIp")]
        public string privateIp;

        [JsonProperty(PropertyName="pubIp")]
        public string publicIp;

        [JsonProperty]
        public string proxy;
    }


    /// <summary>
    /// Message-waiting counts from an MWI event: voicemails split by read, unread and urgent, plus
    /// faxes.
    /// </summary>
    [JsonObject]
    public class MsgCountEvent : EventType
    {
        [JsonProperty(PropertyName="unread")]
        public int unreadVms;

        [JsonProperty(PropertyName="read")]
        public int readVms;

        [JsonProperty(PropertyName="unreadUrg")]
        public int unreadUrgentVms;

        [JsonProperty(PropertyName="readurg")]
        public int readUrgentVms;

        [JsonProperty(PropertyName="unreadFax")]
        public int unreadFaxes;

        [JsonProperty(PropertyName="readFax")]
        public int readFaxes;
    }

    /**************************************************************************************/
    /* Backup Phone Event
    /**************************************************************************************/
    [JsonObject]
    public class NewCallEvent : EventType
    {
        [JsonProperty]
        public bool page;

        /// <summary>
        /// These private fields are still read and written by Json.NET because they carry
        /// JsonProperty.
        /// </summary>
        [JsonProperty(PropertyName = "num")]
        private string remotePartyNumber;

        [JsonProperty(PropertyName = "name")]
        private string remotePartyName;

        /// <summary>
        /// The "ext" key is read as a bool here, unlike PhoneData, where "ext" is the extension
        /// string.
        /// </summary>
        [JsonProperty(PropertyName="ext")]
        public bool internalCall;           // call is between two internal entities

        [JsonProperty(PropertyName="group")]
        private string groupName="";

        /// <summary>
        /// This defaults to true. A received event without a "term" key therefore counts as
        /// incoming, and only the two-argument constructor sets it to false.
        /// </summary>
        [JsonProperty(PropertyName = "term")]
        private bool incomingCall = true;
        
        public NewCallEvent() { }

        /// <summary>
        /// This constructor builds a call placed from this side, so incomingCall is cleared.
        /// </summary>
        public NewCallEvent(string name, string number)
        {

            this.remotePartyNumber = number;
            this.remotePartyName = name;
            this.incomingCall = false;
            
        }
        public string RemotePartyName
        {
            get
            {
                // Null becomes an empty string, so display bindings never receive null.
                // RemotePartyNumber does the same.
                if (this.remotePartyName == null) return "";
                return this.remotePartyName;
            }
            set
            {
                this.remotePartyName = value;
            }
        }
        public string RemotePartyNumber
        {
            get
            {
                if (this.remotePartyNumber == null) return "";
                return this.remotePartyNumber;
            }
            set
            {
                this.remotePartyNumber = value;
            }
        }

        public bool IncomingCall
        {
            get{
                return incomingCall;
            }
        }

        public string IncomingCallText
        {
            get {
                if (!incomingCall) { return "outgoing call"; }
                return "incoming call";
            }
        }
        
        /// <summary>
        /// This is empty unless the JSON supplies a "group" value.
        /// </summary>
        public string GroupName{ get { return groupName; } }
    }

    /**************************************************************************************/
    /* Controlled Phone Events
    /**************************************************************************************/
    [JsonObject]
    public class CallEvent : NewCallEvent
    {
        public enum CallStatus
        { 
            early,              // early dialog is a TRYING message - 100 to 199
            confirmed,          // early dialog turns to confirmed/answered dialog with 200 <= x <= 299 responses
            terminated          // call terminated/ended from local (BYE request) or remote entity with appropriate 300-699 response
        };

        public CallEvent() {}

        [JsonProperty]
        public bool busy;

        [JsonProperty]
        public bool ringing;

        /// <summary>
        /// This defaults to terminated, so a CALL event without a "status" key makes
        /// PhoneState.newCallEvent remove every call with that gid.
        /// </summary>
        [JsonProperty]
        public CallStatus status = CallStatus.terminated;

        /// <summary>
        /// gid defaults to an empty string, so the gid comparisons in PhoneState.newCallEvent do
        /// not meet null unless the JSON sends an explicit null.
        /// </summary>
        [JsonProperty]
        public string gid = "";

        [JsonProperty]
        public string sipId = "";

        [JsonProperty]
        public string tid = "";

        /// <summary>
        /// For a received event, this is the local time at which the converter constructed the
        /// object.
        /// </summary>
        public DateTime created = DateTime.Now;
    };
}
