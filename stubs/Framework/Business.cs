// Stand-in for the outside framework's business helpers (GALREVAN.Framework.Business, .Business.Caches, .Cache):
// the acting user and how it is built, sort text normalising, and a cache over IMemoryCache.

using System.Security.Claims;
using Microsoft.Extensions.Caching.Memory;
using ClaimConstants = GALREVAN.Framework.Constants.Constants.ClaimConstants;

namespace GALREVAN.Framework.Business
{
    /// <summary>The user on whose behalf an operation runs.</summary>
    public class RequestUser
    {
        public Guid UserId { get; set; }
        public Guid ApplicationId { get; set; }
        public bool IsSuperUser { get; set; }
    }

    public static class RequestUserUtils
    {
        public static RequestUser CreateRequestUser(Guid applicationId, Guid userId) =>
            new() { ApplicationId = applicationId, UserId = userId };

        /// <summary>From a user record: reads its Id, ApplicationId and IsSuperUser properties.</summary>
        public static RequestUser CreateRequestUser(object user)
        {
            object Read(string name) => user.GetType().GetProperty(name)?.GetValue(user);
            return new RequestUser
            {
                UserId = Read("Id") as Guid? ?? Guid.Empty,
                ApplicationId = Read("ApplicationId") as Guid? ?? Guid.Empty,
                IsSuperUser = Read("IsSuperUser") is true
            };
        }

        /// <summary>From the claims of an access token (see ClaimConstants).</summary>
        public static RequestUser GetRequestInfo(IEnumerable<Claim> claims)
        {
            string Read(string type) => claims.FirstOrDefault(c => c.Type == type)?.Value;
            return new RequestUser
            {
                UserId = Guid.TryParse(Read(ClaimConstants.USER_ID), out var userId) ? userId : Guid.Empty,
                ApplicationId = Guid.TryParse(Read(ClaimConstants.APP_ID), out var appId) ? appId : Guid.Empty,
                IsSuperUser = bool.TryParse(Read(ClaimConstants.IsSuperUser), out var isSuperUser) && isSuperUser
            };
        }
    }

    public static class QueryUtils
    {
        /// <summary>
        /// Client sort text ("-Name,+Code", "Name desc") to "Name desc,Code asc"; null or blank stays as it is.
        /// </summary>
        public static string FormatSortInput(string sort)
        {
            if (string.IsNullOrWhiteSpace(sort)) return sort;
            return string.Join(",", sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(part =>
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var desc = words[0].StartsWith('-') || (words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase));
                return words[0].TrimStart('-', '+') + (desc ? " desc" : " asc");
            }));
        }
    }
}

namespace GALREVAN.Framework.Business.Caches
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class CachesNamespace { }
}

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        /// <summary>The cached value for key, or the factory's result, which is then cached.</summary>
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory);
        void Remove(string key);
    }

    public class MemoryCacheService : ICacheService
    {
        private readonly IMemoryCache _cache;

        public MemoryCacheService(IMemoryCache cache) => _cache = cache;

        public Task<T> GetOrCreate<T>(string key, Func<Task<T>> factory) => _cache.GetOrCreateAsync(key, _ => factory());

        public void Remove(string key) => _cache.Remove(key);
    }
}
