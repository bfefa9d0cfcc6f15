/*
 * Wraps one process-wide MemoryCache behind static methods that store and read objects with
 * absolute expirations. Every lookup goes through Exists, which rejects null or empty keys.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;

namespace Ixvino.IMR
{
   public class IMRCache
    {
        private static IMemoryCache _cache = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// 设置缓存
        /// </summary>
        /// <param name="CacheKey"></param>
        /// <param name="Timeout">-60为永久</param>
        /// <param name="content"></param>
        public static void SetValue(string CacheKey,object content, int Timeout = -60)
        {
            //永久缓存 设为100年
            if (Timeout == -60)
            {
                // -60, the default, stores for 100 years; any other value counts seconds from now.
                _cache.Set<object>(CacheKey, content, DateTime.Now.AddYears(100));
            }
            else
            {
                _cache.Set<object>(CacheKey, content, DateTime.Now.AddSeconds(Timeout));
            }
        }

        /// <summary>
        /// 获取缓存数据
        /// </summary>
        /// <param name="CacheKey"></param>
        /// <returns></returns>
        public static object GetValue(string CacheKey)
        {
            // This takes two lookups: an entry that expires between them makes Get return null,
            // the same as a missing key.
            if (Exists(CacheKey))
            {
                return _cache.Get<object>(CacheKey);
            }
            return null;
        }

        /// <summary>
        /// 判断键是否存在
        /// </summary>
        /// <param name="CacheKey"></param>
        /// <returns></returns>
        public static bool Exists(string CacheKey)
        {
            // Throws for null or empty keys, so GetValue, ExtendExpiration and Remove throw too.
            if (string.IsNullOrEmpty(CacheKey)) throw new ArgumentNullException(nameof(CacheKey));
            object objCache;
            return _cache.TryGetValue(CacheKey, out objCache);
        }

        /// <summary>
        /// 延长键的有效期
        /// </summary>
        /// <param name="CacheKey"></param>
        /// <param name="Timeout">-1为永久</param>
        public static void ExtendExpiration(string CacheKey,int Timeout)
        {
            if (Exists(CacheKey))
            {
                //永久缓存
                if (Timeout==-1)
                {
                    // Here -1 means permanent, unlike -60 in SetValue; passing -60 here sets an
                    // expiration a minute in the past.
                    _cache.Set<object>(CacheKey, GetValue(CacheKey), DateTime.Now.AddYears(100));
                }
                else
                {
                    // Re-setting the entry replaces its expiration with one counted from now, not
                    // from the old one.
                    _cache.Set<object>(CacheKey, GetValue(CacheKey), DateTime.Now.AddSeconds(Timeout));
                }
            }
        }

        /// <summary>
        /// 移除对应健缓存
        /// </summary>
        /// <param name="CacheKey"></param>
        public static void Remove(string CacheKey)
        {
            if (Exists(CacheKey))
            {
                _cache.Remove(CacheKey);
            }
        }
    }
}
