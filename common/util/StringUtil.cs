/*
 * Null-tolerant string checks: Contains gives false for a null string instead of throwing.
 */
namespace com.jalvanix.zmrunlib.appcom.common.util
{
    public static class StringUtil
    {
        public static bool IsNullOrEmpty(string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool Contains(string str, string part)
        {
            return str != null && str.Contains(part);
        }
    }
}
