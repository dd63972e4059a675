/*
 * Exercises the memcached-backed BaseCache against a live server: pooling of instances built from
 * equal settings, the split between shared and private key spaces, string set, read, expiry and
 * removal, hash round trips and the static Test probe. Every cache comes from CreateByConfig, and
 * each test works on fresh GUID keys, so values left by earlier runs never match.
 */
using System;
using System.Threading;
using com.jalvanix.zmrunlib.appcom.common.framework;
using com.jalvanix.zmrunlib.appcom.common.util;
using com.jalvanix.zmrunlib.appcom.plugin.memcached;
using Xunit;

// Needs memcached on 127.0.0.1:11211 (servers.sh).
public class MemcachedCacheTests
{
    static BaseCache Create(int share) => MemcachedCache.CreateByConfig(new ZmHash() { { "share", share } });

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so every call yields a new key made only
    /// of letters and digits.
    /// </summary>
    static string NewKey() => "test" + Guid.NewGuid().ToString("N");

    [Fact]
    public void SameSettingsPoolAndSharedKeysStayApartFromPrivateOnes()
    {
        // Equal settings return the same pooled object, so the default config and the spelled-out
        // address must be identical.
        Assert.Same(Create(0), MemcachedCache.CreateByConfig(new ZmHash() { { "host", "127.0.0.1" }, { "port", 11211 } }));
        BaseCache shared = Create(1), own = Create(0);
        Assert.NotSame(shared, own);
        string key = NewKey();
        shared.SetCacheString(key, "shared");
        own.SetCacheString(key, "own");
        Assert.Equal("shared", shared.GetCacheString(key));
        Assert.Equal("own", own.GetCacheString(key));
        // A private cache stores a key under the app domain's friendly name, an underscore and the
        // key, so the shared cache reaches it by that full name; key testx in domain D is stored
        // as D_testx.
        Assert.Equal("own", shared.GetCacheString(AppDomain.CurrentDomain.FriendlyName + "_" + key));
    }

    [Fact]
    public void StringsAreSetReadExpiredAndRemoved()
    {
        BaseCache cache = Create(0);
        string key = NewKey(), brief = NewKey();
        // A key that was never set reads as null rather than throwing.
        Assert.Null(cache.GetCacheString(key));
        cache.SetCacheString(key, "value");
        // This entry lives one second, and the 2.5 second sleep below leaves a margin past that
        // expiry.
        cache.SetCacheStringSeconds(brief, "brief", 1);
        Assert.Equal("value", cache.GetCacheString(key));
        Assert.Equal("brief", cache.GetCacheString(brief));
        cache.RemoveCache(key);
        Assert.Null(cache.GetCacheString(key));
        Thread.Sleep(2500);
        Assert.Null(cache.GetCacheString(brief));
    }

    [Fact]
    public void HashesComeBackWithTheirEntries()
    {
        BaseCache cache = Create(0);
        string key = NewKey();
        var hash = new ZmHash() { { "hello", "word" }, { "myint", 123 } };
        cache.SetCacheHash(key, hash);
        // The read-back hash is a new object, so the check compares JSON forms; the int 123 must
        // come back in a form that serializes the same.
        Assert.Equal(hash.HashToJson(), cache.GetCacheHash(key).HashToJson());
    }

    [Fact]
    public void TestReadsBackItsValue()
    {
        var msg = MemcachedCache.Test("127.0.0.1", 11211);
        Assert.True(msg.IsStatusOk());
        Assert.Equal("memcachedTestData", msg.MsgContent);
    }
}
