using System;
using System.Runtime.Caching;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Simple cache functionality
    /// </summary>
    internal static class Cache
    {
        private static readonly ObjectCache _cache;

        /// <summary>
        /// Initializes the <see cref="Cache" /> class
        /// </summary>
        static Cache() 
        {
            // The process-wide default MemoryCache is shared, so keys here can collide with other
            // users of MemoryCache.Default.
            _cache = MemoryCache.Default;
        }

        /// <summary>
        /// Gets an item from the cache
        /// </summary>
        /// <param name="key">Item key</param>
        public static T Get<T>(string key) where T : class
        {
            // The "as" cast returns null both for a missing key and for an item of another type.
            var item = _cache.Get(key) as T;
            return item;
        }

        /// <summary>
        /// Sets an item in the cache
        /// </summary>
        /// <param name="key">Item key</param>
        /// <param name="item">Item data</param>
        public static void Set<T>(string key, T item) where T : class
        {
            var policy = GetPolicy();
            // Set overwrites any existing entry and restarts its ten-minute lifetime.
            _cache.Set(key, item, policy);
        }

        /// <summary>
        /// Gets the cache policy
        /// </summary>
        private static CacheItemPolicy GetPolicy()
        {
            // The expiration is absolute, so reads do not extend it; an item set at 12:00 UTC
            // expires at 12:10 UTC.
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = new DateTimeOffset(DateTime.UtcNow.AddMinutes(10))
            };

            return policy;
        }

        public static ObjectCache InternalCache { get { return _cache; } }
    }
}
