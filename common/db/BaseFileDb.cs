/*
 * Abstract document store: a subclass lists, gets or creates, and drops databases and the
 * collections in them. It also inserts, finds, updates and deletes records, each a ZmHash, and
 * picks records by whether a string key equals a given value. FileDbDataBase and FileDbCollection
 * are handles that pass themselves back into these methods, so the subclass decides what their
 * instance objects hold.
 */
using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    /// <summary>
    /// A document store: databases holding collections of records.
    /// </summary>
    public abstract class BaseFileDb
    {
        public abstract ZmStringList GetAllDataBaseNames();

        public abstract FileDbDataBase GetOrCreateDataBase(string dbName);

        public abstract void DropDataBase(string dbName);

        public abstract ZmStringList GetAllDbCollectionNames(FileDbDataBase fileDbDataBase);

        public abstract void DropCollection(FileDbDataBase fileDbDataBase, string collectionName);

        public abstract FileDbCollection GetOrCreateCollection(FileDbDataBase fileDbDataBase, string collectionName);

        public abstract ZmHashList FindByStringEqual(FileDbCollection fileDbCollection, string key, string val);

        public abstract void InsertOne(FileDbCollection fileDbCollection, ZmHash hash);

        public abstract void UpdateByStringEqual(FileDbCollection fileDbCollection, string key, string val, ZmHash values);

        public abstract void DeleteByStringEqual(FileDbCollection fileDbCollection, string key, string val);
    }
}
