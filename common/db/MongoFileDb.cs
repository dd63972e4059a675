/*
 * Adapts a MongoDB server to the BaseFileDb interface. CreateByConfig builds the client, and
 * database and collection handles are wrapped in FileDbDataBase and FileDbCollection objects that
 * hold the driver object untyped; each operation casts that object back before calling the driver.
 * Records travel as ZmHash values: they go in as JSON parsed into BSON, and come out as extended
 * JSON with the ObjectId and NumberLong wrappers stripped. Finds, updates and deletes all select
 * documents where one field equals a given string.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Text.RegularExpressions;
using com.jalvanix.zmrunlib.appcom.common.framework;
using com.jalvanix.zmrunlib.appcom.common.util;

namespace com.jalvanix.zmrunlib.appcom.common.db
{
    public class MongoFileDb:BaseFileDb
    {
        public MongoClient Client { get; set; }

        /// <summary>
        ///  创建客户端
        /// </summary>
        /// <param name="connectionConfig"></param>
        /// <returns></returns>
        public static BaseFileDb CreateByConfig(ZmHash connectionConfig)
        {
            string host = "127.0.0.1";
            string configHost = connectionConfig.GetStringValue("host");
            if (!string.IsNullOrEmpty(configHost))
            {
                host = configHost;
            }
            int port = 27017;
            int configPort = connectionConfig.GetIntValue("port");
            if (configPort > 0)
            {
                port = configPort;
            }
            MongoClient client = new MongoClient("mongodb://" + host + ":" + port);
            return new MongoFileDb() { Client = client };
        }
        /// <summary>
        ///  获得所有数据库列表
        /// </summary>
        /// <returns></returns>
        public override ZmStringList GetAllDataBaseNames()
        {
            // The driver returns a cursor, and ToList drains it into memory before the names are
            // copied.
            var cursor = Client.ListDatabaseNames();
            ZmStringList nameList = new ZmStringList();
            nameList.AddRange(cursor.ToList());
            return nameList;
        }
        /// <summary>
        ///  获取或者创建数据库句柄
        /// </summary>
        /// <param name="dbName"></param>
        /// <returns></returns>
        public override FileDbDataBase GetOrCreateDataBase(string dbName)
        {
            // MongoDB creates a database lazily, on its first write, so this handle can name a
            // database that does not exist on the server yet.
            var db = Client.GetDatabase(dbName);
            return new FileDbDataBase()
            {
                FileDb = this,
                DataBaseName = dbName,
                DatabaseInstance = db,
            };
        }
        /// <summary>
        ///  删除数据库
        /// </summary>
        /// <param name="dbName"></param>
        public override void DropDataBase(string dbName)
        {
            Client.DropDatabase(dbName);
        }

        /// <summary>
        ///  获得所有数据库表列表
        /// </summary>
        /// <param name="fileDbDataBase"></param>
        /// <returns></returns>
        public override ZmStringList GetAllDbCollectionNames(FileDbDataBase fileDbDataBase)
        {
            var cursor = GetDbDataBase(fileDbDataBase).ListCollectionNames();
            ZmStringList nameList=new ZmStringList();
            nameList.AddRange(cursor.ToList());
            return nameList;
        }
        private IMongoDatabase GetDbDataBase(FileDbDataBase fileDbDataBase)
        {
            // The as cast yields null when DatabaseInstance holds something other than an
            // IMongoDatabase, so the driver calls in the callers would then hit a null reference.
            return fileDbDataBase.DatabaseInstance as IMongoDatabase;
        }
        public override void DropCollection(FileDbDataBase fileDbDataBase, string collectionName)
        {
            GetDbDataBase(fileDbDataBase).DropCollection(collectionName);
        }
        public override FileDbCollection GetOrCreateCollection(FileDbDataBase fileDbDataBase, string collectionName)
        {
            // Collections are also created lazily. Documents are typed as raw BsonDocument, so no
            // schema is imposed.
            var collection = GetDbDataBase(fileDbDataBase).GetCollection<BsonDocument>(collectionName);
            return new FileDbCollection() 
            { 
                FileDb = this,
                CollectionInstance = collection,
            };
        }
        /// <summary>
        /// This is the counterpart of GetDbDataBase for collection handles made by
        /// GetOrCreateCollection, with the same null result on a mismatched instance.
        /// </summary>
        private IMongoCollection<BsonDocument> GetDbCollection(FileDbCollection fileDbCollection)
        {
            return fileDbCollection.CollectionInstance as IMongoCollection<BsonDocument>;
        }

        public override ZmHashList FindByStringEqual(FileDbCollection fileDbCollection, string key, string val)
        {
            // Eq compares by BSON type as well as value, so a field stored as the number 55 does
            // not match the string "55".
            var filter = Builders<BsonDocument>.Filter.Eq(key, val);
            var res = GetDbCollection(fileDbCollection).Find(filter).ToList();
            ZmHashList list=new ZmHashList();
            foreach (var bsonDoc in res)
            {
                var hash = BsonDocumentToHash(bsonDoc);
                list.Add(hash);
            }
            return list;
        }

        private ZmHash BsonDocumentToHash(BsonDocument bsonDoc)
        {
            // The indexer throws if a document lacks _id, and AsObjectId throws if _id is not an
            // ObjectId, such as a string id.
            var id = bsonDoc["_id"].AsObjectId.ToString();
            var json = bsonDoc.ToJson();
            //将ObjectId把引号补充上
            var regex = new Regex("ObjectId\\(\\\"(?<vname>\\w+)\\\"\\)");
            var plainJson = regex.Replace(
                            json,
                            match => "\""+match.Groups["vname"].Value+"\""
                        );
            // NumberLong(5) and NumberLong("1765700000000") become plain numbers
            plainJson = Regex.Replace(plainJson, "NumberLong\\(\\\"?(?<num>-?\\d+)\\\"?\\)", "${num}");
            // After both replacements the text is plain JSON, so _id reaches the ZmHash as a
            // string.
            return plainJson.JsonToHash();
        }
        public override void InsertOne(FileDbCollection fileDbCollection, ZmHash hash)
        {
            // InsertOne adds a generated ObjectId _id when the record has none, which
            // BsonDocumentToHash later relies on.
            var doc = HashToBsonDocument(hash);
            GetDbCollection(fileDbCollection).InsertOne(doc);
        }
        private BsonDocument HashToBsonDocument(ZmHash hash)
        {
            // The hash round-trips through JSON, so each value ends up with the BSON type that
            // JSON parsing assigns it.
            return BsonDocument.Parse(hash.HashToJson());
        }
        public override void UpdateByStringEqual(FileDbCollection fileDbCollection, string key, string val, ZmHash values)
        {
            var filter = Builders<BsonDocument>.Filter.Eq(key, val);
            var updateBuilder=Builders<BsonDocument>.Update;
            UpdateDefinition<BsonDocument> update = null;
            // Every key adds one $set to a single combined update, so {value: 777} sets only that
            // field and leaves the others untouched.
            foreach( var field in values.Keys)
            {
                if (update == null)
                {
                    update = updateBuilder.Set(field, values[field]);
                }
                else
                {
                    update=update.Set(field, values[field]);
                }
            }
            // UpdateMany applies the update to every matching document, not just the first.
            GetDbCollection(fileDbCollection).UpdateMany(filter, update);
        }
        public override void DeleteByStringEqual(FileDbCollection fileDbCollection, string key, string val)
        {
            var filter = Builders<BsonDocument>.Filter.Eq(key, val);
            // DeleteMany removes every document whose field equals the string.
            GetDbCollection(fileDbCollection).DeleteMany(filter);
        }
        public static ZmReturnMsg Test(string host,int port)
        {
            ZmHash dbConfig = new ZmHash();
            dbConfig.Add("host", host);
            dbConfig.Add("port", port);
            // It connects with the given host and port and lists the databases as a connectivity
            // check, returning their names joined by commas.
            var cli = CreateByConfig(dbConfig);
            var list = cli.GetAllDataBaseNames();
            return ZmReturnMsg.OkMsg(list.Join(","));
        }
        public static void TestBak()
        {
            // This runs the full sequence against a local server with default settings: connect,
            // open testdb and testcollection, insert, find, update, find again, delete, and find
            // once more. The counts are captured after each find.
            MongoFileDb cli = CreateByConfig(new ZmHash()) as MongoFileDb;
            Console.WriteLine(cli.GetAllDataBaseNames().Join(","));
            var myDb = cli.GetOrCreateDataBase("testdb");
            Console.WriteLine(myDb.GetAllDbCollectionNames().Join(","));
            var myTable=myDb.GetOrCreateCollection("testcollection");

            ZmHash record = new ZmHash();
            record.Add("name", "example2");
            record.Add("value", 55);
            myTable.InsertOne(record);

            var list = myTable.FindByStringEqual("name", "example");
            var count = list.Count;
            
            ZmHash up= new ZmHash();
            up.Add("value", 777);
            myTable.UpdateByStringEqual("name", "example", up);
            var list1 = myTable.FindByStringEqual("name", "example2");
            var count1 = list1.Count;
            myTable.DeleteByStringEqual("name", "example2");
            var list2 = myTable.FindByStringEqual("name", "example2");
            var count2 = list2.Count;
        }
    }
}
