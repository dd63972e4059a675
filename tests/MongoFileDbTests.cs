/*
 * Checks the MongoFileDb implementation of BaseFileDb against a MongoDB server: the static Test
 * listing, databases and collections that appear only once written to, string-equality find,
 * update and delete on records, and the console output of TestBak. Each test works in a database
 * named with a fresh GUID, so no leftovers from other runs match.
 */
using System;
using System.Linq;
using com.jalvanix.zmrunlib.appcom.common.db;
using com.jalvanix.zmrunlib.appcom.common.framework;
using Xunit;

// Needs the MongoDB stand-in on 127.0.0.1:27017 (servers.sh).
public class MongoFileDbTests
{
    /// <summary>
    /// The empty host and zero port must reach the server Test is pointed at, since the first test
    /// finds a database written through this instance in Test's listing.
    /// </summary>
    static BaseFileDb Create() => MongoFileDb.CreateByConfig(new ZmHash() { { "host", "" }, { "port", 0 } });

    [Fact]
    public void TestListsTheDatabases()
    {
        var db = Create().GetOrCreateDataBase("test" + Guid.NewGuid().ToString("N"));
        // A database is not listed until something is written to it, so a record goes in before
        // Test lists.
        db.GetOrCreateCollection("c").InsertOne(new ZmHash() { { "a", "b" } });
        var msg = MongoFileDb.Test("127.0.0.1", 27017);
        Assert.True(msg.IsStatusOk());
        // MsgContent is a comma-separated list of database names.
        Assert.Contains(db.DataBaseName, msg.MsgContent.Split(','));
    }

    [Fact]
    public void DatabasesAndCollectionsAppearOnWriteAndStayUntilDropped()
    {
        BaseFileDb fileDb = Create();
        string name = "test" + Guid.NewGuid().ToString("N");
        FileDbDataBase db = fileDb.GetOrCreateDataBase(name);
        // Getting the database object alone does not make its name appear in the listing.
        Assert.DoesNotContain(name, fileDb.GetAllDataBaseNames());
        fileDb.GetOrCreateCollection(db, "first").InsertOne(new ZmHash() { { "a", "b" } });
        fileDb.GetOrCreateCollection(db, "second").InsertOne(new ZmHash() { { "a", "b" } });
        Assert.Contains(name, fileDb.GetAllDataBaseNames());
        // The listing's order is not fixed, so names are sorted before comparing.
        Assert.Equal(new[] { "first", "second" }, fileDb.GetAllDbCollectionNames(db).OrderBy(n => n));
        fileDb.DropCollection(db, "first");
        // The database object answers the same collection listing as the BaseFileDb call does.
        Assert.Equal(new[] { "second" }, db.GetAllDbCollectionNames());
        fileDb.DropDataBase(name);
        Assert.DoesNotContain(name, fileDb.GetAllDataBaseNames());
    }

    [Fact]
    public void RecordsAreFoundUpdatedAndDeletedByStringEquality()
    {
        var table = Create().GetOrCreateDataBase("test" + Guid.NewGuid().ToString("N")).GetOrCreateCollection("records");
        table.InsertOne(new ZmHash() { { "name", "a" }, { "value", 1 } });
        table.InsertOne(new ZmHash() { { "name", "a" }, { "value", 2 } });
        // This value is beyond the 32-bit int range, to check that it survives storage and a later
        // update of other records.
        table.InsertOne(new ZmHash() { { "name", "b" }, { "value", 3 }, { "big", 1765700000000L } });
        // The name is stored as an int here, to test how type affects string matching.
        table.InsertOne(new ZmHash() { { "name", 7 }, { "value", 4 } });

        var found = table.FindByStringEqual("name", "a");
        // Values inserted as int come back as long, and matches keep their insertion order.
        Assert.Equal(new long[] { 1, 2 }, found.Select(h => (long)h["value"]));
        // Each record gets an _id rendered as a 24-character lowercase hex ObjectId string.
        Assert.Matches("^[0-9a-f]{24}$", found[0].GetStringValue("_id"));
        // The int 7 does not match the string "7", so only fields stored as equal strings count.
        Assert.Empty(table.FindByStringEqual("name", "7"));

        // The update merges into every match: value is replaced and extra added, while other
        // fields and non-matching records stay as they were.
        table.UpdateByStringEqual("name", "a", new ZmHash() { { "value", 9 }, { "extra", "x" } });
        Assert.All(table.FindByStringEqual("name", "a"), h => Assert.Equal((9L, "x"), ((long)h["value"], h["extra"])));
        Assert.Equal(3L, table.FindByStringEqual("name", "b")[0]["value"]);
        Assert.Equal(1765700000000L, table.FindByStringEqual("name", "b")[0]["big"]);

        table.DeleteByStringEqual("name", "a");
        Assert.Empty(table.FindByStringEqual("name", "a"));
        Assert.Single(table.FindByStringEqual("name", "b"));
    }

    [Fact]
    public void TestBakListsWhatItWrote()
    {
        // The first run's output is thrown away; the checked run follows it, whose first line
        // lists databases and second line collections, with Trim removing any carriage return.
        ConsoleRun.Capture(MongoFileDb.TestBak);
        string[] lines = ConsoleRun.Capture(MongoFileDb.TestBak).Split('\n');
        Assert.Contains("testdb", lines[0].Trim().Split(','));
        Assert.Contains("testcollection", lines[1].Trim().Split(','));
    }
}
