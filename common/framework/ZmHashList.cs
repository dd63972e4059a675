/*
 * A list of ZmHash records, the type that the file store's finds return.
 */
using System.Collections.Generic;

namespace com.jalvanix.zmrunlib.appcom.common.framework
{
    public class ZmHashList : List<ZmHash>
    {
    }
}
