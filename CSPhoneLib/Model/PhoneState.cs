/*
 * Keeps the current view of one phone: its directory data, its latest status, registration,
 * message-waiting and last-call events, and a list of active calls. Fields start as empty
 * instances, but the setters accept null, so the derived properties check for null first.
 * newCallEvent keeps the call list in step with CALL events for this phone's puid. Calls hands out
 * a copy, so callers see a snapshot.
 */
using System;
using System.Collections.Generic;

namespace CSPhone.Model
{
    public class PhoneState
    {
        private PhoneData data =  new PhoneData();
        private CallEvent status = new CallEvent();
        private RegistrationEvent registration = new RegistrationEvent();
        private MsgCountEvent mwi = new MsgCountEvent();
        private NewCallEvent lastCall = new NewCallEvent();
        private List<CallEvent> calls = new List<CallEvent>();


        public PhoneData Data
        {
            get { return this.data; }
            set { this.data = value; }
        }

        public CallEvent Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        public RegistrationEvent Registration
        {
            get { return this.registration; }
            set { this.registration = value; }
        }

        public MsgCountEvent Mwi
        {
            get { return this.mwi; }
            set { this.mwi = value; }
        }

        public NewCallEvent LastCall
        {
            get { return this.lastCall; }
            set { this.lastCall = value; }
        }

        public List<CallEvent> Calls
        {
            get
            {
                // The copy is unaffected by later newCallEvent changes, but the CallEvent objects
                // in it are the same objects.
                List<CallEvent> result = new List<CallEvent>();
                result.AddRange(this.calls);
                return result;
            }
            // The private setter ignores its value, so the list can change only through
            // newCallEvent.
            private set { }
        }

        public string Did 
        {
            get {
                // "None" is a display placeholder for missing data. Ext uses the same placeholder.
                if (data == null || data.did == null) return "None";
                return data.did;
            }
        }
        public string Ext
        {
            get
            {
                if (data == null || data.extension == null) return "None";
                return data.extension;
            }
        }

        public string FullName 
        {
            get {
                if (data == null) return "";
                // First name "Jo" with no last name gives "Jo " with a trailing space, and both
                // missing gives "". SecondName puts the last name first.
                return ((data.firstName != null) ? data.firstName + " " : "") + ((data.lastName != null) ? data.lastName : "");
            } 
        }
        public string SecondName
        {
            get
            {
                if (data == null) return "";
                return ((data.lastName != null) ? data.lastName + " " : "") + ((data.firstName != null) ? data.firstName : "");
            }
        }

        public Nullable<bool> PhoneStatus
        {
            get
            {
                // Null means unknown: the phone is not registered, or status or registration is
                // missing. Otherwise the result is the busy flag of Status only, not of Calls.
                if (status != null && registration != null && registration.registered)
                {
                    return status.busy;
                }
                else
                    return null;
            }
        }

        
        public bool IsRinging
        {
            get
            {
                // An unregistered phone never rings. Otherwise Status is checked first, then each
                // tracked call.
                if (status == null || registration == null || !registration.registered)
                {
                    return false;
                }
                if (status.ringing)
                {
                    return true;
                }
                else
                    foreach (CallEvent call in calls)
                    {
                        if (call.ringing)
                        {
                            return true;
                        }
                    }
                    return false;
            }
        }

        public bool SelfPhone { get {
            return this.data != null && this.data.dialData != null;
        } }

        public void newCallEvent(CallEvent call)
        {
            // Events for other phones are ignored. Matching is by puid, and within a phone by gid.
            if (call.puid.Equals(this.data.puid))
            {
                if (call.status == CallEvent.CallStatus.terminated)
                {
                    // A terminated event removes every tracked call that shares its gid, and a gid
                    // not in the list changes nothing.
                    this.calls.RemoveAll(x => call.gid.Equals(x.gid));
                }
                else
                {
                    bool found = false;
                    int index = 0;
                    foreach (CallEvent c in this.calls)
                    {
                        if (call.gid.Equals(c.gid))
                        {
                            // The new event takes the old one's position: it is inserted in front,
                            // then the old object is removed. The break is required because
                            // changing the list during the foreach would throw on the next step.
                            this.calls.Insert(index, call);
                            this.calls.Remove(c);
                            found = true;
                            break;
                        }
                        ++index;
                    }

                    // For example, with calls [A(g1), B(g2)], a confirmed g2 event gives [A, new
                    // g2], and an event for g3 is appended to the end.
                    if (!found) this.calls.Add(call);
                }
            }
        }
            
    }
}
