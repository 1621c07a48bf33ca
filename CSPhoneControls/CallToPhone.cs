using CSPhone.Model;

namespace CSPhoneControls
{
    /// <summary>
    /// A ringing call on a monitored phone, as listed on the monitoring pad. A call is known by
    /// its phone (puid) and its call id (gid).
    /// </summary>
    public class CallToPhone
    {
        public string puid;
        public string gid;

        public CallToPhone(PhoneData phone, CallEvent call)
        {
            puid = phone.puid;
            gid = call.gid;
            extension = phone.extension;
            Ringing = call.ringing;
        }

        /// <summary>
        /// The extension of the ringing phone: shown on the pad and picked up by its button.
        /// </summary>
        public string extension { get; set; }

        public bool Ringing { get; set; }

        /// <summary>
        /// Set once the call is being removed from the pad.
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Set once the user has picked the call up from the pad.
        /// </summary>
        public bool Pressed { get; set; }
    }
}
