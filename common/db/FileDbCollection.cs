/*
 * A handle to one collection of a BaseFileDb: each of its four methods forwards to the store's
 * method of the same name and passes this handle, so FileDb must be set before any call.
 * CollectionInstance holds whatever object the store keeps for the collection, and this class
 * never reads it.
 */
using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    public class FileDbCollection
    {
        public BaseFileDb FileDb { get; set; }
        public object CollectionInstance { get; set; }

        public void InsertOne(ZmHash hash)
        {
            FileDb.InsertOne(this, hash);
        }

        public ZmHashList FindByStringEqual(string key, string val)
        {
            return FileDb.FindByStringEqual(this, key, val);
        }

        public void UpdateByStringEqual(string key, string val, ZmHash values)
        {
            FileDb.UpdateByStringEqual(this, key, val, values);
        }

        public void DeleteByStringEqual(string key, string val)
        {
            FileDb.DeleteByStringEqual(this, key, val);
        }
    }
}
