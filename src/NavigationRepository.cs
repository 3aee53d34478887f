/*
 * Reads and writes one application's navigation entries. All reads work on that application's full
 * list, which is held in the cache and filtered, searched and paged in memory. Saves and deletes
 * go through the EF Core context, then run the reorder procedure and drop the cached list so the
 * next read reloads it from the database. Query filters are built as an expression, compiled and
 * applied to the cached list. The context is shared across calls, so entities are detached after a
 * save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business
{
    public class NavigationRepository : INavigationRepository
    {
        private readonly ICacheService _cacheService;
        private readonly ILogger<NavigationRepository> _logger;
        private readonly UsersManagementDataContext _dbContext;
        /// <summary>
        /// BuildCacheKey joins this prefix with "all-" and the application id, so each application
        /// has its own single cache entry holding its whole list.
        /// </summary>
        private const string CachePrefix = "navigation-";

        public NavigationRepository(UsersManagementDataContext dbContext, ICacheService cacheService, ILogger<NavigationRepository> logger)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
            _logger = logger;
        }

        /// <summary>
        /// Searches the cached list in memory and returns null when no entry of this application
        /// has the id.
        /// </summary>
        public virtual async Task<BsdNavigation> FindAsync(Guid applicationId, Guid navigationId)
        {
            return (await ListAllAsync(applicationId)).FirstOrDefault(x => x.Id == navigationId);
        }

        public virtual async Task<BsdNavigation> FindByCodeAsync(Guid applicationId, string code)
        {
            // Matching ignores case, so "home" finds an entry coded "HOME", and the first match in
            // list order wins.
            return (await ListAllAsync(applicationId)).FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<BsdNavigation> FindByUrlRewriteAsync(Guid applicationId, string urlRewrite)
        {
            // Unlike the code lookup, this comparison is exact and case-sensitive.
            return (await ListAllAsync(applicationId)).FirstOrDefault(x => x.UrlRewrite == urlRewrite);
        }

        public virtual async Task<IEnumerable<BsdNavigation>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> navIds)
        {
            // Ids that belong to no entry of this application are skipped silently.
            return (await ListAllAsync(applicationId)).Where(x => navIds.Contains(x.Id)).ToList();
        }

        public virtual async Task<IEnumerable<BsdNavigation>> ListByCodesAsync(Guid applicationId, IEnumerable<string> navigationCodes)
        {
            // The result is not materialized, and code matching here is case-sensitive, unlike
            // FindByCodeAsync.
            return (await ListAllAsync(applicationId)).Where(x => navigationCodes.Contains(x.Code));
        }

        public virtual async Task<IEnumerable<BsdNavigation>> ListByRightCodesAsync(Guid applicationId, IEnumerable<string> rightCodes)
        {
            // An entry qualifies when its RightCodeObj contains at least one of the given right
            // codes. Entries without RightCodeObj never qualify, and an empty rightCodes yields
            // nothing.
            return (await ListAllAsync(applicationId)).Where(x => x.RightCodeObj != null && rightCodes.Any(y => x.RightCodeObj.Contains(y))).ToList();
        }

        /// <summary>
        /// Applies the same BuildQuery filter as GetAllAsync, but returns the whole match unpaged
        /// and lazily evaluated.
        /// </summary>
        public virtual async Task<IEnumerable<BsdNavigation>> ListAllAsync(Guid applicationId, NavigationQueryModel query)
        {
            var data = await ListAllAsync(applicationId);

            var filter = BuildQuery(applicationId, query);
            var orderBy = QueryUtils.FormatSortInput(query.Sort);
            return data.Where(filter);
        }

        /// <summary>
        /// The database query is the factory passed to GetOrCreate for the per-application key.
        /// AsNoTracking returns entities the context does not track, which SaveAsync later hands to
        /// Update.
        /// </summary>
        public virtual async Task<IEnumerable<BsdNavigation>> ListAllAsync(Guid applicationId)
        {
            var cacheKey = BuildCacheKey(applicationId);

            return await _cacheService.GetOrCreate(cacheKey, async () =>
                await _dbContext.BsdNavigation.AsNoTracking().Where(s => s.ApplicationId.Equals(applicationId)).ToListAsync()
            );
        }

        /// <summary>
        /// Paging falls back to page 1 and 20 per page when the query leaves them unset. For
        /// example, CurrentPage null with PageSize 50 gives the first 50 matches, ordered by the
        /// parsed Sort text.
        /// </summary>
        public virtual async Task<Pagination<BsdNavigation>> GetAllAsync(Guid applicationId, NavigationQueryModel query)
        {
            var data = await ListAllAsync(applicationId);

            var filter = BuildQuery(applicationId, query);
            var orderBy = QueryUtils.FormatSortInput(query.Sort);
            return data.Where(filter).GetPaged(query.CurrentPage.GetValueOrDefault(1), query.PageSize.GetValueOrDefault(20), orderBy);
        }

        public virtual async Task<IEnumerable<BsdNavigation>> GetDescendents(Guid applicationId, Guid parentNavId)
        {
            var all = await ListAllAsync(applicationId);

            var parentNav = await FindAsync(applicationId, parentNavId);
            // Nested-set test: an entry is a descendant when its left/right pair lies inside the
            // parent's pair. The bounds are inclusive, so the parent itself is returned. For a
            // parent 2..9, an entry 3..4 is included and an entry 10..11 is not. An unknown parent
            // has none.
            return all.Where(x => parentNav != null && x.c_left >= parentNav.c_left && x.c_right <= parentNav.c_right);
        }

        /// <summary>
        /// Wraps the entry in an array. The returned object is the stored instance when a match was
        /// found, not the one passed in.
        /// </summary>
        public virtual async Task<BsdNavigation> SaveAsync(Guid applicationId, BsdNavigation navigation, Guid actorId)
        {
            return (await SaveAsync(applicationId, new[] { navigation }, actorId)).FirstOrDefault();
        }

        /// <summary>
        /// Upsert: each entry is matched to a stored one first by id, then by code. A match gets
        /// the editable fields copied over and is updated; otherwise the incoming entry is added.
        /// Example: an entry with an empty Id whose code already exists gets a new Guid, then
        /// matches by code, so the stored entry is updated and the new Guid is dropped.
        /// </summary>
        public virtual async Task<IEnumerable<BsdNavigation>> SaveAsync(Guid applicationId, IEnumerable<BsdNavigation> navigations, Guid actorId)
        {
            var updates = new List<BsdNavigation>();
            foreach (var nav in navigations)
            {
                BsdNavigation old = null;
                // An empty id marks a new entry, and it receives a fresh Guid before any lookup.
                if (nav.Id == Guid.Empty)
                {
                    nav.Id = Guid.NewGuid();
                }
                else
                {
                    old = await FindAsync(applicationId, nav.Id);
                }

                // Falling back to the code means an unknown id with a known code also updates the
                // stored entry.
                if (old == null)
                {
                    old = await FindByCodeAsync(applicationId, nav.Code);
                }

                nav.ApplicationId = applicationId;
                if (old != null)
                {
                    // Id, ApplicationId and the creation audit fields of the stored entry are
                    // kept, and c_left and c_right are not copied because the reorder step sets
                    // them.
                    old.ParentId = nav.ParentId;
                    old.ParentCode = nav.ParentCode;
                    old.Code = nav.Code;
                    old.Name = nav.Name;
                    old.IconClass = nav.IconClass;
                    old.LanguageCode = nav.LanguageCode;
                    old.HasChild = nav.HasChild;
                    old.UrlRewrite = nav.UrlRewrite;
                    old.c_level = nav.c_level;
                    old.RightId = nav.RightId;
                    old.RightCodeObj = nav.RightCodeObj;
                    old.Order = nav.Order;
                    old.IsActive = nav.IsActive;
                    old.PositionObj = nav.PositionObj;

                    old.LastModifiedByUserId = actorId;
                    // Local server time, not UTC.
                    old.LastModifiedOnDate = DateTime.Now;

                    _dbContext.BsdNavigation.Update(old);
                    updates.Add(old);
                }
                else
                {
                    nav.ApplicationId = applicationId;

                    nav.CreatedByUserId = actorId;
                    nav.CreatedOnDate = DateTime.Now;

                    nav.LastModifiedByUserId = actorId;
                    nav.LastModifiedOnDate = DateTime.Now;
                    _dbContext.BsdNavigation.Add(nav);
                    updates.Add(nav);
                }
            }

            // All adds and updates are written in one call. Zero affected rows throws, so reorder
            // and cache removal are skipped, and an empty input list also throws.
            var recordUpdated = await _dbContext.SaveChangesAsync();
            if (recordUpdated <= 0)
            {
                throw new Exception("Navigations updated failed.");
            }
            // Detached, so later writes in this scope can attach the fresh cached copies.
            foreach (var entity in updates) _dbContext.Entry(entity).State = EntityState.Detached;

            // c_left, c_right and c_level are rebuilt by the NavigationReorder stored procedure
            // (SQL Server and PostgreSQL).
            await ReorderNavigations(applicationId);
            InvalidCache(applicationId);
            // The returned entities hold the values written, not the c_left and c_right the
            // reorder procedure computes afterwards.
            return updates;
        }

        public virtual async Task<Guid> DeleteAsync(Guid applicationId, Guid navId)
        {
            // The entry is taken from the cached list and then removed through the context.
            var item = await FindAsync(applicationId, navId);
            _dbContext.BsdNavigation.Remove(item);
            await _dbContext.SaveChangesAsync();

            // The remaining tree is reordered and the cache dropped only after the deletion is
            // saved.
            await ReorderNavigations(applicationId);
            InvalidCache(applicationId);
            return navId;
        }

        public virtual async Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<Guid> navIds)
        {
            var deleteList = await ListByIdsAsync(applicationId, navIds);
            _dbContext.BsdNavigation.RemoveRange(deleteList);
            await _dbContext.SaveChangesAsync();

            await ReorderNavigations(applicationId);
            InvalidCache(applicationId);
            // Returns the requested ids as given, including any that matched no entry.
            return navIds;
        }

        public virtual async Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<string> navCodes)
        {
            var deleteList = await ListByCodesAsync(applicationId, navCodes);
            _dbContext.BsdNavigation.RemoveRange(deleteList);
            await _dbContext.SaveChangesAsync();

            await ReorderNavigations(applicationId);
            InvalidCache(applicationId);
            // Unlike the id overload, this returns the ids of the entries actually found and
            // removed.
            return deleteList.Select(x => x.Id);
        }

        public virtual async Task ReorderNavigations(Guid applicationId)
        {
            // The procedure runs only for SQL Server or PostgreSQL providers. With other providers
            // nothing is recomputed, but the cache is still dropped.
            if (_dbContext.Database.IsSqlServer() || _dbContext.Database.IsNpgsql())
            {
                var parameter = new List<Microsoft.Data.SqlClient.SqlParameter>
                    { new Microsoft.Data.SqlClient.SqlParameter { ParameterName = "@ApplicationId", Value = applicationId } };

                await _dbContext.ExecuteCommand("NavigationReorder", parameter);
            }

            InvalidCache(applicationId);
        }

        /// <summary>
        /// Removes the single entry for this application, so the next read by any method reloads
        /// the full list.
        /// </summary>
        public void InvalidCache(Guid applicationId)
        {
            var cacheKey = BuildCacheKey(applicationId);

            _cacheService.Remove(cacheKey);
        }

        private string BuildCacheKey(Guid applicationId)
        {
            // Example: gives "navigation-all-" followed by the application Guid in its default
            // string form.
            return $"{CachePrefix}all-{applicationId}";
        }

        private Func<BsdNavigation, bool> BuildQuery(Guid applicationId, NavigationQueryModel query)
        {
            // Starts from an always-true predicate and ANDs each condition the query sets. Unset
            // fields add nothing.
            Expression<Func<BsdNavigation, bool>> where = PredicateBuilder.True<BsdNavigation>();

            where = where.And(s => s.ApplicationId == applicationId);

            // Code and Name match exactly and case-sensitively here, unlike FindByCodeAsync.
            if (!string.IsNullOrEmpty(query.Code))
            {
                where = where.And(s => s.Code == query.Code);
            }

            if (!string.IsNullOrEmpty(query.Name))
            {
                where = where.And(s => s.Name == query.Name);
            }

            if (query.Id.HasValue)
            {
                where = where.And(s => s.Id == query.Id);
            }

            // A null or empty id list adds no condition rather than matching nothing.
            if (query.ListId != null && query.ListId.Any())
            {
                where = where.And(s => query.ListId.Contains(s.Id));
            }

            if (query.ListTextSearch != null && query.ListTextSearch.Count() > 0)
            {
                // Terms are ORed onto an always-false start, so an entry passes when any term
                // appears, ignoring case, in its code, name or UrlRewrite. For example, terms
                // "user" and "role" keep an entry named "User list". A null UrlRewrite counts as
                // empty.
                var queryText = PredicateBuilder.False<BsdNavigation>();
                foreach (var item in query.ListTextSearch)
                {
                    queryText = queryText.Or(x => x.Code.ToLower().Contains(item.ToLower()) || x.Name.ToLower().Contains(item.ToLower())
                    || (x.UrlRewrite ?? "").ToLower().Contains(item.ToLower()));
                }
                where = where.And(queryText);
            }

            // The single full-text term checks the same three fields and is ANDed with the other
            // conditions.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                where = where.And(x => x.Code.ToLower().Contains(query.FullTextSearch.ToLower()) || x.Name.ToLower().Contains(query.FullTextSearch.ToLower())
                || (x.UrlRewrite ?? "").ToLower().Contains(query.FullTextSearch.ToLower()));
            }

            // Compiled to a delegate because it filters the in-memory cached list, not a database
            // query.
            return where.Compile();
        }
    }
}
