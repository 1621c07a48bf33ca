/*
 * An EventType subtype whose only added JSON-serialized field is the busy flag.
 */
using Newtonsoft.Json;

namespace CSPhone.Model
{
    [JsonObject]
    public class PhoneStatusEvent : EventType
    {
        [JsonProperty]
        public bool busy;
    }
}
