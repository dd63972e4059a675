// Stand-in for a MongoDB server, which can't be installed here: it listens on 127.0.0.1 (port
// 27017, or the port given as its argument) and answers the wire protocol for just the commands
// that MongoFileDb sends, from databases, collections and documents kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

class MongoServer
{
    const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    static readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> databases = new();
    static int connections;

    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 27017);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            int connectionId = Interlocked.Increment(ref connections);
            new Thread(() => Serve(client, connectionId)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client, int connectionId)
    {
        using (client)
        {
            Stream stream = client.GetStream();
            byte[] header = new byte[16];
            try
            {
                while (true)
                {
                    stream.ReadExactly(header);
                    byte[] body = new byte[BitConverter.ToInt32(header, 0) - 16];
                    stream.ReadExactly(body);
                    int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                    var reply = new MemoryStream();
                    var writer = new BinaryWriter(reply);
                    writer.Write(new byte[16]);
                    if (opCode == OpQuery)
                    {
                        // flags, then the collection name, skip and count before the query document
                        int at = Array.IndexOf(body, (byte)0, 4) + 9;
                        writer.Write(0);
                        writer.Write(0L);
                        writer.Write(0);
                        writer.Write(1);
                        writer.Write(Run(ReadDocument(body, ref at), new BsonDocument(), connectionId).ToBson());
                    }
                    else if (opCode == OpMsg)
                    {
                        writer.Write(0);
                        writer.Write((byte)0);
                        writer.Write(RunMsg(body, connectionId).ToBson());
                    }
                    else
                    {
                        // Any other op code, OP_COMPRESSED included, ends the connection, whereas
                        // MongoDB answers compressed messages.
                        return;
                    }
                    writer.Seek(0, SeekOrigin.Begin);
                    writer.Write((int)reply.Length);
                    writer.Write(requestId);
                    writer.Write(requestId);
                    writer.Write(opCode == OpQuery ? OpReply : OpMsg);
                    stream.Write(reply.ToArray());
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (IOException)
            {
            }
        }
    }

    static BsonDocument ReadDocument(byte[] data, ref int at)
    {
        int length = BitConverter.ToInt32(data, at);
        var doc = BsonSerializer.Deserialize<BsonDocument>(data.AsSpan(at, length).ToArray());
        at += length;
        return doc;
    }

    /// <summary>The command in the kind-0 section, with the documents of kind-1 sections by name.</summary>
    static BsonDocument RunMsg(byte[] body, int connectionId)
    {
        int end = (BitConverter.ToInt32(body, 0) & 1) != 0 ? body.Length - 4 : body.Length;
        var command = new BsonDocument();
        var sequences = new BsonDocument();
        for (int at = 4; at < end;)
        {
            if (body[at++] == 0)
            {
                command = ReadDocument(body, ref at);
                continue;
            }
            int sectionEnd = at + BitConverter.ToInt32(body, at);
            int nameEnd = Array.IndexOf(body, (byte)0, at + 4);
            string name = Encoding.UTF8.GetString(body, at + 4, nameEnd - at - 4);
            var documents = new BsonArray();
            for (at = nameEnd + 1; at < sectionEnd;)
            {
                documents.Add(ReadDocument(body, ref at));
            }
            sequences[name] = documents;
        }
        return Run(command, sequences, connectionId);
    }

    static BsonDocument Run(BsonDocument command, BsonDocument sequences, int connectionId)
    {
        string name = command.GetElement(0).Name;
        string db = command.GetValue("$db", "admin").AsString;
        lock (databases)
        {
            try
            {
                switch (name.ToLowerInvariant())
                {
                    case "hello":
                    case "ismaster":
                        return new BsonDocument
                        {
                            { "ismaster", true }, { "helloOk", true }, { "maxBsonObjectSize", 16 * 1024 * 1024 },
                            { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 17 },
                            { "connectionId", connectionId }, { "ok", 1 },
                        };
                    // Only names are listed, without the sizes MongoDB adds.
                    case "listdatabases":
                        return Ok("databases", new BsonArray(databases.Keys.Select(n => new BsonDocument("name", n))));
                    case "listcollections":
                        return Cursor(db + ".$cmd.listCollections", databases.GetValueOrDefault(db)?.Keys
                            .Select(n => new BsonDocument { { "name", n }, { "type", "collection" } }));
                    case "dropdatabase":
                        databases.Remove(db);
                        return Ok("dropped", db);
                }
                string collectionName = command[0].AsString;
                databases.TryGetValue(db, out var collections);
                List<BsonDocument> collection = collections?.GetValueOrDefault(collectionName) ?? new List<BsonDocument>();
                IEnumerable<BsonDocument> Matching(BsonValue filter, bool all)
                {
                    // Matches by exact equality of top-level fields only, so operators such as $gt
                    // and dotted paths match nothing, where MongoDB evaluates them.
                    var matches = collection.Where(d => filter.AsBsonDocument.All(e => d.GetValue(e.Name, null) == e.Value));
                    return (all ? matches : matches.Take(1)).ToList();
                }
                IEnumerable<BsonDocument> Documents(string key)
                {
                    return (sequences.Contains(key) ? sequences[key] : command[key]).AsBsonArray.Select(v => v.AsBsonDocument);
                }
                int n = 0, modified = 0;
                switch (name)
                {
                    // Documents are stored as sent, with no _id added when one is missing, whereas
                    // a MongoDB server adds one.
                    case "insert":
                        if (collections == null)
                        {
                            databases[db] = collections = new Dictionary<string, List<BsonDocument>>();
                        }
                        collections[collectionName] = collection;
                        var documents = Documents("documents").ToList();
                        collection.AddRange(documents);
                        return Ok("n", documents.Count);
                    case "find":
                        // Every match goes into firstBatch with cursor id 0, and projection, sort,
                        // skip and limit are ignored, unlike in MongoDB.
                        return Cursor(db + "." + collectionName, Matching(command.GetValue("filter", new BsonDocument()), true));
                    case "update":
                        foreach (BsonDocument update in Documents("updates"))
                        {
                            // Only $set updates work: a replacement document or any other operator
                            // fails with ok 0, and upsert is ignored, where MongoDB supports all
                            // of these.
                            BsonDocument set = update["u"]["$set"].AsBsonDocument;
                            foreach (BsonDocument doc in Matching(update["q"], update.GetValue("multi", false).ToBoolean()))
                            {
                                n++;
                                modified += set.Any(e => doc.GetValue(e.Name, null) != e.Value) ? 1 : 0;
                                doc.Merge(set, true);
                            }
                        }
                        return Ok("n", n).Add("nModified", modified);
                    case "delete":
                        foreach (BsonDocument delete in Documents("deletes"))
                        {
                            foreach (BsonDocument doc in Matching(delete["q"], delete["limit"].ToInt32() == 0))
                            {
                                n += collection.Remove(doc) ? 1 : 0;
                            }
                        }
                        return Ok("n", n);
                    case "drop":
                        collections?.Remove(collectionName);
                        return Ok("ns", db + "." + collectionName);
                }
                throw new NotSupportedException("no such command: '" + name + "'");
            }
            catch (Exception e)
            {
                // Errors carry only ok 0 and errmsg, with no code or codeName as a MongoDB server
                // sends.
                return new BsonDocument { { "ok", 0 }, { "errmsg", e.Message } };
            }
        }
    }

    static BsonDocument Ok(string name, BsonValue value)
    {
        return new BsonDocument { { name, value }, { "ok", 1 } };
    }

    static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> documents)
    {
        var cursor = new BsonDocument { { "firstBatch", new BsonArray(documents ?? []) }, { "id", 0L }, { "ns", ns } };
        return Ok("cursor", cursor);
    }
}
