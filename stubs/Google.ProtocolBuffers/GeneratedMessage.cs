// Stands in for the message and builder base classes of the protobuf-csharp-port runtime
// (Google.ProtocolBuffers), with only what the CSPhone.Model Proto* message classes call, written
// from those callers. Field values are kept by field number and put on the wire by the message's
// FieldAccessorTable; proto2 presence: a field is present once set, whatever its value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Google.ProtocolBuffers.Collections;
using Google.ProtocolBuffers.FieldAccess;

namespace Google.ProtocolBuffers {
    /// <summary>
    /// Empty in this stub, unlike the protobuf-csharp-port class, which holds registered
    /// extensions; here extension fields that arrive on the wire are skipped like any unknown
    /// field.
    /// </summary>
    public sealed class ExtensionRegistry {
    }

    /// <summary>
    /// Thrown by Build and ParseFrom when a required field is absent.
    /// </summary>
    public class UninitializedMessageException : Exception {
        public UninitializedMessageException(string field) : base("Message missing required field: " + field) {
        }
    }

    public abstract class AbstractMessage {
        /// <summary>Field number to value; a repeated field holds a List of its items.</summary>
        internal Dictionary<int, object> fields = new Dictionary<int, object>();

        internal abstract FieldAccessor[] Accessors { get; }

        public byte[] ToByteArray() {
            MemoryStream stream = new MemoryStream();
            CodedOutputStream output = new CodedOutputStream(stream);
            foreach (FieldAccessor accessor in Accessors) {
                object value;
                if (!fields.TryGetValue(accessor.Field.FieldNumber, out value)) continue;
                if (accessor.Field.IsRepeated) {
                    foreach (object item in (List<object>)value) accessor.Write(output, item);
                } else {
                    accessor.Write(output, value);
                }
            }
            output.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Unknown fields, and known ones sent with another wire type, are skipped.
        /// </summary>
        internal void MergeFrom(byte[] data) {
            CodedInputStream input = new CodedInputStream(data);
            uint tag;
            // The protobuf-csharp-port runtime keeps the fields it skips in the message's
            // UnknownFields and writes them out again; this stub drops them, so a message parsed
            // with ParseFrom and then sent on with ToByteArray loses them.
            while ((tag = input.ReadTag()) != 0) {
                int number = WireFormat.GetTagFieldNumber(tag);
                FieldAccessor accessor = Accessors.FirstOrDefault(a => a.Field.FieldNumber == number);
                if (accessor == null || accessor.WireType != WireFormat.GetTagWireType(tag)) {
                    input.SkipLastField();
                } else if (accessor.Field.IsRepeated) {
                    Add(number, accessor.Read(input));
                } else {
                    fields[number] = accessor.Read(input);
                }
            }
        }

        internal void Add(int number, object value) {
            object list;
            if (!fields.TryGetValue(number, out list)) fields[number] = list = new List<object>();
            ((List<object>)list).Add(value);
        }

        internal void CheckInitialized() {
            foreach (FieldAccessor accessor in Accessors) {
                if (accessor.Field.IsRequired && !fields.ContainsKey(accessor.Field.FieldNumber)) {
                    throw new UninitializedMessageException(accessor.Field.FullName);
                }
            }
        }

        protected internal bool HasField(int number) {
            return fields.ContainsKey(number);
        }

        protected internal T GetField<T>(int number) {
            object value;
            return (T)(fields.TryGetValue(number, out value) ? value : Accessors.First(a => a.Field.FieldNumber == number).Default);
        }

        protected internal IList<T> GetList<T>(int number) {
            object value;
            fields.TryGetValue(number, out value);
            return Lists.AsReadOnly<T>((List<object>)value);
        }

        protected internal int GetCount(int number) {
            object value;
            return fields.TryGetValue(number, out value) ? ((List<object>)value).Count : 0;
        }
    }

    public abstract class GeneratedMessage<TMessage, TBuilder> : AbstractMessage
        where TMessage : GeneratedMessage<TMessage, TBuilder>, new()
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>, new() {

        protected abstract FieldAccessorTable<TMessage, TBuilder> InternalFieldAccessors { get; }

        internal override FieldAccessor[] Accessors {
            get { return InternalFieldAccessors.Fields; }
        }

        public static TBuilder CreateBuilder() {
            return new TBuilder();
        }

        public static TMessage ParseFrom(byte[] data) {
            TBuilder builder = new TBuilder();
            builder.result.MergeFrom(data);
            return builder.Build();
        }
    }

    public abstract class GeneratedBuilder<TMessage, TBuilder>
        where TMessage : GeneratedMessage<TMessage, TBuilder>, new()
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>, new() {

        internal readonly TMessage result = new TMessage();

        protected T GetField<T>(int number) {
            return result.GetField<T>(number);
        }

        protected int GetCount(int number) {
            return result.GetCount(number);
        }

        protected TBuilder SetField(int number, object value) {
            if (value == null) throw new ArgumentNullException("value");
            result.fields[number] = value;
            return (TBuilder)this;
        }

        protected TBuilder AddField(int number, object value) {
            if (value == null) throw new ArgumentNullException("value");
            result.Add(number, value);
            return (TBuilder)this;
        }

        /// <summary>
        /// Returns a copy, so later changes to the builder do not reach the built message.
        /// </summary>
        public TMessage Build() {
            result.CheckInitialized();
            TMessage message = new TMessage();
            foreach (KeyValuePair<int, object> field in result.fields) {
                message.fields[field.Key] = field.Value is List<object> ? new List<object>((List<object>)field.Value) : field.Value;
            }
            return message;
        }
    }
}
