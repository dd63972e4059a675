/*
 * A string-keyed map of objects whose getters tolerate missing keys instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace com.jalvanix.zmrunlib.appcom.common.framework
{
    /// <summary>
    /// The config and data map that every part passes.
    /// </summary>
    public class ZmHash : Dictionary<string, object>
    {
        public string GetStringValue(string key)
        {
            // A missing key or a null value gives null; any other value gives its ToString.
            return TryGetValue(key, out object val) && val != null ? val.ToString() : null;
        }

        public int GetIntValue(string key)
        {
            // A missing key or null gives 0, while text that is not a number, such as "abc", makes
            // Convert.ToInt32 throw.
            return TryGetValue(key, out object val) && val != null ? Convert.ToInt32(val) : 0;
        }

        public byte[] GetByteArrayValue(string key)
        {
            // A value that is not a byte array gives null rather than throwing.
            return TryGetValue(key, out object val) ? val as byte[] : null;
        }
    }
}
