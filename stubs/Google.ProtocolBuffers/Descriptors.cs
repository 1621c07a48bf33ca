// Stands in for the descriptor classes of the protobuf-csharp-port runtime (Google.ProtocolBuffers),
// with only the members that CSPhone.Model.RenvaBexMsg calls, written from that caller. The
// descriptor is built from its serialized bytes by Google.Protobuf's reflection.
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;

namespace Google.ProtocolBuffers.Descriptors {
    public sealed class FileDescriptor {
        public delegate ExtensionRegistry InternalDescriptorAssigner(FileDescriptor descriptor);

        private readonly ByteString data;

        private FileDescriptor(Google.Protobuf.Reflection.FileDescriptor file, ByteString data) {
            this.data = data;
            MessageTypes = file.MessageTypes.Select(m => new MessageDescriptor(m)).ToList().AsReadOnly();
        }

        public IList<MessageDescriptor> MessageTypes { get; private set; }

        /// <summary>
        /// Parses and cross-links the serialized FileDescriptorProto (the dependencies' bytes go
        /// first), then hands the result to the assigner.
        /// </summary>
        public static FileDescriptor InternalBuildGeneratedFileFrom(byte[] descriptorData, FileDescriptor[] dependencies, InternalDescriptorAssigner descriptorAssigner) {
            ByteString data = ByteString.CopyFrom(descriptorData);
            IReadOnlyList<Google.Protobuf.Reflection.FileDescriptor> files =
                Google.Protobuf.Reflection.FileDescriptor.BuildFromByteStrings(dependencies.Select(d => d.data).Concat(new[] { data }));
            FileDescriptor file = new FileDescriptor(files[files.Count - 1], data);
            descriptorAssigner(file);
            return file;
        }
    }

    public sealed class MessageDescriptor {
        internal MessageDescriptor(Google.Protobuf.Reflection.MessageDescriptor message) {
            Fields = message.Fields.InDeclarationOrder();
        }

        internal IList<Google.Protobuf.Reflection.FieldDescriptor> Fields { get; private set; }
    }
}
