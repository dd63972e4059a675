/*
 * A handle to one database of a BaseFileDb: both methods forward to the store with this handle, so
 * FileDb must be set first. DataBaseName and DatabaseInstance are kept for the store and are not
 * read here.
 */
using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    public class FileDbDataBase
    {
        public BaseFileDb FileDb { get; set; }
        public string DataBaseName { get; set; }
        public object DatabaseInstance { get; set; }

        public ZmStringList GetAllDbCollectionNames()
        {
            return FileDb.GetAllDbCollectionNames(this);
        }

        public FileDbCollection GetOrCreateCollection(string collectionName)
        {
            return FileDb.GetOrCreateCollection(this, collectionName);
        }
    }
}
