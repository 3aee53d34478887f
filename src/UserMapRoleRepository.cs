/*
 * Reads and changes the user-to-role links stored in the UserMapRole set of the injected data
 * context, each query scoped to one application id. Single-side methods (users of a role, roles of
 * a user) read or rewrite links for one fixed id, while the IdmUserMapRole-based methods match on
 * (RoleId, UserId) pairs. Add methods read existing links first and insert only the difference.
 * Update methods delete and then insert, and every write method commits through its own
 * SaveChangesAsync call, so one method's changes go in a single save.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public class UserMapRoleRepository : IUserMapRoleRepository
    {
         /// <summary>
         /// Shared by every method, so entities tracked by one call stay tracked in this context
         /// for later calls on the same instance.
         /// </summary>
         private readonly UsersManagementDataContext _dbContext;

        public UserMapRoleRepository(UsersManagementDataContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Get All UserRoles
        /// </summary>

        public virtual async Task<IEnumerable<IdmUserMapRole>> GetAllAsync(Guid applicationId)
        {
            // Filters in the database and materializes the whole matching set as a list.
            return await _dbContext.UserMapRole.Where(s => s.ApplicationId == applicationId).ToListAsync();
        }

        /// <summary>
        /// Get Users By Role
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> GetUsersByRoleAsync(Guid applicationId, Guid roleId)
        {
            // The filter runs in the database; only the projection to UserId happens in memory on
            // the fetched rows.
            return (await _dbContext.UserMapRole.Where(s => s.RoleId == roleId && s.ApplicationId == applicationId).ToListAsync()).Select(x => x.UserId);
        }

        /// <summary>
        /// Get Users By Roles
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> GetUsersByRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds)
        {
            // Entity Framework translates roleIds.Contains into an IN list, so an empty roleIds
            // yields no rows and an empty result.
            return (await _dbContext.UserMapRole.Where(x => roleIds.Contains(x.RoleId) && x.ApplicationId == applicationId).ToListAsync()).Select(x => x.UserId);
        }

        /// <summary>
        /// Add Users to Role
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> AddUsersToRoleAsync(Guid applicationId,Guid roleId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            // Reuses the read method so only users not yet linked to this role in this application
            // are inserted.
            IEnumerable<Guid> existing = await GetUsersByRoleAsync(applicationId, roleId);
            // Except also drops duplicates in the input: userIds {A, B, B} with existing {A} gives
            // {B}.
            IEnumerable<Guid> userIdsToAdd = userIds.Except(existing);
            IEnumerable<IdmUserMapRole> newRoleData = userIdsToAdd.Select(x => new IdmUserMapRole 
            { 
                UserId = x,
                RoleId = roleId,
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                LastModifiedByUserId = actor.UserId,
                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now
            });
            _dbContext.UserMapRole.AddRange(newRoleData);
            int result = await _dbContext.SaveChangesAsync();
            // When every requested user is already linked, or userIds is empty, nothing is saved
            // and this throws rather than returning an empty list.
            if (result == 0)
            {
                throw (new Exception("UserRolesCannotBeAdded"));
            }
            // Lazy sequence, but it re-runs over the same fixed input and existing ids, so the
            // caller sees exactly the ids inserted.
            return userIdsToAdd;
        }

        /// <summary>
        /// Update All Users of a Role
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> UpdateUsersOfARoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            // Full replace for one role: every current link of the role is staged for deletion
            // before the new set is staged for insertion.
            List<IdmUserMapRole> existing = await _dbContext.UserMapRole.Where(s => s.ApplicationId == applicationId && s.RoleId == roleId).ToListAsync();
            _dbContext.UserMapRole.RemoveRange(existing);

            // An empty userIds leaves the role with no users after the save.
            if (userIds.Any())
            {
                var newRoles = userIds.Select(x => new IdmUserMapRole
                {
                    UserId = x,
                    RoleId = roleId,
                    ApplicationId = applicationId,
                    CreatedByUserId = actor.UserId,
                    LastModifiedByUserId = actor.UserId,
                    CreatedOnDate = DateTime.Now,
                    LastModifiedOnDate = DateTime.Now
                });
                _dbContext.UserMapRole.AddRange(newRoles);
            }

            // No row-count check here, so clearing a role that had no users succeeds silently.
            await _dbContext.SaveChangesAsync();
            // Returns the input as given, not what was stored.
            return userIds;
        }

        /// <summary>
        /// Get Roles By User
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> GetRolesByUserAsync(Guid applicationId, Guid userId)
        {
            return (await _dbContext.UserMapRole.Where(x => x.ApplicationId== applicationId && x.UserId == userId).ToListAsync()).Select(x => x.RoleId);
        }

        /// <summary>
        /// Add Roles to User
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> AddRolesToUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor)
        {
            // Mirror of AddUsersToRoleAsync with the roles of one user as the existing set.
            IEnumerable<Guid> existing = await GetRolesByUserAsync(applicationId, userId);
            IEnumerable<Guid> roleIdsToAdd = roleIds.Except(existing);
            IEnumerable<IdmUserMapRole> newUserMapRole = roleIdsToAdd.Select(x => new IdmUserMapRole 
            { 
                UserId = userId,
                RoleId = x,
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                LastModifiedByUserId = actor.UserId,
                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now
            });
            _dbContext.UserMapRole.AddRange(newUserMapRole);
            int result = await _dbContext.SaveChangesAsync();
            if (result == 0)
            {
                // Thrown also when every requested role is already held by the user.
                throw (new Exception("UserRolesCannotBeAdded"));
            }
            return roleIdsToAdd;
        }

        /// <summary>
        /// Update All Roles of an User
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> UpdateRolesOfAUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor)
        {
            // Full replace for one user within the application: all of the user's current roles
            // are staged for removal first.
            List<IdmUserMapRole> existing = await _dbContext.UserMapRole.Where(s => s.UserId == userId && s.ApplicationId == applicationId).ToListAsync();
            _dbContext.UserMapRole.RemoveRange(existing);

            var newRoles = roleIds.Select(x => new IdmUserMapRole
            {
                UserId = userId,
                RoleId = x,
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                LastModifiedByUserId = actor.UserId,
                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now
            });
            _dbContext.UserMapRole.AddRange(newRoles);

            // Deletions and insertions both count, so this throws only when the user had no roles
            // and roleIds is empty.
            int result = await _dbContext.SaveChangesAsync();
            if (result == 0)
            {
                throw (new Exception("UserRolesCannotBeUpdated"));
            }
            return roleIds;
        }

        /// <summary>
        /// Delete a Roles of a User
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> DeleteRolesOfUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor)
        {
            // Only links that actually exist are fetched, so unknown role ids are ignored.
            List<IdmUserMapRole> exists = await _dbContext.UserMapRole.Where(x => x.UserId == userId && x.ApplicationId == applicationId && roleIds.Contains(x.RoleId)).ToListAsync();
            _dbContext.UserMapRole.RemoveRange(exists);
            int result = await _dbContext.SaveChangesAsync();

            // Throws when none of the requested roles was linked to the user.
            if (result == 0)
            {
                throw (new Exception("UserRolesCannotBeDeleted"));
            }
            // Reports the role ids really removed, which can be fewer than roleIds.
            return exists.Select(x => x.RoleId);
        }

        /// <summary>
        /// Delete Users in Role
        /// </summary>
        public virtual async Task<IEnumerable<Guid>> DeleteUsersInRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listUserIds, RequestUser actor)
        {
            // Same pattern as DeleteRolesOfUserAsync with the role fixed and the user ids varying.
            List<IdmUserMapRole> exists = await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId && x.RoleId == roleId && listUserIds.Contains(x.UserId)).ToListAsync();
            _dbContext.UserMapRole.RemoveRange(exists);
            int result = await _dbContext.SaveChangesAsync();

            if (result == 0)
            {
                throw (new Exception("UserRolesCannotBeDeleted"));
            }
            // Reports only the user ids whose link was found and removed.
            return exists.Select(x => x.UserId);
        }

        /// <summary>
        /// Add User Map Role
        /// </summary>
        public virtual async Task<IEnumerable<IdmUserMapRole>> AddUserMapRoleAsync(Guid applicationId, IEnumerable<IdmUserMapRole> userMapRoles, Guid? actorId)
        {
            // Matches on the (RoleId, UserId) pair, not on either id alone, to find pairs already
            // stored; the pair filter runs in memory over the application's links.
            var existMap = (await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId).ToListAsync()).Where(x => userMapRoles.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId)).ToList();
            //Add
            var listToAdd = userMapRoles.Where(x => !existMap.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId));
            // The input entities themselves are stamped with application, actor and times and then
            // added to the context, so the caller's objects are changed and become tracked.
            foreach (var item in listToAdd)
            {
                item.ApplicationId = applicationId;
                item.CreatedByUserId = actorId;
                item.LastModifiedByUserId = actorId;
                item.CreatedOnDate = DateTime.Now;
                item.LastModifiedOnDate = DateTime.Now;

                _dbContext.UserMapRole.Add(item);
            }           
            // No row-count check: if every pair already exists, nothing is added and an empty
            // sequence is returned.
            await _dbContext.SaveChangesAsync();
            return listToAdd;
        }

        /// <summary>
        /// Update User Map Role
        /// </summary>
        public virtual async Task<IEnumerable<IdmUserMapRole>> UpdateUserMapRoleAsync(Guid applicationId, IEnumerable<IdmUserMapRole> userMapRoles, Guid? actorId)
        {
            // Reconciliation is limited to the roles named in the input; links of other roles in
            // the application stay untouched.
            var allRoleIds = userMapRoles.Select(x => x.RoleId);
            // Example: input {(R1,U1),(R1,U2)}, stored {(R1,U1),(R1,U3),(R2,U3)}; existAll holds
            // the two R1 rows.
            var existAll = await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId && allRoleIds.Contains(x.RoleId)).ToListAsync();
            //Remove
            var listToRemove = existAll.Where(x => !userMapRoles.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId));
            // Continuing the example, (R1,U3) is removed because no input pair matches it.
            _dbContext.UserMapRole.RemoveRange(listToRemove);
            //Add
            var existMap = existAll.Where(x => x.ApplicationId == applicationId && userMapRoles.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId));
            // Continuing the example, (R1,U2) is the only pair added; (R1,U1) is kept and (R2,U3)
            // is never looked at.
            var listToAdd = userMapRoles.Where(x => !existMap.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId));
            foreach (var item in listToAdd)
            {
                item.ApplicationId = applicationId;
                item.CreatedByUserId = actorId;
                item.LastModifiedByUserId = actorId;
                item.CreatedOnDate = DateTime.Now;
                item.LastModifiedOnDate = DateTime.Now;

                _dbContext.UserMapRole.Add(item);
            }
            // Removals and additions are committed together in this one save.
            await _dbContext.SaveChangesAsync();
            return listToAdd;
        }

        /// <summary>
        /// Delete User Map Role
        /// </summary>
        public virtual async Task<IdmUserMapRole> DeleteUserMapRoleAsync(Guid applicationId, Guid roleId, Guid userId)
        {
            // Looks up the exact (application, role, user) link; at most one row is used.
            var userMapRole = await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId && x.RoleId == roleId && x.UserId == userId).FirstOrDefaultAsync();
            if (userMapRole == null)
            {
                // A missing link throws before any change is staged.
                throw (new Exception("UserRolesCannotBeDeleted"));
            }
            _dbContext.UserMapRole.Remove(userMapRole);
            await _dbContext.SaveChangesAsync();
            // The returned entity has been removed from the database but keeps its values.
            return userMapRole;
        }

        /// <summary>
        /// Delete User Map Role
        /// </summary>
        public virtual async Task<IEnumerable<IdmUserMapRole>> DeleteUserMapRoleAsync(Guid applicationId, IEnumerable<IdmUserMapRole> userMapRoles)
        {
            // Deletes by (UserId, RoleId) pair, matched in memory over the application's links;
            // input pairs with no stored row are skipped without error.
            var listToRemove = (await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId).ToListAsync()).Where(x => userMapRoles.Any(e => e.UserId == x.UserId && e.RoleId == x.RoleId)).ToList();
            // Pairs with no stored row are skipped, and an empty match still calls save without
            // error.
            _dbContext.UserMapRole.RemoveRange(listToRemove);
            await _dbContext.SaveChangesAsync();
            // Returns the stored rows that were removed, not the input objects.
            return listToRemove;
        }
    }
}
