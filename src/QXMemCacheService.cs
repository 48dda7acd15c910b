/*
 * Wraps an injected IMemoryCache with null-key checks, a near-permanent default expiry, long
 * counters and a read-through loader. Plain values and counters share one key space. Increase
 * serialises its read-add-write per key through a lock object kept in _counterLocks.
 * GetAndSetAsync fills a missing entry from an async delegate and logs each hit or failed refresh
 * through QXLog.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using QXLib;

namespace CYTEVIO
{
    public class QXMemCacheService
    {
        private readonly IMemoryCache _cache;
        /// <summary>
        /// 36500 days is about a hundred years, so entries set without an expiry effectively stay
        /// until removed or evicted.
        /// </summary>
        private static readonly TimeSpan DefaultCacheExpiration = TimeSpan.FromDays(36500);
        /// <summary>
        /// One lock object per counter key, created on the first Increase for that key and kept for
        /// the life of the service.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _counterLocks = new(StringComparer.Ordinal);

        public QXMemCacheService(IMemoryCache memoryCache)
        {
            _cache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));
        }

        // 获取底层 MemoryCache（可用于扩展方法等场景）
        public MemoryCache GetCache()
        {
            // 若实现变为非 MemoryCache，应调整此方法
            return _cache as MemoryCache ?? throw new InvalidOperationException("The underlying cache is not a MemoryCache.");
        }

        // 设置缓存项
        public void Set(string key, object value, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (value == null) throw new ArgumentNullException(nameof(value));

            if (absoluteExpirationRelativeToNow.HasValue)
            {
                // This overload sets an absolute expiry counted from now. For example,
                // TimeSpan.FromMinutes(5) drops the entry five minutes after this call.
                _cache.Set(key, value, absoluteExpirationRelativeToNow.Value);
            }
            else
            {
                _cache.Set(key, value, DefaultCacheExpiration);
            }
        }

        /// <summary>
        /// 获取缓存项; 不存在返回 null
        /// </summary>
        public object Get(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            _cache.TryGetValue(key, out var res);

            return res;
        }

        /// <summary>
        /// 尝试获取缓存项; 成功返回 true 并返回值
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            return _cache.TryGetValue(key, out value!);
        }

        /// <summary>
        /// 获取缓存项（泛型）; 不存在返回默认值
        /// </summary>
        public T? Get<T>(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            // The generic TryGetValue treats a stored value of another type as missing, so
            // Get<int> on a stored long returns 0.
            _cache.TryGetValue(key, out T? value);

            return value;
        }

        /// <summary>
        /// 移除缓存项; 不存在时静默返回
        /// </summary>
        public void Remove(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            _cache.Remove(key);
        }

        /// <summary>
        /// 是否存在指定 key 的缓存项
        /// </summary>
        public bool ContainsKey(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            return _cache.TryGetValue(key, out _);
        }

        public long SetCounter(string key, long value, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            var expiration = absoluteExpirationRelativeToNow ?? DefaultCacheExpiration;

            // 直接使用 IMemoryCache 的 Set<T> 将值作为 long 存储，避免把整个 cache 对象当值存入

            _cache.Set(key, value, expiration);
            return value;
        }

        public long GetCounter(string key, long defaultValue = 0)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            // Conversion is tried in this order: long, int, invariant-culture integer string, then
            // any IConvertible. For example, int 42 gives 42, string "17" gives 17 and double 3.7
            // gives 4. String "abc" fails the parse and throws in ToInt64, so defaultValue is
            // returned.
            if (_cache.TryGetValue(key, out object? value))
            {
                // 标准类型优先
                if (value is long l) return l;
                if (value is int i) return i;
                if (value is string s && long.TryParse(s, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var sv))
                {
                    return sv;
                }

                // IConvertible 兜底转换（无论值存储为 long 或其它可转换类型）
                if (value is IConvertible conv)
                {
                    try
                    {
                        return conv.ToInt64(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        return defaultValue;
                    }
                }
            }
            // A missing key, or a value that cannot be converted such as an arbitrary object, also
            // yields defaultValue.
            return defaultValue;
        }

        public long Increase(string key, long value = 1, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            var lockObj = _counterLocks.GetOrAdd(key, _ => new object());
            // Holding the key's lock across the read and the write keeps two concurrent Increase
            // calls from both reading 5 and storing 6. With value 3 on a stored 5, the result is
            // 8.
            lock (lockObj)
            {
                var current = GetCounter(key);
                // Each call also renews the expiry from now, because the new value is written with
                // a fresh absolute expiration.
                var next = current + value;
                // 确保下一值被保存回 IMemoryCache 中，供 GetCounter 读取到最新值 → 存储 long 值而非整个 cache 对象
                _cache.Set(key, next, absoluteExpirationRelativeToNow ?? DefaultCacheExpiration);
                return next;
            }
        }

        public long Decrease(string key, long value = 1, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            // Decrease(key, 2) becomes Increase(key, -2), so it shares the same lock and expiry
            // behaviour.
            return Increase(key, -value, absoluteExpirationRelativeToNow);
        }

        public long ResetCounter(string key, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            // Sets the counter to 0 rather than removing the key, so GetCounter afterwards reads 0
            // whatever its defaultValue.
            return SetCounter(key, 0, absoluteExpirationRelativeToNow);
        }

        /// <summary>
        /// 从缓存中读取数据；若缓存不存在则执行 updateAction 获取数据，并写入缓存后返回。
        /// </summary>
        /// <typeparam name="T">缓存值类型</typeparam>
        /// <param name="key">缓存键名</param>
        /// <param name="updateAction">数据更新异步转换函数，缓存过期时执行；为 null 时缓存不存在直接返回 null</param>
        /// <param name="absoluteExpirationRelativeToNow">缓存绝对过期时间；为 null 时使用默认过期时间</param>
        /// <returns>缓存数据或更新数据</returns>
        /// <exception cref="ArgumentNullException">参数 key 为null</exception>
        public async Task<T?> GetAndSetAsync<T>(string key, Func<Task<T>>? updateAction = null, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            ArgumentNullException.ThrowIfNull(_cache);
            ArgumentNullException.ThrowIfNull(key);

            T? data = default;

            // 尝试从缓存获取数据
            if (!_cache.TryGetValue(key, out data) || data == null)
            {
                // 准备更新缓存：通过委托获取最新数据并写入缓存
                if (updateAction != null)
                {
                    // Runs only on a miss or a stored null, and the delegate's result is written
                    // even if it is null.
                    data = await updateAction();

                    // 配置缓存项选项（设置绝对过期时间;未提供时使用默认过期时间）
                    if (absoluteExpirationRelativeToNow.HasValue)
                    {
                        _cache.Set(key, data, absoluteExpirationRelativeToNow.Value);
                    }
                    else
                    {
                        _cache.Set(key, data, TimeSpan.FromDays(36500)); // 默认缓存时间 36500 天
                    }
                }

                // Re-reads after writing so the returned value is what the cache now holds. With
                // no updateAction, a miss leaves data as default and is only logged.
                if (!_cache.TryGetValue(key, out data))
                {
                    await QXLog.AddLogAsync($"Cache still not found for key: {key} after refresh.");
                }
            }
            else
            {
                await QXLog.AddLogAsync($"Cache hit for key: {key}");

                if (!_cache.TryGetValue(key, out data))
                {
                    await QXLog.AddLogAsync($"Cache still not found for key: {key} after refresh.");
                }
            }

            return data;
        }
    }
}
