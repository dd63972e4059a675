using System;
using com.jalvanix.zmrunlib.appcom.common.util;

namespace com.jalvanix.zmrunlib.appcom.common.framework
{
    public abstract class BaseCache
    {
        public bool IsSharedCache { get; set; }

        /// <summary>
        /// A shared cache uses the key as given; a private one puts the running application's
        /// name before it, so that applications on one server keep their keys apart.
        /// </summary>
        public string ConvertCacheKey(string key)
        {
            return IsSharedCache ? key : AppDomain.CurrentDomain.FriendlyName + "_" + key;
        }

        public abstract string GetCacheString(string CacheKey);

        public abstract void SetCacheString(string CacheKey, string objObject);

        public abstract void SetCacheStringSeconds(string CacheKey, string objObject, int Seconds);

        public abstract void RemoveCache(string CacheKey);

        public void SetCacheHash(string CacheKey, ZmHash hash)
        {
            SetCacheString(CacheKey, hash.HashToJson());
        }

        public ZmHash GetCacheHash(string CacheKey)
        {
            return GetCacheString(CacheKey)?.JsonToHash();
        }
    }
}
