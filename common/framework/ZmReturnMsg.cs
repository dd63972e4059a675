namespace com.jalvanix.zmrunlib.appcom.common.framework
{
    /// <summary>
    /// The result of a call: its status and message are entries of the hash, beside any data.
    /// </summary>
    public class ZmReturnMsg : ZmHash
    {
        public const string StatusKey = "status";
        public const string MsgKey = "msg";
        public const string StatusOk = "ok";
        public const string StatusError = "error";

        public string MsgContent
        {
            get { return GetStringValue(MsgKey); }
            set { this[MsgKey] = value; }
        }

        public bool IsStatusOk()
        {
            return GetStringValue(StatusKey) == StatusOk;
        }

        public static ZmReturnMsg OkMsg(string msg = "")
        {
            return new ZmReturnMsg() { { StatusKey, StatusOk }, { MsgKey, msg } };
        }

        public static ZmReturnMsg ErrorMsg(string msg)
        {
            return new ZmReturnMsg() { { StatusKey, StatusError }, { MsgKey, msg } };
        }
    }
}
