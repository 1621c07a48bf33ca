namespace CSPhoneLib.Model
{
    public enum PhoneStatusType 
    {
        None,
        NotRegistered,
        Busy,
        Available
    }

    /// <summary>
    /// Same first four members and order as PhoneStatusType, plus Ringing and DND, so casts between
    /// the two line up for those values.
    /// </summary>
    public enum ExtendedPhoneStatusType
    {
        None,
        NotRegistered,
        Busy,
        Available,
        Ringing,
        DND
    }
}
