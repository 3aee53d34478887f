/*
 * Serves role reads for one application from a cached, untracked list of all its roles, filtering
 * that list in memory. On a cache miss the list is loaded once from the Roles table. Saves and
 * deletes go through the data context and then remove the cached list, so the next read reloads
 * it. A save upserts each role, matching by id and then by code. It then runs a reorder that keeps
 * each role's c_left and c_right bounds current; the ancestor and descendant lookups depend on
 * those bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using GALREVAN.Identity.DB.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using GALREVAN.Framework.Cache;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;

namespace GALREVAN.Identity.Business
{
    public class RoleRepository : IRoleRepository
    {
        /// <summary>
        /// Combined with the application id in BuildAllCacheKey to give one cache entry per
        /// application.
        /// </summary>
        private const string CachePrefix = "GALREVAN-roles-";

        private readonly UsersManagementDataContext _dbContext;
        private readonly ICacheService _cacheService;

        public RoleRepository(UsersManagementDataContext dbContext, ICacheService cacheService)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Returns null when no cached role has this id.
        /// </summary>
        public virtual async Task<IdmRole> FindAsync(Guid applicationId, Guid roleId)
        {
            return (await ListAllAsync(applicationId)).FirstOrDefault(x => x.Id == roleId);
        }
        /// <summary>
        /// Uses exact, case-sensitive string equality; if several roles share a code, the first in
        /// list order wins.
        /// </summary>
        public virtual async Task<IdmRole> FindByCodeAsync(Guid applicationId, string roleCode)
        {
            return (await ListAllAsync(applicationId)).FirstOrDefault(x => x.Code == roleCode);
        }
        /// <summary>
        /// The result is lazy, so each enumeration runs the filter again over the cached list and
        /// checks roleIds once per role.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRole>> ListAsync(Guid applicationId, IEnumerable<Guid> roleIds)
        {
            var entities = (await ListAllAsync(applicationId)).Where(x => roleIds.Contains(x.Id));

            return entities;
        }

        /// <summary>
        /// AsNoTracking means the cached instances are not tracked by the context, so writers must
        /// attach them with Update or Remove.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRole>> ListAllAsync(Guid applicationId)
        {
            var cacheKey = BuildAllCacheKey(applicationId);

            return await _cacheService.GetOrCreate(cacheKey,
                async () => await _dbContext.Roles.AsNoTracking().Where(x => x.ApplicationId == applicationId).ToListAsync());
        }

        public virtual async Task<IList<IdmRole>> ListAutoAssignmentRolesAsync(Guid applicationId)
        {
            // Sets only the application and AutoAssignment = true, so every other filter in
            // BuildQuery is skipped.
            var query = new RoleQueryModel
            {
                ApplicationId = applicationId,
                AutoAssignment = true
            };

            return await ListAllAsync(applicationId, query);
        }


        public virtual async Task<IList<IdmRole>> ListAllAsync(Guid applicationId, RoleQueryModel query)
        {
            // use the cache for all roles
            var allRoles = await ListAllAsync(applicationId);

            // this is fast enough as role count is not too much
            var predicate = BuildQuery(applicationId, query);
            return allRoles.Where(predicate).ToList();
        }

        public virtual async Task<Pagination<IdmRole>> GetAllPageAsync(Guid applicationId, RoleQueryModel query)
        {
            // use the cache for all roles
            var allRoles = await ListAllAsync(applicationId);

            // this is fast enough as role count is not too much
            var sortInput = QueryUtils.FormatSortInput(query.Sort);
            var predicate = BuildQuery(applicationId, query);
            // Null paging values default to page 1 with 20 items. The sort string is normalised by
            // QueryUtils before paging.
            return allRoles.Where(predicate).GetPaged(query.CurrentPage ?? 1, query.PageSize ?? 20, sortInput);
        }
        public virtual async Task<IList<IdmRole>> GetAncestors(Guid applicationId, Guid childRoleId)
        {
            var allRoles = await ListAllAsync(applicationId);
            var role = await FindAsync(applicationId, childRoleId);
            // Keeps roles whose bounds enclose the child's bounds. The comparisons are inclusive,
            // so the child is in the result; for example, a child at 4..5 yields itself and a
            // parent at 2..7.
            return allRoles.Where(x => x.c_left <= role.c_left && x.c_right >= role.c_right).ToList();
        }
        public virtual async Task<IList<IdmRole>> GetDescendents(Guid applicationId, Guid parentRoleId)
        {
            var allRoles = await ListAllAsync(applicationId);
            var role = await FindAsync(applicationId, parentRoleId);
            // Keeps roles whose bounds lie inside the parent's bounds, inclusive, so the parent
            // itself is in the result.
            return allRoles.Where(x => x.c_left >= role.c_left && x.c_right <= role.c_right).ToList();
        }
        public virtual async Task<IdmRole> SaveAsync(Guid applicationId, IdmRole role, Guid actorId)
        {
            // Delegates to the batch overload and returns the stored entity, which is the existing
            // row when the id or code matched one.
            var batchResult = await SaveAsync(applicationId, new[] { role }, actorId);
            var updated = batchResult.FirstOrDefault();

            return updated;
        }
        public virtual async Task<IEnumerable<IdmRole>> SaveAsync(Guid applicationId, IEnumerable<IdmRole> roles, Guid actorId)
        {
            var updates = new List<IdmRole>();
            foreach (var role in roles)
            {
                IdmRole? entity = null;
                // A role without an id gets a new one, and only the code lookup below can then
                // match it.
                if (role.Id == Guid.Empty)
                {
                    role.Id = Guid.NewGuid();
                }
                else
                {
                    entity = await FindAsync(applicationId, role.Id);
                }

                // Falling back to the code means a role with an unknown or new id but an existing
                // code updates that row. In that case the id generated above is discarded.
                if (entity == null) entity = await FindByCodeAsync(applicationId, role.Code);

                role.ApplicationId = applicationId;

                // Only the editable fields are copied, so CreatedByUserId and CreatedOnDate keep
                // their stored values. Update attaches the cached instance and marks it modified.
                if (entity != null)
                {
                    entity.ParentId = role.ParentId;
                    entity.Code = role.Code;
                    entity.Name = role.Name;
                    entity.Description = role.Description;
                    entity.ImageUrl = role.ImageUrl;
                    entity.Order = role.Order;
                    entity.IsSystem = role.IsSystem;
                    entity.AutoAssignment = role.AutoAssignment;
                    entity.IsDeleted = role.IsDeleted;
                    entity.LastModifiedByUserId = actorId;
                    // DateTime.Now stores local server time, not UTC.
                    entity.LastModifiedOnDate = DateTime.Now;
                    _dbContext.Roles.Update(entity);
                    updates.Add(entity);
                }
                else
                {
                    role.ApplicationId = applicationId;
                    role.CreatedByUserId = actorId;
                    role.CreatedOnDate = DateTime.Now;
                    role.LastModifiedByUserId = actorId;
                    role.LastModifiedOnDate = DateTime.Now;
                    _dbContext.Roles.Add(role);
                    updates.Add(role);
                }
            }

            // SaveChangesAsync returns the number of rows written. An empty roles input therefore
            // writes nothing, returns 0 and throws here.
            var updated = await _dbContext.SaveChangesAsync();
            if (updated <= 0)
            {
                throw new Exception("Roles updated failed.");
            }
            // Detached, so later writes in this scope can attach the fresh cached copies.
            foreach (var entity in updates) _dbContext.Entry(entity).State = EntityState.Detached;
            
            // Runs after the save so the bounds reflect any changed ParentId values.
            await ReorderRoles(applicationId);

            InvalidCache(applicationId);
            return updates;
        }

        public virtual async Task<IdmRole> DeleteAsync(Guid applicationId, Guid roleId)
        {
            // The role comes from the cache, so Remove attaches that instance and marks it
            // deleted.
            var role = await FindAsync(applicationId, roleId);

            // A missing id is reported as RoleNotExist. This overload does not reorder the tree,
            // and neither does the batch overload below.
            if (role == null)
            {
                throw new ArgumentException(Services.RoleService.ErrorMessage_RoleNotExist);
            }
            _dbContext.Roles.Remove(role);
            await _dbContext.SaveChangesAsync();

            InvalidCache(applicationId);
            return role;
        }
        /// <summary>
        /// Ids not found in the cache are silently ignored. Any error is replaced by a plain
        /// exception carrying only the message text, without the original as inner exception.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRole>> DeleteAsync(Guid applicationId, IEnumerable<Guid> roleIds)
        {
            try
            {
                var roles = await ListAsync(applicationId, roleIds);

                _dbContext.Roles.RemoveRange(roles);
                await _dbContext.SaveChangesAsync();

                InvalidCache(applicationId);

                return roles;
            }
            catch (Exception)
            {
                throw new Exception("UserRolesCannotBeDeleted");
            }
        }

        public virtual async Task ReorderRoles(Guid applicationId)
        {
            // execute on database for speed performance if possible
            if (_dbContext.Database.IsSqlServer() || _dbContext.Database.IsNpgsql())
            {
                var parameters = new List<SqlParameter>(){
                    new SqlParameter("@ApplicationId", applicationId),
                };

                // Sends the command name "RolesReorder" with the application id as its only
                // parameter.
                await _dbContext.ExecuteCommand("RolesReorder", parameters);
            }
            
            InvalidCache(applicationId);
        }
        /// <summary>
        /// Removes the cached list so the next ListAllAsync queries the database again.
        /// </summary>
        public virtual void InvalidCache(Guid applicationId)
        {
            _cacheService.Remove(BuildAllCacheKey(applicationId));
        }
        private string BuildAllCacheKey(Guid applicationId)
        {
            // Produces the prefix, then "All-", then the application id in the default hyphenated
            // Guid format.
            return CachePrefix + "All-" + applicationId.ToString();
        }

        /// <summary>
        /// Builds an expression that starts as always-true and ANDs in one clause per query field
        /// that has a value. It is compiled into a delegate because it runs against the in-memory
        /// cached list, not the database.
        /// </summary>
        private Func<IdmRole, bool> BuildQuery(Guid applicationId, RoleQueryModel query)
        {
            Expression<Func<IdmRole, bool>> predicate = PredicateBuilder.True<IdmRole>();

            predicate = predicate.And(s => s.ApplicationId == applicationId);

            if (!string.IsNullOrEmpty(query.Code))
            {
                predicate = predicate.And(s => s.Code == query.Code);
            }

            if (!string.IsNullOrEmpty(query.Name))
            {
                predicate = predicate.And(s => s.Name == query.Name);
            }

            if (query.Codes != null && query.Codes.Any())
            {
                predicate = predicate.And(s => query.Codes.Contains(s.Code));
            }

            if (query.Id.HasValue)
            {
                predicate = predicate.And(s => s.Id == query.Id);
            }

            if (query.ListId != null && query.ListId.Any())
            {
                predicate = predicate.And(s => query.ListId.Contains(s.Id));
            }

            if (query.AutoAssignment.HasValue)
            {
                predicate = predicate.And(s => s.AutoAssignment == query.AutoAssignment);
            }

            if (query.ListTextSearch != null && query.ListTextSearch.Count() > 0)
            {
                // Starts from always-false so the search terms can be ORed; starting from true
                // would make every role match.
                var predicateWhere = PredicateBuilder.False<IdmRole>();

                // A role matches a term when its Code, Name or Description contains it, ignoring
                // case by lowering both sides. For example, the terms "adm" and "ops" match a role
                // named "DevOps".
                foreach (var text in query.ListTextSearch)
                    predicateWhere = predicateWhere.Or(s => (s.Code.ToLower().Contains(text.ToLower()) || s.Name.ToLower().Contains(text.ToLower()) || s.Description.ToLower().Contains(text.ToLower())));

                predicate = predicate.And(predicateWhere);
            }

            // Added as a separate AND, so when both search inputs are set a role must satisfy
            // both.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                predicate = predicate.And(s => (s.Code.ToLower().Contains(query.FullTextSearch.ToLower()) || s.Name.ToLower().Contains(query.FullTextSearch.ToLower()) || s.Description.ToLower().Contains(query.FullTextSearch.ToLower())));
            }

            return predicate.Compile();
        }

    }
}
