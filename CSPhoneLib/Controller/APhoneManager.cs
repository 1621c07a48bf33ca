/*
 * Declares the call-control operations a concrete phone manager must implement, plus callbacks for
 * reporting calls being placed and operation results.
 */
using System;

namespace CSPhone.Controller
{
    /// <summary>
    /// Result of one call-control operation as passed to OnOperationResponse: a success flag and
    /// display text.
    /// </summary>
    public class PhoneManagerState {
        public readonly bool success;
        public readonly string comment;
        public PhoneManagerState(bool success, string comment) 
        {
            this.success = success;
            this.comment = comment;
        }
    }
    public abstract class APhoneManager : IDisposable
    {
        /// <summary>
        /// Plain delegate fields; assigning with = replaces any earlier handler.
        /// </summary>
        public Action<string, string > OnPlacingCall;
        public Action<PhoneManagerState> OnOperationResponse;
        public abstract void PlaceCall(String phoneNumber);
        public abstract void PlaceCallWithName(String phoneNumber, String Name);
        public abstract void TransferTo(String phoneNumber);
        public abstract void TransferToWithName(String phoneNumber, String Name);
        public abstract void Hangup();
        public abstract void Answer();
        public abstract void CompleteTransfer();
        public abstract void CancelCompleteTransfer();
        public abstract void Dispose();
    }
}
