/*
 * Extension methods that turn a ZmHash into JSON and back with Json.NET.
 */
using com.jalvanix.zmrunlib.appcom.common.framework;
using Newtonsoft.Json;

namespace com.jalvanix.zmrunlib.appcom.common.util
{
    public static class JsonHelper
    {
        public static string HashToJson(this ZmHash hash)
        {
            return JsonConvert.SerializeObject(hash);
        }

        public static ZmHash JsonToHash(this string json)
        {
            // Nested objects come back as Json.NET tokens, not as ZmHash, and the text null gives
            // null.
            return JsonConvert.DeserializeObject<ZmHash>(json);
        }
    }
}
