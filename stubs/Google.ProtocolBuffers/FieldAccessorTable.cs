// Stands in for the field accessor table of the protobuf-csharp-port runtime (Google.ProtocolBuffers),
// with only what CSPhone.Model.RenvaBexMsg and the Proto* message classes call, written from those
// callers. Each field is read and written on the wire through Google.Protobuf's coded streams.
using System;
using System.Reflection;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using MessageDescriptor = Google.ProtocolBuffers.Descriptors.MessageDescriptor;

namespace Google.ProtocolBuffers.FieldAccess {
    /// <summary>
    /// One accessor per field of the descriptor, in declaration order, under the names the
    /// message class gives its properties.
    /// </summary>
    public sealed class FieldAccessorTable<TMessage, TBuilder> {
        internal readonly FieldAccessor[] Fields;

        public FieldAccessorTable(MessageDescriptor descriptor, string[] camelCaseNames) {
            Fields = new FieldAccessor[camelCaseNames.Length];
            for (int i = 0; i < Fields.Length; i++) {
                Fields[i] = new FieldAccessor(descriptor.Fields[i], typeof(TMessage), camelCaseNames[i]);
            }
        }
    }

    internal sealed class FieldAccessor {
        internal readonly FieldDescriptor Field;
        internal readonly WireFormat.WireType WireType;
        /// <summary>The value of an absent field: "", 0, false, or null for a message.</summary>
        internal readonly object Default;
        private readonly Func<byte[], object> parseMessage;

        internal FieldAccessor(FieldDescriptor field, Type messageType, string name) {
            Field = field;
            switch (field.FieldType) {
                case FieldType.UInt32:
                    WireType = WireFormat.WireType.Varint;
                    Default = 0u;
                    break;
                case FieldType.Bool:
                    WireType = WireFormat.WireType.Varint;
                    Default = false;
                    break;
                case FieldType.String:
                    WireType = WireFormat.WireType.LengthDelimited;
                    Default = "";
                    break;
                case FieldType.Message:
                    WireType = WireFormat.WireType.LengthDelimited;
                    // The class of a nested message is the type of the message's property of that
                    // name (XList for a repeated field); its static ParseFrom reads it.
                    Type type = messageType.GetProperty(field.IsRepeated ? name + "List" : name).PropertyType;
                    if (field.IsRepeated) type = type.GetGenericArguments()[0];
                    parseMessage = (Func<byte[], object>)Delegate.CreateDelegate(typeof(Func<byte[], object>),
                        type.GetMethod("ParseFrom", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(byte[]) }, null));
                    break;
                default:
                    throw new NotSupportedException("Field " + field.FullName + " of type " + field.FieldType);
            }
        }

        internal void Write(CodedOutputStream output, object value) {
            output.WriteTag(Field.FieldNumber, WireType);
            switch (Field.FieldType) {
                case FieldType.UInt32: output.WriteUInt32((uint)value); break;
                case FieldType.Bool: output.WriteBool((bool)value); break;
                case FieldType.String: output.WriteString((string)value); break;
                default: output.WriteBytes(ByteString.CopyFrom(((AbstractMessage)value).ToByteArray())); break;
            }
        }

        internal object Read(CodedInputStream input) {
            switch (Field.FieldType) {
                case FieldType.UInt32: return input.ReadUInt32();
                case FieldType.Bool: return input.ReadBool();
                case FieldType.String: return input.ReadString();
                default: return parseMessage(input.ReadBytes().ToByteArray());
            }
        }
    }
}
