/*
 * Enumerates message kinds: NONE, plus PING, PONG, INIT, ACKN, STOP and NTFY.
 */
using CSPhoneLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NLog;

namespace CSPhone.Controller
{
    public enum NMQMessageType
    {
        NONE,
        PING,
        PONG,
        INIT,
        ACKN,
        STOP,
        NTFY
    }
}
