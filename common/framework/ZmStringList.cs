/*
 * A list of strings whose Join gives, for example, "a,b" for the items a and b with the separator
 * ",".
 */
using System.Collections.Generic;

namespace com.jalvanix.zmrunlib.appcom.common.framework
{
    public class ZmStringList : List<string>
    {
        public string Join(string separator)
        {
            return string.Join(separator, this);
        }
    }
}
