// Stands in for the collections namespace of the protobuf-csharp-port runtime
// (Google.ProtocolBuffers.Collections), which CSPhone.Model.RenvaBexMsg names: here it only turns a
// repeated field's items into the read-only typed list that the messages hand out.
using System.Collections.Generic;
using System.Linq;

namespace Google.ProtocolBuffers.Collections {
    public static class Lists {
        internal static IList<T> AsReadOnly<T>(List<object> items) {
            return (items == null ? new List<T>() : items.Cast<T>().ToList()).AsReadOnly();
        }
    }
}
