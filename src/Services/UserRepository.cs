/*
 * Reads and writes user rows through one EF Core context, and keeps a cache of single-user lookups
 * in step with the writes. Most reads start from UsersOf, which narrows the rows to what one
 * application can see, and some then add the filter from BuildQuery. SaveAsync and DeleteAsync
 * stage all their changes and commit them with one SaveChangesAsync call. Only after that commit
 * do they drop the touched cache keys through InvalidCache. The read methods use untracked
 * queries, so the users they return are not attached to the context that the writes use.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    /// <summary>
    /// Stores the users. The users of an application are its own users and the users of other
    /// applications linked to it (UserApplications.AppId). Single users found by id are cached per
    /// application and user; every other read goes to the database.
    /// </summary>
    public class UserRepository : IUserRepository
    {
        private const string CachePrefix = "GALREVAN-users-";
        private readonly ICacheService _cacheService;
        private readonly UsersManagementDataContext _dbContext;
        public UserRepository(UsersManagementDataContext dbContext, ICacheService cacheService)
        {
            _dbContext = dbContext;
            _cacheService = cacheService;
        }

        public virtual async Task<IEnumerable<IdmUser>> ListUsersAsync(IEnumerable<Guid> userIds)
        {
            // No application filter applies here, so any user with a listed id is returned,
            // whichever application owns it or links to it.
            return await _dbContext.Users.AsNoTracking().Where(x => userIds.Contains(x.Id)).ToListAsync();
        }

        public virtual async Task<IEnumerable<IdmUser>> ListAllAsync(Guid applicationId)
        {
            return await UsersOf(applicationId).ToListAsync();
        }

        public virtual async Task<IEnumerable<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query)
        {
            return await UsersOf(applicationId).Where(BuildQuery(query)).ToListAsync();
        }

        public virtual async Task<IEnumerable<IdmUser>> ListUsersAsync(Guid applicationId, IEnumerable<Guid> userIds)
        {
            return await UsersOf(applicationId).Where(x => userIds.Contains(x.Id)).ToListAsync();
        }

        public virtual async Task<IEnumerable<IdmUser>> ListActiveUsersAsync(Guid applicationId, IEnumerable<Guid> userIds)
        {
            return await UsersOf(applicationId).Where(x => userIds.Contains(x.Id) && x.IsActive == true).ToListAsync();
        }

        /// <summary>
        /// A missing page defaults to 1 and a missing page size to 20.
        /// </summary>
        public virtual async Task<Pagination<IdmUser>> GetPageAsync(Guid applicationId, UserQueryModel query)
        {
            // The sort text is normalised before paging, and the filter is the same one that
            // ListAsync applies, so pages and full lists select the same users.
            var sortExpr = QueryUtils.FormatSortInput(query.Sort);
            return await UsersOf(applicationId).Where(BuildQuery(query)).GetPagedAsync(query.CurrentPage ?? 1, query.PageSize ?? 20, sortExpr);
        }

        public virtual Task<IdmUser> FindAsync(Guid applicationId, Guid userId)
        {
            return FindAsync(applicationId, userId, false);
        }

        public virtual async Task<IdmUser> FindAsync(Guid applicationId, Guid userId, bool ignoreCache)
        {
            if (ignoreCache)
            {
                // This path bypasses the cache and leaves it unchanged, so a later cached read can
                // still return an older value.
                return await UsersOf(applicationId).FirstOrDefaultAsync(x => x.Id == userId);
            }
            // On a miss, the result of the factory's database lookup is stored. The key includes
            // applicationId, so a user read through two applications gets two separate entries.
            return await _cacheService.GetOrCreate(BuildCacheKey(applicationId, userId),
                async () => await UsersOf(applicationId).FirstOrDefaultAsync(x => x.Id == userId));
        }

        public virtual Task<IdmUser> FindUserByUsernameAsync(Guid applicationId, string username)
        {
            return FindUserByUsernameAsync(applicationId, username, false);
        }

        /// <summary>
        /// Matches the user name, e-mail or phone number, ignoring case. Without ignoreCache the user
        /// found is read through the cache by its id.
        /// </summary>
        public virtual async Task<IdmUser> FindUserByUsernameAsync(Guid applicationId, string username, bool ignoreCache)
        {
            if (string.IsNullOrWhiteSpace(username)) return null;
            var name = username.ToLower();
            // The query is only composed here and runs at one of the two FirstOrDefaultAsync calls
            // below.
            var users = UsersOf(applicationId).Where(x => x.UserName.ToLower() == name || x.Email.ToLower() == name || x.PhoneNumber == username);
            if (ignoreCache)
            {
                return await users.FirstOrDefaultAsync();
            }
            // Only the id is read here, and the full user then comes through the cache in
            // FindAsync. FirstOrDefault over Guid values gives Guid.Empty when nothing matches,
            // and the next line treats that as not found.
            var userId = await users.Select(x => x.Id).FirstOrDefaultAsync();
            return userId == Guid.Empty ? null : await FindAsync(applicationId, userId, false);
        }

        public virtual async Task<IdmUser> FindUserByEmailAsync(Guid applicationId, string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return null;
            var lowerEmail = email.ToLower();
            // Case is ignored by lowering both sides, and unlike the username lookup, this always
            // reads the database.
            return await UsersOf(applicationId).FirstOrDefaultAsync(x => x.Email.ToLower() == lowerEmail);
        }

        public virtual async Task<IdmUser> FindUserByPhoneNumberAsync(Guid applicationId, string phoneNumber)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber)) return null;
            return await UsersOf(applicationId).FirstOrDefaultAsync(x => x.PhoneNumber == phoneNumber);
        }

        public virtual async Task<IdmUser> SaveAsync(Guid applicationId, IdmUser idmUser, Guid actorId)
        {
            // For an id that already exists, the result is the tracked database entity, not the
            // object that was passed in.
            var res = await SaveAsync(applicationId, new[] { idmUser }, actorId);
            return res.FirstOrDefault();
        }

        /// <summary>
        /// A user with an empty or unknown id is added to the application; a known id updates that
        /// row with every value of the given user except its application and creation date.
        /// </summary>
        public virtual async Task<IEnumerable<IdmUser>> SaveAsync(Guid applicationId, IEnumerable<IdmUser> idmUsers, Guid actorId)
        {
            var updatedUsers = new List<IdmUser>();
            foreach (var user in idmUsers)
            {
                IdmUser existed = null;
                // The generated id is written onto the caller's object, so the caller sees the new
                // id.
                if (user.Id == Guid.Empty)
                {
                    user.Id = Guid.NewGuid();
                }
                else
                {
                    // FindAsync on the DbSet applies no application filter, so a user of any
                    // application with this id is updated. A repeated id within one batch finds
                    // the entity that is already tracked, so later entries overwrite earlier ones.
                    existed = await _dbContext.Users.FindAsync(user.Id);
                }

                if (existed != null)
                {
                    var ownerApplicationId = existed.ApplicationId;
                    var createdOnDate = existed.CreatedOnDate;
                    // SetValues copies scalar values by name, including ApplicationId and
                    // CreatedOnDate, which is why those two are saved before this line and
                    // restored after it. Navigation properties are not copied, hence the two
                    // explicit assignments below.
                    _dbContext.Entry(existed).CurrentValues.SetValues(user);
                    existed.UserDetail = user.UserDetail;
                    existed.SettingValues = user.SettingValues;
                    existed.ApplicationId = ownerApplicationId;
                    existed.CreatedOnDate = createdOnDate;
                    existed.LastModifiedOnDate = DateTime.Now;
                    updatedUsers.Add(existed);
                }
                else
                {
                    // A non-empty id that is not found is kept as given and inserted as a new user
                    // of applicationId.
                    user.ApplicationId = applicationId;
                    user.CreatedOnDate = DateTime.Now;
                    user.LastModifiedOnDate = DateTime.Now;
                    _dbContext.Users.Add(user);
                    updatedUsers.Add(user);
                }
            }
            // All inserts and updates commit together. If this call throws, nothing below it runs
            // and no cache entry is removed.
            await _dbContext.SaveChangesAsync();

            // Removing the keys after the commit means no reader can re-cache the old row once the
            // keys are gone. Only the keys under applicationId are removed.
            InvalidCache(applicationId, updatedUsers.Select(x => x.Id));
            return updatedUsers;
        }

        public virtual async Task<IdmUser> DeleteAsync(Guid applicationId, Guid userId)
        {
            var res = await DeleteAsync(applicationId, new[] { userId });
            return res.FirstOrDefault();
        }

        public virtual async Task<IdmUser> DeleteAsync(Guid applicationId, string username)
        {
            // With ignoreCache set, the lookup reads the database, so a cached entry cannot decide
            // which user is deleted. The name lookup also sees linked users, but deletion by id
            // only removes the application's own users, so a linked user's name leads to null.
            var user = await FindUserByUsernameAsync(applicationId, username, true);
            if (user == null)
            {
                return null;
            }
            return await DeleteAsync(applicationId, user.Id);
        }

        /// <summary>
        /// Deletes only the application's own users, with their role links, direct rights, external
        /// logins and application links; linked users of other applications and unknown ids are skipped.
        /// </summary>
        public virtual async Task<IEnumerable<IdmUser>> DeleteAsync(Guid applicationId, IEnumerable<Guid> userIds)
        {
            // The load is tracked so that RemoveRange can mark these entities as deleted, and the
            // ApplicationId test is what excludes linked users. Empty or unknown ids give an empty
            // list, so nothing is written and an empty result is returned.
            var users = await _dbContext.Users.Where(x => x.ApplicationId == applicationId && userIds.Contains(x.Id)).ToListAsync();
            // The ids are materialised in memory, and the queries below translate the Contains on
            // this list into database filters.
            var ids = users.Select(x => x.Id).ToList();
            // Rows in five link tables are staged for removal together with the users themselves,
            // and all of them commit in the single SaveChangesAsync below.
            _dbContext.UserMapRole.RemoveRange(_dbContext.UserMapRole.Where(x => ids.Contains(x.UserId)));
            _dbContext.RightMapUser.RemoveRange(_dbContext.RightMapUser.Where(x => ids.Contains(x.UserId)));
            _dbContext.AspNetUserLogins.RemoveRange(_dbContext.AspNetUserLogins.Where(x => ids.Contains(x.UserId)));
            _dbContext.UserApplications.RemoveRange(_dbContext.UserApplications.Where(x => ids.Contains(x.UserId)));
            _dbContext.UserManageApp.RemoveRange(_dbContext.UserManageApp.Where(x => ids.Contains(x.UserId)));
            _dbContext.Users.RemoveRange(users);
            await _dbContext.SaveChangesAsync();

            InvalidCache(applicationId, users.Select(x => x.Id));
            // The returned entities are no longer in the database, so they are useful only for
            // their values.
            return users;
        }

        public virtual void InvalidCache(Guid applicationId, Guid userId)
        {
            _cacheService.Remove(BuildCacheKey(applicationId, userId));
        }

        public virtual void InvalidCache(Guid applicationId, IEnumerable<Guid> userIds)
        {
            foreach (var userId in userIds)
            {
                InvalidCache(applicationId, userId);
            }
        }

        private string BuildCacheKey(Guid applicationId, Guid userId)
        {
            // For application a and user u, the key is "GALREVAN-users-" + a + "-" + u, with each
            // Guid in its default 36-character hyphenated form.
            return CachePrefix + applicationId.ToString() + "-" + userId.ToString();
        }

        /// <summary>
        /// The application's own users and the users linked to it from other applications.
        /// </summary>
        private IQueryable<IdmUser> UsersOf(Guid applicationId)
        {
            // Linked users are found through a correlated Any on UserApplications, so the whole
            // filter runs in the database.
            return _dbContext.Users.AsNoTracking().Where(x => x.ApplicationId == applicationId
                || _dbContext.UserApplications.Any(a => a.AppId == applicationId && a.UserId == x.Id));
        }

        /// <summary>
        /// Builds an expression that the database runs; each criterion left null is not applied.
        /// </summary>
        private Expression<Func<IdmUser, bool>> BuildQuery(UserQueryModel query)
        {
            // True is the neutral starting point, so with no criteria set, every user visible to
            // the application matches.
            Expression<Func<IdmUser, bool>> combinedQueries = PredicateBuilder.True<IdmUser>();
            if (query.Id.HasValue)
            {
                // The lambdas capture query itself, so its values are read when the database query
                // is built from the expression.
                combinedQueries = combinedQueries.And(s => s.Id == query.Id);
            }
            if (query.ListId?.Any() == true)
            {
                // When both Id and ListId are set, a user must satisfy both, because every
                // criterion is joined with And.
                combinedQueries = combinedQueries.And(s => query.ListId.Contains(s.Id));
            }
            if (query.Type.HasValue)
            {
                combinedQueries = combinedQueries.And(s => s.Type == query.Type);
            }
            if (query.ListType?.Any() == true)
            {
                // Users whose Type is null never pass this filter or the next one. When both lists
                // are given, a type must appear in both.
                combinedQueries = combinedQueries.And(s => s.Type != null && query.ListType.Contains(s.Type.Value));
            }
            if (query.UserTypes?.Any() == true)
            {
                combinedQueries = combinedQueries.And(s => s.Type != null && query.UserTypes.Contains(s.Type.Value));
            }
            if (query.IsActive.HasValue)
            {
                combinedQueries = combinedQueries.And(s => s.IsActive == query.IsActive);
            }
            if (query.RoleId.HasValue)
            {
                // The role test is a subquery on the role-mapping table, so it also runs in the
                // database.
                combinedQueries = combinedQueries.And(s => _dbContext.UserMapRole.Any(m => m.RoleId == query.RoleId && m.UserId == s.Id));
            }
            // IsNullOrEmpty lets a whitespace-only name through, and it is then applied as a
            // substring.
            if (!string.IsNullOrEmpty(query.UserName))
            {
                var userName = query.UserName.ToLower();
                // This is a substring match, so "an" matches "Joanna" in any case.
                combinedQueries = combinedQueries.And(s => s.UserName.ToLower().Contains(userName));
            }
            // A match in any one of user name, name or e-mail is enough, ignoring case.
            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                var text = query.FullTextSearch.ToLower();
                // This alternative of three fields is still joined with And to the other criteria.
                combinedQueries = combinedQueries.And(s => s.UserName.ToLower().Contains(text) ||
                                                           s.Name.ToLower().Contains(text) ||
                                                           s.Email.ToLower().Contains(text));
            }
            return combinedQueries;
        }
    }
}
