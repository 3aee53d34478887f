/*
 * Stores an application's rights and answers lookups over them. ListAllAsync caches each
 * application's full list under one key. Every other read (by id, by code, by id list, paged
 * query) filters that cached list in memory instead of querying the database. The save path
 * matches each incoming right to a stored one by code or id, updates or inserts it, commits,
 * detaches the saved entities and clears the application's cache key. The delete path removes
 * matching rights and clears the key the same way.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    public class RightRepository : IRightRepository
    {
        private const string CachePrefix = "GALREVAN-rights-";
        private readonly ICacheService _cacheService;
        private readonly UsersManagementDataContext _dbContext;
        public RightRepository(UsersManagementDataContext dbContext, ICacheService cacheService)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Returns null when the id is not among the application's rights, including an id that
        /// belongs to another application.
        /// </summary>
        public virtual async Task<IdmRight> FindAsync(Guid applicationId, Guid rightId)
        {
            var queryResult = await ListAllAsync(applicationId);
            return queryResult.FirstOrDefault(x => x.Id == rightId);
        }

        public virtual async Task<IdmRight> FindByCodeAsync(Guid applicationId, string rightCode)
        {
            // Reuses the code filter with a one-element array. Codes are compared exactly, so case
            // matters, and when several rights share a code the first in the cached list wins.
            var queryResult = await ListByCodesAsync(applicationId, new[] { rightCode });
            return queryResult.FirstOrDefault();
        }

        /// <summary>
        /// Caches the whole list under one key per application. SaveAsync and DeleteAsync clear it
        /// through InvalidCache once they succeed.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRight>> ListAllAsync(Guid applicationId)
        {
            var key = BuildAllCacheKey(applicationId);
            return await _cacheService.GetOrCreate(key, async () =>
            {
                return await _dbContext.Rights.AsNoTracking()
                    .Where(x => x.ApplicationId == applicationId)
                    .ToListAsync();
            });
            
        }

        public virtual async Task<IEnumerable<IdmRight>> ListAsync(Guid applicationId, IEnumerable<Guid> rightIds)
        {
            var allRights = await ListAllAsync(applicationId);
            return allRights.Where(x => rightIds.Contains(x.Id)).ToList();
        }

        public virtual async Task<IEnumerable<IdmRight>> ListByCodesAsync(Guid applicationId, IEnumerable<string> rightCodes)
        {
            var allRights = await ListAllAsync(applicationId);
            return allRights.Where(x => rightCodes.Contains(x.Code));
        }

        public virtual async Task<Pagination<IdmRight>> GetPageAsync(Guid applicationId, RightQueryModel query)
        {
            var allRights = await ListAllAsync(applicationId);
            // BuildQuery returns a compiled delegate, so this Where is LINQ to Objects over the
            // cached list. A missing page or size defaults to page 1 with 20 rows.
            Func<IdmRight, bool> queryPredicate = BuildQuery(applicationId, query);
            var sortExpr = QueryUtils.FormatSortInput(query.Sort);
            return allRights.Where(queryPredicate).GetPaged(query.CurrentPage ?? 1, query.PageSize ?? 20, sortExpr);
        }

        public virtual async Task<IdmRight> SaveAsync(Guid applicationId, IdmRight right, Guid actorId)
        {
            var res = await SaveAsync(applicationId, new[] { right }, actorId);
            return res.FirstOrDefault();
        }

        public virtual async Task<IEnumerable<IdmRight>> SaveAsync(Guid applicationId, IEnumerable<IdmRight> rights, Guid actorId)
        {
            var updatedRights = new List<IdmRight>();
            // Lookups read the cached list, which is cleared only after the loop. So a batch that
            // repeats a code not yet stored derives the same key twice, and the context rejects
            // the second Add as a duplicate tracked key.
            foreach (var right in rights)
            {
                IdmRight existed = null;
                // A right with an empty id and a code gets an id derived from the type name, the
                // application id and the code. The same code in the same application always gets
                // the same id, and another application gets a different one; a code already stored
                // updates that row. Without a code the id is random.
                if (right.Id == Guid.Empty)
                {
                    if (!string.IsNullOrEmpty(right.Code))
                    {
                        right.Id = GuidUtils.GenerateGuidFromString(nameof(IdmRight) + "-" + applicationId.ToString() + "-" + right.Code);
                        existed = await FindByCodeAsync(applicationId, right.Code);
                    }
                    else
                    {
                        right.Id = Guid.NewGuid();
                    }
                }
                else
                {
                    // With a given id, a matching code takes priority over the id. A right sent
                    // with id A and the code of stored right B updates B, and A is looked up only
                    // when no right has that code.
                    if (!string.IsNullOrWhiteSpace(right.Code))
                    {
                        existed = await FindByCodeAsync(applicationId, right.Code);
                    }
                    if (existed == null)
                    {
                        existed = await FindAsync(applicationId, right.Id);
                    }
                    
                }

                // Only Name, Description, GroupCode, Status, Order and the modifier fields are
                // copied. Code, ApplicationId, IsSystem and the creation fields of the stored row
                // stay as they were. Update attaches the untracked copy and marks every property
                // modified.
                if (existed != null)
                {
                    existed.Name = right.Name;
                    existed.Description = right.Description;
                    existed.GroupCode = right.GroupCode;
                    existed.Status = right.Status;
                    existed.Order = right.Order;
                    existed.LastModifiedByUserId = actorId;
                    existed.LastModifiedOnDate = DateTime.Now;
                    _dbContext.Rights.Update(existed);
                    updatedRights.Add(existed);
                }
                else
                {
                    // A new right is bound to the applicationId argument whatever ApplicationId it
                    // arrived with. Its creation and modification stamps both use the actor and
                    // the local time.
                    right.ApplicationId = applicationId;
                    right.CreatedByUserId = actorId;
                    right.CreatedOnDate = DateTime.Now;
                    right.LastModifiedByUserId = actorId;
                    right.LastModifiedOnDate = DateTime.Now;
                    _dbContext.Rights.Add(right);
                    updatedRights.Add(right);
                }

            }
            // A batch with no rights affects zero rows and throws here, before the detach and
            // cache clearing below.
            int affectedRightEntries = await _dbContext.SaveChangesAsync();
            if (affectedRightEntries <= 0)
            {
                throw new Exception("Rights update failed.");
            }
            // Detached, so later writes in this scope can attach the fresh cached copies.
            foreach (var entity in updatedRights) _dbContext.Entry(entity).State = EntityState.Detached;

            // Cleared after the commit so the next ListAllAsync reloads from the database and
            // includes the saved rows.
            InvalidCache(applicationId);
            return updatedRights;
        }

        public virtual async Task<IdmRight> DeleteAsync(Guid applicationId, Guid rightId, Guid actorId)
        {
            var res = await DeleteAsync(applicationId, new[] { rightId }, actorId);
            return res.FirstOrDefault();
        }

        /// <summary>
        /// Each id is checked against the cached list, so ids match only within the application.
        /// Remove attaches the untracked copy and marks it deleted.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRight>> DeleteAsync(Guid applicationId, IEnumerable<Guid> rightIds, Guid actorId)
        {
            var deletdRights = new List<IdmRight>();
            foreach (var id in rightIds)
            {
                var existed = await FindAsync(applicationId, id);
                // An id not in this application is skipped. A system right aborts the whole batch.
                // The throw comes before SaveChangesAsync, so none of the batch is deleted.
                if (existed == null) continue;
                if (existed.IsSystem)
                {
                    throw new Exception("Cannot delete system right.");
                }
                deletdRights.Add(existed);
                _dbContext.Rights.Remove(existed);
            }
            // An empty or fully skipped id list saves nothing and returns an empty list, and the
            // cache is cleared either way.
            await _dbContext.SaveChangesAsync();
            InvalidCache(applicationId);
            return deletdRights;
        }

        private string BuildAllCacheKey(Guid applicationId)
        {
            // One key per application, so rights of different applications never share a cache
            // entry, and a save in one application leaves the others cached.
            return CachePrefix + "all-" + applicationId.ToString();
        }

        public void InvalidCache(Guid applicationId)
        {
            var key = BuildAllCacheKey(applicationId);
            _cacheService.Remove(key);
        }

        private Func<IdmRight, bool> BuildQuery(Guid applicationId, RightQueryModel query)
        {
            // Starts from an always-true predicate and adds each supplied filter with And, so a
            // query with no fields set keeps every right of the application.
            Expression<Func<IdmRight, bool>> combinedQueries = PredicateBuilder.True<IdmRight>();
            combinedQueries = combinedQueries.And(s => s.ApplicationId == applicationId);
            if (!string.IsNullOrEmpty(query.Code))
            {
                combinedQueries = combinedQueries.And(s => s.Code == query.Code);
            }
            if (!string.IsNullOrEmpty(query.Name))
            {
                combinedQueries = combinedQueries.And(s => s.Name == query.Name);
            }
            if (query.Id.HasValue)
            {
                combinedQueries = combinedQueries.And(s => s.Id == query.Id);
            }
            if (query.ListId?.Any() == true)
            {
                combinedQueries = combinedQueries.And(s => query.ListId.Contains(s.Id));
            }
            if (query.ListTextSearch != null && query.ListTextSearch.Count() > 0)
            {
                // The text terms start from an always-false predicate joined with Or, so a right
                // passes when any term appears in any of its three fields. For terms "adm" and
                // "rep", a right named "Reports" matches. A null or empty term matches every
                // right, since every string contains the empty string.
                Expression<Func<IdmRight, bool>> textPredicate = PredicateBuilder.False<IdmRight>();
                foreach (var textSearch in query.ListTextSearch)
                {
                    // term is declared inside the loop, so each lambda captures its own lowercased
                    // value rather than the last one.
                    var term = (textSearch ?? string.Empty).ToLower();
                    textPredicate = textPredicate.Or(s => (s.Code ?? string.Empty).ToLower().Contains(term) ||
                                                            (s.Name ?? string.Empty).ToLower().Contains(term) ||
                                                            (s.Description ?? string.Empty).ToLower().Contains(term));
                }
                combinedQueries = combinedQueries.And(textPredicate);
            }
            // A match in any one of Code, Name or Description is enough. Both the field and the
            // search text are lowercased before comparing, with null fields treated as empty.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                combinedQueries = combinedQueries.And(s => (s.Code ?? string.Empty).ToLower().Contains(query.FullTextSearch.ToLower()) ||
                                                           (s.Name ?? string.Empty).ToLower().Contains(query.FullTextSearch.ToLower()) ||
                                                           (s.Description ?? string.Empty).ToLower().Contains(query.FullTextSearch.ToLower())
                                                            );
            }
            // Compiling turns the expression tree into a plain delegate, so it runs on the
            // in-memory list instead of being translated to SQL.
            return combinedQueries.Compile();
        }
    }
}
