// Stand-in for the GALREVAN Framework platform module (not the real one): the cache service, over IMemoryCache.
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        /// <summary>The cached value for the key, or the factory's value, cached for the given minutes.</summary>
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory, int absoluteExpirationMinutes, int slidingExpirationMinutes);

        Task Remove(string key);
    }

    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _cache;
        private readonly object _gate = new();
        // Counts removals: a value loaded while one ran may have been read before the change it
        // drops, so it is returned but not cached (it would outlive the removal).
        private long _removals;

        public MemoryCacheService(IMemoryCache cache) => _cache = cache;

        public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory, int absoluteExpirationMinutes, int slidingExpirationMinutes)
        {
            if (_cache.TryGetValue(key, out T? cached)) return cached!;
            var removals = Volatile.Read(ref _removals);
            var value = await factory();
            lock (_gate)
            {
                if (_removals == removals)
                    _cache.Set(key, value, new MemoryCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(Math.Max(absoluteExpirationMinutes, 1)),
                        SlidingExpiration = TimeSpan.FromMinutes(Math.Max(slidingExpirationMinutes, 1)),
                    });
            }
            return value;
        }

        public Task Remove(string key)
        {
            lock (_gate)
            {
                _removals++;
                _cache.Remove(key);
            }
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.Framework.Cache.Integrations
{
    public static class CacheServiceCollectionExtensions
    {
        public static IServiceCollection RegisterCacheComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddMemoryCache();
            services.AddSingleton<ICacheService, MemoryCacheService>();
            return services;
        }
    }
}
