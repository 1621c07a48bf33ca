/*
 * Carries the transaction header of each Nexus message. Every new instance gets a fresh
 * 32-hex-digit Guid id without hyphens and version NEXUS/1.1, while status and method start null.
 */
using System;
using Newtonsoft.Json;

namespace CSPhone.Model
{
    [JsonObject] public class Transaction
    {
        [JsonProperty]
        public string status;

        [JsonProperty]
        public string method;

        [JsonProperty]
        public string version = "NEXUS/1.1";

        [JsonProperty]
        public string id = Guid.NewGuid().ToString("N");

        public enum Method
        {
            LOGIN,
            NOTIFY,
        };
    };
}
