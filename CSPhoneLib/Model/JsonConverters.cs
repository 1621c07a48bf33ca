/*
 * Json.NET converters that choose a concrete subclass from a discriminator field before filling it
 * in. ReadJson loads the whole object into a JObject, asks the subclass's Create for an empty
 * instance of the right type, then has the serializer populate that instance from the same
 * JObject. Messages are chosen by their "message" field and events by their "event" field. Any
 * value not listed throws ApplicationException. WriteJson throws, so these converters serve
 * reading only.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CSPhone.Model
{
    abstract class JsonCreationConverter<T> : JsonConverter
    {
        protected abstract T Create(Type objectType, JObject jObject);

        public override bool CanConvert(Type objectType)
        {
            // This is true for T and for every type derived from T, so the converter also claims
            // the subclasses it creates.
            return typeof(T).IsAssignableFrom(objectType);
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loading the whole object first lets Create read the discriminator wherever it
            // appears. A fresh reader over the JObject is needed because the original reader has
            // already moved past the object.
            JObject jObject = JObject.Load(reader);
            T target = Create(objectType, jObject);
            serializer.Populate(jObject.CreateReader(), target);
            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Writing is not supported by this converter.");
        }
    };

    class NexusMsgTypeConverter: JsonCreationConverter<NexusMsgType>
    {
        protected override NexusMsgType Create(Type objectType, JObject jObject)
         {
            string message = (string)jObject.Property("message");

            // The four accepted strings match the names in NexusMsgType.Message, and the match is
            // case-sensitive.
            switch (message)
            {
                case "LOGIN_REQUEST":
                        return new NexusLoginRequest();
                      
                case "LOGIN_RESPONSE":
                        return new NexusLoginResponse();
                    
                case "NOTIFY_REQUEST":
                    return new NexusNotifyRequest();

                case "NOTIFY_RESPONSE":
                    return new NexusNotifyResponse();
                
                default:
                         throw new ApplicationException(String.Format("Message type {0} is not supported!", message));
            }
        }
    };

    class EventTypeConverter : JsonCreationConverter<EventType>
    {
        protected override EventType Create(Type objectType, JObject jObject)
        {
            string eventType = (string)jObject.Property("event");

            // NEW_CALL and CALL produce different classes even though CallEvent derives from
            // NewCallEvent, so the "event" value alone decides whether the call-state fields are
            // expected.
            switch (eventType)
            {
                case "MWI":
                    return new MsgCountEvent();

                case "REGISTRATION":
                    return new RegistrationEvent();

                case "ENTERPRISE":
                    return new EnterpriseEvent();

                case "NEW_CALL":
                    return new NewCallEvent();
                case "CALL":
                    return new CallEvent();

                default:
                    throw new ApplicationException(String.Format("Event type {0} is not supported!", eventType));
            }
        }
    };
}
