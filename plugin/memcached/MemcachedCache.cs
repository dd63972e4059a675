/*
 * Implements BaseCache on top of the Enyim memcached client. CreateByConfig reads host, port and
 * share from a ZmHash, applies defaults, and hands out one shared instance per host/port/share
 * combination from a static dictionary, so every caller with the same settings reuses one client.
 * The get, set and remove overrides pass each key through ConvertCacheKey before calling that
 * client.
 */
using System;
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using com.jalvanix.zmrunlib.appcom.common.framework;

namespace com.jalvanix.zmrunlib.appcom.plugin.memcached
{
	public class MemcachedCache : BaseCache
	{
		private static readonly ILoggerFactory _loggerFactory = new LoggerFactory();
		//必须是单体对象缓存，否则在nginx并发压力的时候会使memcached的连接数持续增长导致瞬间就全部memcached的连接数
        public static ConcurrentDictionary<string, MemcachedCache> CacheInstanceDic = new ConcurrentDictionary<string, MemcachedCache>();
        public MemcachedClient ObjCache {get;set;}
		public static BaseCache CreateByConfig(ZmHash cacheConfig){
			string host = "127.0.0.1";
			string configHost = cacheConfig.GetStringValue("host");
			if(!string.IsNullOrEmpty(configHost)){host = configHost;}
			
			int port = 11211;
			int configPort = cacheConfig.GetIntValue("port");
			if(configPort>0){port = configPort;}
			
			int share = 0;
			int configShare = cacheConfig.GetIntValue("share");
			if(configShare>0){share = configShare;}
			
			// Config with host "h" and no port or share gives port 11211 and share 0, so the key
			// is "h__11211__0".
			string key = host+"__"+port.ToString()+"__"+share.ToString();
			if(CacheInstanceDic.ContainsKey(key)){return CacheInstanceDic[key];}
			
			MemcachedCache objCache = new MemcachedCache();
			MemcachedClientOptions memcachedOptions = new MemcachedClientOptions();
			memcachedOptions.AddServer(host, port);
			MemcachedClientConfiguration memcachedClientConfiguration = new MemcachedClientConfiguration(_loggerFactory,memcachedOptions);
			var memcachedClient = new MemcachedClient(_loggerFactory, memcachedClientConfiguration);
			
			objCache.ObjCache = memcachedClient;
			// Any share value above zero marks the instance as shared; zero or negative values
			// were already turned into 0 above.
			objCache.IsSharedCache = share>0;
			// TryAdd keeps whichever instance was stored first; if another thread added the key in
			// between, this call closes its own client and returns the stored instance.
			if(!CacheInstanceDic.TryAdd(key, objCache)){memcachedClient.Dispose();return CacheInstanceDic[key];}
			
			return objCache;
		}
		
		
		public override string GetCacheString(string CacheKey)
		{
			string key = ConvertCacheKey(CacheKey);
			// The "as" cast returns null both for a missing entry and for a value stored as a
			// non-string.
			return ObjCache.Get(key) as string;
		}
		
		public override void SetCacheString(string CacheKey,string objObject)
		{
			string key = ConvertCacheKey(CacheKey);
			// 2*60*60 is 7200 seconds, so plain sets expire after two hours.
			ObjCache.Set(key, objObject,2*60*60);
		}
		
		public override void SetCacheStringSeconds(string CacheKey,string objObject,int Seconds)
		{
			string key = ConvertCacheKey(CacheKey);
			// Seconds is split into hours, minutes and seconds; 3725 becomes 1 h, 2 min, 5 s.
			ObjCache.Set(key, objObject,new TimeSpan(Seconds/(60*60),(Seconds%(60*60))/60,Seconds%60));
		}
		
		public override void RemoveCache(string CacheKey)
		{
			string key = ConvertCacheKey(CacheKey);
			ObjCache.Remove(key);
		}
		
		public static ZmReturnMsg Test(string host, int port)
		{
			ZmHash cacheConfig = new ZmHash();
			cacheConfig.Add("host", host);
			cacheConfig.Add("port", port);
			// Because CreateByConfig caches instances, repeated tests against the same host and
			// port reuse one client.
			BaseCache socketCache = MemcachedCache.CreateByConfig(cacheConfig);
			socketCache.SetCacheString("memcachedkey", "memcachedTestData");
			return ZmReturnMsg.OkMsg(socketCache.GetCacheString("memcachedkey"));
		}
		
		public static void TestBak()
		{
			ZmHash cacheConfig = new ZmHash();
			cacheConfig.Add("host", "172.24.40.79");
			BaseCache objCache = CreateByConfig(cacheConfig);
			
            string hashKey = "myhash";
            ZmHash hash = new ZmHash(){{"hello","word"},{"myint",123}};
            // The hash calls come from BaseCache and are not overridden in this class.
            objCache.SetCacheHash(hashKey, hash);
            Console.WriteLine(com.jalvanix.zmrunlib.appcom.common.util.JsonHelper.HashToJson(objCache.GetCacheHash(hashKey)));
		}
		
		public static void TestRaw()
		{
		}
	}
}
