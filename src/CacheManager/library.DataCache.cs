/*
 * Wraps the ASP.NET cache of the current request's HttpContext in static helpers that read, insert
 * and remove entries by string key. Inserts use either a sliding window (one day by default, or a
 * given number of minutes) or a fixed expiry a set number of minutes ahead. Insert replaces any
 * entry already stored under the same key. Every method reads HttpContext.Current, so calls must
 * come from within a request.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Library.Core.CacheManager
{
    public class library_DataCache
    {
        public library_DataCache()
        {
        }
        public const int MINUTES_OF_DAY = 1440;
        /// <summary>
        /// Thirty days of 1440 minutes.
        /// </summary>
        public const int MINUTES_OF_MONTH = 43200;
        /// <summary>
        /// Three hundred sixty-five days of 1440 minutes.
        /// </summary>
        public const int MINUTES_OF_YEAR = 525600;
        public static object GetCache(string key)
        {
            System.Web.Caching.Cache c = HttpContext.Current.Cache;
            // Returns null when the key is absent or its entry has expired.
            return c.Get(key);
        }
        public static void SetCache(string key, object val)
        {
            System.Web.Caching.Cache c = HttpContext.Current.Cache;
            // Sliding window: the entry stays as long as it is read at least once a day.
            TimeSpan cacheTime = TimeSpan.FromMinutes(MINUTES_OF_DAY);
            c.Insert(key, val, null, System.Web.Caching.Cache.NoAbsoluteExpiration, cacheTime);
        }
        public static void SetCache(string key, object val, int slideTimeOut)
        {
            System.Web.Caching.Cache c = HttpContext.Current.Cache;
            TimeSpan slideTime = TimeSpan.FromMinutes(slideTimeOut);
            // DateTime.MaxValue is the value of NoAbsoluteExpiration, so only the sliding window
            // applies; e.g. 30 drops the entry after 30 minutes without access.
            c.Insert(key, val, null, DateTime.MaxValue, slideTime);
        }
        public static void RemoveCache(string key)
        {
            System.Web.Caching.Cache c = HttpContext.Current.Cache;
            c.Remove(key);
        }
        /// <summary>
        /// Removes all key,values pairs in Cache
        /// </summary>
        public static void Reset()
        {
            System.Web.Caching.Cache c = HttpContext.Current.Cache;

            System.Collections.IDictionaryEnumerator d = c.GetEnumerator();
            while (d.MoveNext())
                c.Remove(d.Key.ToString());
        }
        /// <summary>
        /// Removes all key,values pairs in Cache, filtering by prefix-name
        /// </summary>
        /// <param name="prefix">Prefix-name</param>
        public static void ResetPrefix(string prefix)
        {
            System.Web.Caching.Cache c = HttpContext.Current.Cache;
            System.Collections.IDictionaryEnumerator d = c.GetEnumerator();
            while (d.MoveNext())
                if (d.Key.ToString().IndexOf(prefix) > -1)
                    c.Remove(d.Key.ToString());
        }
        public static void SetCache_ReLoad(string key, object val, double time)
        {
            System.Web.Caching.Cache c = HttpContext.Current.Cache;
            // Expires the given number of minutes after insertion, with no sliding renewal.
            c.Insert(key, val, null, DateTime.Now.AddMinutes(time), TimeSpan.Zero);
        }
    }
}
