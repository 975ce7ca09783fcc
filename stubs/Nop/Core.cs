// Stand-in for the host program's core types (Nop.Core…) that the plug-in calls; not the host's own code.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository) : IWebHelper
    {
        // the current request's address, else the first store's URL
        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext?.Request;
            return request != null ? $"{request.Scheme}://{request.Host}{request.PathBase}/" : storeRepository.Table.First().Url;
        }
    }

    public class StoreContext(IRepository<Store> storeRepository) : IStoreContext
    {
        /// <summary>
        /// Takes the lowest-Id store here, while the host picks the store whose host names match
        /// the current request.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => storeRepository.Table.OrderBy(store => store.Id).FirstOrDefaultAsync();

        // one store scope: all stores
        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(0);
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }
}

namespace Nop.Core.Caching
{
    public class CacheKey(string key)
    {
        public string Key { get; } = key;
    }

    public interface IStaticCacheManager
    {
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task SetAsync(CacheKey key, object data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        /// <summary>
        /// Entries here stay until removed, while the host's cache lets them expire after the key's
        /// cache time.
        /// </summary>
        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => Task.FromResult((T)_items.GetOrAdd(key.Key, _ => acquire()));

        public Task SetAsync(CacheKey key, object data) => Task.FromResult(_items[key.Key] = data);

        /// <summary>
        /// The parameters are ignored here, while the host formats them into the key before
        /// removing it.
        /// </summary>
        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters) => Task.FromResult(_items.TryRemove(cacheKey.Key, out _));
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class EngineContext
    {
        private static readonly AsyncLocal<IServiceProvider> _scope = new();

        public static EngineContext Current { get; } = new();

        /// <summary>Services of the running request or task; the host sets it</summary>
        public IServiceProvider Scope { get => _scope.Value; set => _scope.Value = value; }

        /// <summary>
        /// With no scope set this throws, while the host falls back to its root provider when there
        /// is no request scope.
        /// </summary>
        public T Resolve<T>() where T : class => Scope.GetRequiredService<T>();
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool searchSubDirectories = false);
        string GetFileName(string path);
    }

    /// <summary>Files below the host's output folder, where the plug-in's files are copied</summary>
    public class NopFileProvider : INopFileProvider
    {
        public string MapPath(string path) => Path.Combine(AppContext.BaseDirectory, path.Replace("~/", "").TrimStart('/'));

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool searchSubDirectories = false) =>
            Directory.Exists(directoryPath)
                ? Directory.EnumerateFiles(directoryPath, searchPattern, searchSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                : [];

        public string GetFileName(string path) => Path.GetFileName(path);
    }
}
