// Stand-in for the host's Nop.Core types that the plug-in uses, written from the plug-in's calls.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    /// <summary>
    /// Base of every stored entity.
    /// </summary>
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// One page of a query with the count of all matching rows.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        /// <summary>
        /// This stub's page carries only the total count. The IPagedList of nopCommerce also
        /// exposes the page index, page size, page count and next/previous flags.
        /// </summary>
        int TotalCount { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        /// <summary>
        /// This stub takes the page's items and the total as given. The PagedList of nopCommerce is
        /// built from the whole source with a page index and size, and it cuts out that page
        /// itself.
        /// </summary>
        public PagedList(IEnumerable<T> items, int totalCount)
        {
            AddRange(items);
            TotalCount = totalCount;
        }

        public int TotalCount { get; }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Language> GetWorkingLanguageAsync();
    }

    public static class AsyncEnumerableExtensions
    {
        /// <summary>
        /// Projects each item through an async selector, in order.
        /// </summary>
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>
    /// In-memory cache with absolute expiry by the key's cache time in minutes.
    /// </summary>
    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (DateTime ExpiresUtc, object Value)> _items = new(StringComparer.OrdinalIgnoreCase);

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(cacheKeyParameters.Length == 0 ? cacheKey.Key : string.Format(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var item) && item.ExpiresUtc > DateTime.UtcNow)
                return (T)item.Value;

            var value = await acquire();
            _items[key.Key] = (DateTime.UtcNow.AddMinutes(key.CacheTime), value);
            return value;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            var text = prefixParameters.Length == 0 ? prefix : string.Format(prefix, prefixParameters);
            foreach (var key in _items.Keys.Where(k => k.StartsWith(text, StringComparison.OrdinalIgnoreCase)))
                _items.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Marker of a settings class stored by the setting service.
    /// </summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class HttpRequestExtensions
    {
        public static bool IsPostRequest(this HttpRequest request) => HttpMethods.IsPost(request.Method);
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// Configures services and the pipeline at start; the host calls each in ascending Order.
    /// </summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>
    /// Finds types in the host's and the plug-ins' assemblies (every Nop*.dll beside the program).
    /// </summary>
    public static class TypeFinder
    {
        private static readonly Lazy<IList<Assembly>> _assemblies = new(() =>
        {
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Nop*.dll"))
            {
                var name = AssemblyName.GetAssemblyName(file);
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name))
                    Assembly.Load(name);
            }

            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a.GetName().Name == "Nop" || a.GetName().Name!.StartsWith("Nop.")))
                .ToList();
        });

        public static IList<Assembly> Assemblies => _assemblies.Value;

        public static IEnumerable<Type> FindClassesOfType(Type assignTo) =>
            Assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && IsAssignable(assignTo, t));

        public static IEnumerable<Type> FindClassesOfType<T>() => FindClassesOfType(typeof(T));

        private static bool IsAssignable(Type assignTo, Type type)
        {
            if (!assignTo.IsGenericTypeDefinition)
                return assignTo.IsAssignableFrom(type);

            for (var t = type; t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == assignTo)
                    return true;

            return type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == assignTo);
        }
    }

    /// <summary>
    /// Resolves services where the host's code has no constructor to take them (extensions, attributes).
    /// </summary>
    public static class EngineContext
    {
        public static IServiceProvider Root { get; set; }

        public static IHttpContextAccessor HttpContextAccessor { get; set; }

        public static T Resolve<T>() =>
            (HttpContextAccessor?.HttpContext?.RequestServices ?? Root).GetRequiredService<T>();
    }
}
