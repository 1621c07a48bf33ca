using System.Collections.Generic;
using Google.ProtocolBuffers;
using Google.ProtocolBuffers.FieldAccess;

namespace CSPhone.Model
{
    // The messages of RenvaBexMsg's descriptor, with the members the tray, the tel: handler and the
    // Outlook add-in use. Field numbers are the descriptor's; descriptor and field accessors come
    // from RenvaBexMsg.

    public sealed class ProtoPhoneWrapper : GeneratedMessage<ProtoPhoneWrapper, ProtoPhoneWrapper.Builder>
    {
        /// <summary>
        /// The numbers passed to GetField and SetField must match this table's descriptor.
        /// </summary>
        protected override FieldAccessorTable<ProtoPhoneWrapper, Builder> InternalFieldAccessors
        {
            get { return RenvaBexMsg.internal__static_CSPhone_Model_ProtoPhoneWrapper__FieldAccessorTable; }
        }

        /// <summary>
        /// Phonetype has no presence check here, so an unset field cannot be told from a set one.
        /// </summary>
        public uint Phonetype { get { return GetField<uint>(1); } }
        public bool HasNumber { get { return HasField(2); } }
        public string Number { get { return GetField<string>(2); } }
        public bool HasStatus { get { return HasField(4); } }
        /// <summary>
        /// Check HasStatus first; Status alone does not show whether a status was sent.
        /// </summary>
        public uint Status { get { return GetField<uint>(4); } }

        public sealed class Builder : GeneratedBuilder<ProtoPhoneWrapper, Builder>
        {
            public Builder SetPhonetype(uint value) { return SetField(1, value); }
            public Builder SetNumber(string value) { return SetField(2, value); }
            public Builder SetExt(string value) { return SetField(3, value); }
            public Builder SetStatus(uint value) { return SetField(4, value); }
        }
    }

    public sealed class ProtoContactWrapper : GeneratedMessage<ProtoContactWrapper, ProtoContactWrapper.Builder>
    {
        protected override FieldAccessorTable<ProtoContactWrapper, Builder> InternalFieldAccessors
        {
            get { return RenvaBexMsg.internal__static_CSPhone_Model_ProtoContactWrapper__FieldAccessorTable; }
        }

        public string Uniqueid { get { return GetField<string>(1); } }
        public string Name { get { return GetField<string>(3); } }
        public IList<ProtoPhoneWrapper> PhonesList { get { return GetList<ProtoPhoneWrapper>(4); } }
        public bool IsOutlookContact { get { return GetField<bool>(5); } }
        public bool HasLyncAddress { get { return HasField(6); } }
        public string LyncAddress { get { return GetField<string>(6); } }

        public sealed class Builder : GeneratedBuilder<ProtoContactWrapper, Builder>
        {
            public Builder SetUniqueid(string value) { return SetField(1, value); }
            public Builder SetName(string value) { return SetField(3, value); }
            /// <summary>
            /// The builder is built at once, so changes made to it after this call are not in the
            /// message.
            /// </summary>
            public Builder AddPhones(ProtoPhoneWrapper.Builder value) { return AddField(4, value.Build()); }
            public Builder SetIsOutlookContact(bool value) { return SetField(5, value); }
            public Builder SetLyncAddress(string value) { return SetField(6, value); }
        }
    }

    public sealed class ProtoGroupWrapper : GeneratedMessage<ProtoGroupWrapper, ProtoGroupWrapper.Builder>
    {
        protected override FieldAccessorTable<ProtoGroupWrapper, Builder> InternalFieldAccessors
        {
            get { return RenvaBexMsg.internal__static_CSPhone_Model_ProtoGroupWrapper__FieldAccessorTable; }
        }

        public bool HasName { get { return HasField(2); } }
        public string Name { get { return GetField<string>(2); } }
        public int ContactsCount { get { return GetCount(3); } }
        public IList<ProtoContactWrapper> ContactsList { get { return GetList<ProtoContactWrapper>(3); } }

        public sealed class Builder : GeneratedBuilder<ProtoGroupWrapper, Builder>
        {
            /// <summary>
            /// The builder exposes Uniqueid and Name so a sender can read them back before Build.
            /// </summary>
            public string Uniqueid { get { return GetField<string>(1); } }
            public Builder SetUniqueid(string value) { return SetField(1, value); }
            public string Name { get { return GetField<string>(2); } }
            public Builder SetName(string value) { return SetField(2, value); }
            public Builder AddContacts(ProtoContactWrapper.Builder value) { return AddField(3, value.Build()); }
        }
    }

    /// <summary>
    /// Each action is its own optional bool, so one notification can carry several actions; readers
    /// check the Has flags to tell which are set.
    /// </summary>
    public sealed class ProtoNotification : GeneratedMessage<ProtoNotification, ProtoNotification.Builder>
    {
        protected override FieldAccessorTable<ProtoNotification, Builder> InternalFieldAccessors
        {
            get { return RenvaBexMsg.internal__static_CSPhone_Model_ProtoNotification__FieldAccessorTable; }
        }

        public bool HasActionReplaceGroup { get { return HasField(1); } }
        public bool ActionReplaceGroup { get { return GetField<bool>(1); } }
        public int GroupsCount { get { return GetCount(2); } }
        public IList<ProtoGroupWrapper> GroupsList { get { return GetList<ProtoGroupWrapper>(2); } }
        public bool HasActionUpdatePhoneStatus { get { return HasField(3); } }
        public bool ActionUpdatePhoneStatus { get { return GetField<bool>(3); } }
        public int PhonesCount { get { return GetCount(4); } }
        public IList<ProtoPhoneWrapper> PhonesList { get { return GetList<ProtoPhoneWrapper>(4); } }
        public bool HasActionCallContact { get { return HasField(5); } }
        // Read by the field accessor table, which takes the class of the nested message from it.
        public ProtoContactWrapper Contact { get { return GetField<ProtoContactWrapper>(6); } }
        public bool HasActionCallNumber { get { return HasField(7); } }
        public bool ActionCallNumber { get { return GetField<bool>(7); } }
        public bool HasPhone { get { return HasField(8); } }
        public ProtoPhoneWrapper Phone { get { return GetField<ProtoPhoneWrapper>(8); } }
        public bool HasActionShowSearchWindow { get { return HasField(9); } }
        public bool ActionShowSearchWindow { get { return GetField<bool>(9); } }
        public bool HasUpdateConnectionStatus { get { return HasField(10); } }
        /// <summary>
        /// HasConnectionStatus, not the value, tells whether field 11 was sent; a sent zero still
        /// counts.
        /// </summary>
        public bool HasConnectionStatus { get { return HasField(11); } }
        public uint ConnectionStatus { get { return GetField<uint>(11); } }
        /// <summary>
        /// Only the presence of field 12 is read, so SetSettingChanged(false) still makes
        /// HasSettingChanged true.
        /// </summary>
        public bool HasSettingChanged { get { return HasField(12); } }
        public bool HasShowContactCard { get { return HasField(14); } }
        public bool ShowContactCard { get { return GetField<bool>(14); } }
        public bool HasEntryID { get { return HasField(15); } }
        public string EntryID { get { return GetField<string>(15); } }
        public bool HasActionTelNumber { get { return HasField(16); } }
        public bool ActionTelNumber { get { return GetField<bool>(16); } }
        public bool HasTelNumber { get { return HasField(17); } }
        public string TelNumber { get { return GetField<string>(17); } }
        public bool HasActionLyncContacts { get { return HasField(18); } }
        public bool ActionLyncContacts { get { return GetField<bool>(18); } }
        /// <summary>
        /// LyncContacts has no presence check; HasActionLyncContacts marks the action.
        /// </summary>
        public string LyncContacts { get { return GetField<string>(19); } }

        public sealed class Builder : GeneratedBuilder<ProtoNotification, Builder>
        {
            public Builder SetActionReplaceGroup(bool value) { return SetField(1, value); }
            /// <summary>
            /// Lets a sender check how many groups were added before building.
            /// </summary>
            public int GroupsCount { get { return GetCount(2); } }
            public Builder AddGroups(ProtoGroupWrapper.Builder value) { return AddField(2, value.Build()); }
            public Builder SetActionUpdatePhoneStatus(bool value) { return SetField(3, value); }
            public Builder AddPhones(ProtoPhoneWrapper.Builder value) { return AddField(4, value.Build()); }
            public Builder SetActionCallNumber(bool value) { return SetField(7, value); }
            /// <summary>
            /// As with AddPhones, the phone builder is built at once, and later changes to it are
            /// not in the message.
            /// </summary>
            public Builder SetPhone(ProtoPhoneWrapper.Builder value) { return SetField(8, value.Build()); }
            public Builder SetActionShowSearchWindow(bool value) { return SetField(9, value); }
            public Builder SetConnectionStatus(uint value) { return SetField(11, value); }
            public Builder SetSettingChanged(bool value) { return SetField(12, value); }
            public Builder SetShowContactCard(bool value) { return SetField(14, value); }
            public Builder SetEntryID(string value) { return SetField(15, value); }
            public Builder SetActionTelNumber(bool value) { return SetField(16, value); }
            public Builder SetTelNumber(string value) { return SetField(17, value); }
            public Builder SetActionLyncContacts(bool value) { return SetField(18, value); }
            public Builder SetLyncContacts(string value) { return SetField(19, value); }
        }
    }
}
