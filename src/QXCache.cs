/*
 * Static access point to one QXMemCacheService instance, installed with Set. Each counter helper
 * forwards to the service returned by Get. Set must run before any counter call, because Get
 * throws InvalidOperationException while no service is stored; IsActive lets callers check this
 * first.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;

namespace CYTEVIO
{
    public static class QXCache
    {
        /// <summary>
        /// The property setter is public as well, so assigning null here makes later counter calls
        /// throw.
        /// </summary>
        public static QXMemCacheService? _QXCachService { get; set; }
        public static void Set(QXMemCacheService cacheService)
        {
            _QXCachService = cacheService;
        }

        public static bool IsActive()
        {
            return _QXCachService != null;
        }

        public static QXMemCacheService Get()
        {
            if (_QXCachService == null)
            {
                throw new InvalidOperationException("QXMemCacheService is not set. Please set the cache service before using it.");
            }
            return _QXCachService;
        }

        /// <summary>
        /// Each counter method passes its optional expiry straight through to the service, along
        /// with the key and value.
        /// </summary>
        public static long SetCounter(string key, long value, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            return Get().SetCounter(key, value, absoluteExpirationRelativeToNow);
        }

        public static long GetCounter(string key, long defaultValue = 0)
        {
            return Get().GetCounter(key, defaultValue);
        }

        // การเพิ่มค่า Counter แบบ Atomic
        public static long Increase(string key, long value = 1, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            return Get().Increase(key, value, absoluteExpirationRelativeToNow);
        }

        // การลดค่า Counter แบบ Atomic
        public static long Decrease(string key, long value = 1, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            return Get().Decrease(key, value, absoluteExpirationRelativeToNow);
        }

        // การรีเซ็ต Counter
        public static long Reset(string key, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            return Get().ResetCounter(key, absoluteExpirationRelativeToNow);
        }

    }



}
