/*
 * Describes one SQL parameter: its name, type name, length and direction, with Input as the
 * default direction.
 */
using System.Data;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    public class ZmSqlParam
    {
        public string ParamName { get; set; }
        public string DataType { get; set; }
        public int LenSize { get; set; }
        public ParameterDirection InOutType { get; set; } = ParameterDirection.Input;

        public bool isInOutTypeOut()
        {
            // Output, InputOutput and ReturnValue all count as out, because only Input is
            // excluded.
            return InOutType != ParameterDirection.Input;
        }

        public ParameterDirection getParameterDirection()
        {
            return InOutType;
        }
    }
}
