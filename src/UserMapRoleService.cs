/*
 * Keeps the links between users and roles inside one application, using the UserMapRole and Roles
 * sets of an EF Core context. Read methods filter links by application id plus a role or user id
 * and return the matching ids. Write methods stage adds and removals on the context and commit
 * them with SaveChangesAsync. Many then run injected interceptors, in ascending Order and only
 * after the commit has succeeded. Several writers treat zero written rows as a failure and throw a
 * plain Exception whose message is a short code.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Methods are virtual, so a derived service can override any single operation and still use
    /// the private interceptor helpers' behaviour through the base calls.
    /// </summary>
    public class UserMapRoleService : IUserMapRoleService
    {
        /// <summary>
        /// One context serves every method, so each write commits whatever else is tracked on it at
        /// the time of its SaveChangesAsync.
        /// </summary>
        private readonly UsersManagementDataContext _dbContext;
        /// <summary>
        /// Every registered after-saved interceptor runs after adds and replacements; an empty
        /// collection makes the notification step a no-op.
        /// </summary>
        private readonly IEnumerable<IUserRoleAfterSavedInterceptor> _userRoleAfterSavedInterceptor;
        /// <summary>
        /// Run only by the two bulk delete methods that work by role or user id, not by the Map
        /// region deletes.
        /// </summary>
        private readonly IEnumerable<IUserRoleAfterDeletedInterceptor> _userRoleAfterDeletedInterceptor;

        public UserMapRoleService(UsersManagementDataContext dbContext,
            IEnumerable<IUserRoleAfterSavedInterceptor> userRoleAfterSavedInterceptor,
            IEnumerable<IUserRoleAfterDeletedInterceptor> userRoleAfterDeletedInterceptor)
        {
            _dbContext = dbContext;
            _userRoleAfterSavedInterceptor = userRoleAfterSavedInterceptor;
            _userRoleAfterDeletedInterceptor = userRoleAfterDeletedInterceptor;
        }

        public virtual async Task<IEnumerable<IdmUserMapRole>> GetAllAsync(Guid applicationId)
        {
            return await _dbContext.UserMapRole.Where(s => s.ApplicationId == applicationId).ToListAsync();
        }

        public virtual async Task<IEnumerable<Guid>> GetUserIdsByRoleAsync(Guid applicationId, Guid roleId)
        {
            // The filter runs in the database; only the user id column is projected afterwards, in
            // memory, from the loaded rows.
            return (await _dbContext.UserMapRole.Where(s => s.RoleId == roleId && s.ApplicationId == applicationId).ToListAsync())
                .Select(x => x.UserId);
        }

        public virtual async Task<IEnumerable<Guid>> GetUsersByRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds)
        {
            // Contains over the role id sequence is translated into an IN filter; an empty
            // sequence matches nothing and yields an empty result.
            return (await _dbContext.UserMapRole.Where(x => roleIds.Contains(x.RoleId) && x.ApplicationId == applicationId)
                .ToListAsync())
                .Select(x => x.UserId);
        }

        public virtual async Task<IEnumerable<Guid>> AddUsersToRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            // Classify Users Need To Add
            var currentUserIds = await GetUserIdsByRoleAsync(applicationId, roleId);
            // Only ids not already linked are kept; for requested {A, B} with B already in the
            // role, only A is added and returned.
            var userIdsToAdd = userIds.Except(currentUserIds);

            // Created and modified fields get the same actor and local time, so a fresh link looks
            // unmodified.
            var listToAdd = userIdsToAdd.Select(x => new IdmUserMapRole()
            {
                UserId = x,
                RoleId = roleId,
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                LastModifiedByUserId = actor.UserId,
                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now,
            });

            _dbContext.UserMapRole.AddRange(listToAdd);

            // If every requested user is already in the role, nothing is staged, zero rows are
            // written and the call throws instead of returning an empty list.
            if (await _dbContext.SaveChangesAsync() == 0)
            {
                throw new Exception("UserRolesCannotBeAdded");
            }

            // The interceptors receive the full requested list, including users that were already
            // linked, not only the newly added ones.
            await InterceptAfterUserMapRoleSaved(applicationId, userIds, $"AddUsersToRole[roleId:{roleId}][userIds:{userIds}]", actor);

            return userIdsToAdd;
        }

        public virtual async Task<IEnumerable<Guid>> UpdateUsersOfARoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> userIds, RequestUser actor)
        {
            // Remove all old Users
            var exists = await _dbContext.UserMapRole.Where(s => s.ApplicationId == applicationId && s.RoleId == roleId).ToListAsync();
            // Removal and insertion are committed together by the single save below, so the role's
            // membership is replaced in one round trip.
            _dbContext.UserMapRole.RemoveRange(exists);

            // Add new users
            if (userIds.Any())
            {
                var listToAdd = userIds.Select(x => new IdmUserMapRole()
                {
                    UserId = x,
                    RoleId = roleId,
                    ApplicationId = applicationId,
                    CreatedByUserId = actor.UserId,
                    LastModifiedByUserId = actor.UserId,
                    CreatedOnDate = DateTime.Now,
                    LastModifiedOnDate = DateTime.Now,
                });

                _dbContext.UserMapRole.AddRange(listToAdd);
            }

            // No zero-row check here: replacing an empty membership with an empty list succeeds
            // quietly.
            await _dbContext.SaveChangesAsync();
            await InterceptAfterUserMapRoleSaved(applicationId, userIds, $"UpdateUsersOfARole[roleId:{roleId}][userIds:{userIds}]", actor);

            return userIds;
        }

        public virtual async Task<IEnumerable<Guid>> GetRolesByUserAsync(Guid applicationId, Guid userId)
        {
            return (await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId && x.UserId == userId)
                            .ToListAsync())
                            .Select(x => x.RoleId);
        }

        public virtual async Task<IEnumerable<Guid>> AddRolesToUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds,
            RequestUser actor)
        {
            // Classify Roles Need To Add
            var currentRoleIds = await GetRolesByUserAsync(applicationId, userId);
            // Same set-difference idea as adding users, but keyed by role: roles the user already
            // holds are skipped.
            var roleIdsToAdd = roleIds.Except(currentRoleIds);

            var listToAdd = roleIdsToAdd.Select(x => new IdmUserMapRole()
            {
                UserId = userId,
                RoleId = x,
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                LastModifiedByUserId = actor.UserId,
                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now,
            });

            _dbContext.UserMapRole.AddRange(listToAdd);

            // Requesting only roles the user already has writes nothing and therefore throws.
            if (await _dbContext.SaveChangesAsync() == 0)
            {
                throw new Exception("UserRolesCannotBeAdded");
            }

            await InterceptAfterUserMapRoleSaved(applicationId, new[] { userId }, $"AddRolesToUser[roleIds:{roleIds}][userId:{userId}]", actor);

            return roleIdsToAdd;
        }

        public virtual async Task<IEnumerable<Guid>> UpdateRolesOfAUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds,
            RequestUser actor)
        {
            // Remove all old User Roles
            var exists = await _dbContext.UserMapRole.Where(s => s.UserId == userId && s.ApplicationId == applicationId)
                .ToListAsync();
            // Every link of this user in the application is dropped, whatever role it points to,
            // before the new set is staged.
            _dbContext.UserMapRole.RemoveRange(exists);

            // Add new User Roles
            var listToAdd = roleIds.Select(x => new IdmUserMapRole()
            {
                UserId = userId,
                RoleId = x,
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                LastModifiedByUserId = actor.UserId,
                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now,
            });

            _dbContext.UserMapRole.AddRange(listToAdd);

            // Removed rows count toward the total, so this throws only when the user had no roles
            // and the new list is empty.
            if (await _dbContext.SaveChangesAsync() == 0)
            {
                throw new Exception("UserRolesCannotBeUpdated");
            }

            await InterceptAfterUserMapRoleSaved(applicationId, new[] { userId }, $"UpdateRolesOfAUser[roleIds:{roleIds}][userId:{userId}]", actor);

            return roleIds;
        }

        public virtual async Task<IEnumerable<string>> UpdateRolesOfAUserAsync(Guid applicationId, Guid userId, IEnumerable<string> roleCodes, RequestUser actor, bool createRoleIfNotExists = false)
        {
            // Role codes are matched only within this application; codes with no role are not an
            // error here.
            var existingRoles = await _dbContext.Roles
                .Where(r => roleCodes.Contains(r.Code) && r.ApplicationId == applicationId)
                .ToListAsync();

            // Compare role codes to find missing roles
            var existingRoleCodes = existingRoles.Select(r => r.Code).ToHashSet();
            // Order and duplicates of the input are kept, so a code listed twice and missing would
            // give two new roles.
            var missingRoleCodes = roleCodes.Where(c => !existingRoleCodes.Contains(c)).ToList();

            // If createRoleIfNotExists is true, create missing roles
            if (createRoleIfNotExists && missingRoleCodes.Any())
            {
                // A new role takes its code as its name and gets a freshly generated id.
                var newRoles = missingRoleCodes.Select(code =>
                {
                    var newRole = new IdmRole
                    {
                        Id = Guid.NewGuid(),
                        Name = code,
                        Code = code,
                        ApplicationId = applicationId,
                        CreatedByUserId = actor.UserId,
                        LastModifiedByUserId = actor.UserId,
                        CreatedOnDate = DateTime.Now,
                        LastModifiedOnDate = DateTime.Now,
                        IsDeleted = false,
                    };
                    return newRole;
                }).ToList();

                _dbContext.Roles.AddRange(newRoles);
                // Roles are committed in their own save, before the links that point to them, so
                // they persist even if the later link save throws.
                await _dbContext.SaveChangesAsync();
                // Merging the new roles means every requested code now maps to a role id for the
                // link step below.
                existingRoles.AddRange(newRoles); // Add the newly created roles to the list of existing roles
            }

            // Extract role IDs from the existing and newly created roles
            var roleIds = existingRoles.Select(r => r.Id);

            // Remove all old User Roles
            var exists = await _dbContext.UserMapRole.Where(s => s.UserId == userId && s.ApplicationId == applicationId)
                .ToListAsync();
            // As in the id-based overload, the user's whole role set is replaced, not merged.
            _dbContext.UserMapRole.RemoveRange(exists);

            // Add new User Roles
            var listToAdd = roleIds.Select(x => new IdmUserMapRole()
            {
                UserId = userId,
                RoleId = x,
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                LastModifiedByUserId = actor.UserId,
                CreatedOnDate = DateTime.Now,
                LastModifiedOnDate = DateTime.Now,
            });

            // Without createRoleIfNotExists, codes with no matching role are simply left out, so
            // the user ends up with fewer roles than codes given.
            _dbContext.UserMapRole.AddRange(listToAdd);

            if (await _dbContext.SaveChangesAsync() == 0)
            {
                throw new Exception("UserRolesCannotBeUpdated");
            }

            await InterceptAfterUserMapRoleSaved(applicationId, new[] { userId }, $"UpdateRolesOfAUser[roleCodes:{roleCodes}][userId:{userId}]", actor);

            // The input codes are returned as given, even those that were dropped because no role
            // matched them.
            return roleCodes;
        }

        /// <summary>
        /// Delete a list of roles which the user belongs to
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="roleIds"></param>
        /// <returns></returns>
        public virtual async Task<IEnumerable<Guid>> DeleteRolesOfUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds,
            RequestUser actor)
        {
            // Only links matching all three conditions are loaded; requested role ids the user
            // does not hold are ignored.
            var exists = await _dbContext.UserMapRole.Where(x =>
                x.UserId == userId && x.ApplicationId == applicationId && roleIds.Contains(x.RoleId)).ToListAsync();
            _dbContext.UserMapRole.RemoveRange(exists);

            // Asking to delete only roles the user does not hold removes nothing and throws.
            if (await _dbContext.SaveChangesAsync() == 0)
            {
                throw new Exception("UserRolesCannotBeDeleted");
            }

            await InterceptAfterUserMapRoleDeleted(applicationId, new[] { userId }, $"DeleteRolesOfUser[roleIds:{roleIds}][userId:{userId}]", actor);

            // The result comes from the loaded rows, so it lists the roles actually removed rather
            // than the requested ones.
            return exists.Select(x => x.RoleId);
        }

        public virtual async Task<IEnumerable<Guid>> DeleteUsersInRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> userIds,
            RequestUser actor)
        {
            // Mirror of the method above, keyed by one role and many users instead of one user and
            // many roles.
            var exists = await _dbContext.UserMapRole.Where(x =>
                x.ApplicationId == applicationId && x.RoleId == roleId && userIds.Contains(x.UserId)).ToListAsync();
            _dbContext.UserMapRole.RemoveRange(exists);

            if (await _dbContext.SaveChangesAsync() == 0)
            {
                throw new Exception("UserRolesCannotBeDeleted");
            }

            // The interceptors get the full requested user list, not just the users that were
            // actually unlinked.
            await InterceptAfterUserMapRoleDeleted(applicationId, userIds, $"DeleteRolesOfUser[roleId:{roleId}][userIds:{userIds}]", actor);

            // Returns the user ids that were actually unlinked.
            return exists.Select(x => x.UserId);
        }

        #region Map

        public virtual async Task<IEnumerable<IdmUserMapRole>> AddUserMapRoleAsync(
             Guid applicationId,
            IEnumerable<IdmUserMapRole> userMapRoles, RequestUser actor)
        {
            // Add new
            var existMap = (await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId).ToListAsync()).Where(x =>
                x.ApplicationId == applicationId
                && userMapRoles.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId))
                .ToList();

            // Input pairs already stored are skipped; for input {(R1,U1),(R1,U2)} with (R1,U1)
            // stored, only (R1,U2) is added.
            var listToAdd = userMapRoles.Where(x => !existMap.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId));

            // The caller's own entities are changed and attached to the context, so after the save
            // they carry the stored values.
            foreach (var userMapRole in listToAdd)
            {
                userMapRole.ApplicationId = applicationId;
                userMapRole.CreatedByUserId = actor.UserId;
                userMapRole.LastModifiedByUserId = actor.UserId;
                userMapRole.CreatedOnDate = DateTime.Now;
                userMapRole.LastModifiedOnDate = DateTime.Now;
                _dbContext.UserMapRole.Add(userMapRole);
            }

            // No zero-row check: input that is all duplicates saves nothing and still returns
            // normally.
            await _dbContext.SaveChangesAsync();

            // Only users of the newly added pairs are passed to the interceptors.
            await InterceptAfterUserMapRoleSaved(applicationId, listToAdd.Select(x => x.UserId), $"AddUserMapRole[userMapRoles:{userMapRoles}]", actor);

            return listToAdd;
        }

        public virtual async Task<IEnumerable<IdmUserMapRole>> UpdateUserMapRoleAsync(
             Guid applicationId,
             IEnumerable<IdmUserMapRole> userMapRoles, RequestUser actor)
        {

            // Only roles named in the input are in scope; links of other roles are left untouched.
            var allRoleIds = userMapRoles.Select(x => x.RoleId);

            // Remove Not exists
            var existMap = await _dbContext.UserMapRole.Where(x =>
                x.ApplicationId == applicationId
                && allRoleIds.Contains(x.RoleId))
                .ToListAsync();

            // For input {(R1,U1),(R1,U2)} and stored {(R1,U1),(R1,U3),(R2,U4)}, only (R1,U3) is
            // removed, because R2 is not in the input.
            var listToRemove = existMap.Where(x => !userMapRoles.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId));
            _dbContext.UserMapRole.RemoveRange(listToRemove);

            // Add new
            existMap = existMap.Where(x => x.ApplicationId == applicationId
                                           && userMapRoles.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId)).ToList();

            var listToAdd = userMapRoles.Where(x => !existMap.Any(e => e.RoleId == x.RoleId && e.UserId == x.UserId));

            foreach (var userMapRole in listToAdd)
            {
                userMapRole.ApplicationId = applicationId;
                userMapRole.CreatedByUserId = actor.UserId;
                userMapRole.LastModifiedByUserId = actor.UserId;
                userMapRole.CreatedOnDate = DateTime.Now;
                userMapRole.LastModifiedOnDate = DateTime.Now;
                _dbContext.UserMapRole.Add(userMapRole);
            }

            // Removals and additions commit together here, and no interceptors run for this
            // method.
            await _dbContext.SaveChangesAsync();
            return listToAdd;
        }

        public virtual async Task<IdmUserMapRole> DeleteUserMapRoleAsync(Guid applicationId, Guid roleId, Guid userId,
            RequestUser actor)
        {
            var userMapRole = await _dbContext.UserMapRole.Where(x =>
                x.ApplicationId == applicationId && x.RoleId == roleId && x.UserId == userId).FirstOrDefaultAsync();
            // A missing link is reported as an exception rather than a null result.
            if (userMapRole == null)
            {
                throw new Exception("UserRolesCannotBeDeleted");
            }

            _dbContext.UserMapRole.Remove(userMapRole);

            // A single-link delete notifies no interceptors.
            await _dbContext.SaveChangesAsync();

            return userMapRole;
        }

        public virtual async Task<IEnumerable<IdmUserMapRole>> DeleteUserMapRoleAsync(Guid applicationId,
            IEnumerable<IdmUserMapRole> userMapRoles, RequestUser actor)
        {
            // The pair filter runs in memory over the application's links; pairs with no stored
            // link are ignored.
            var listToRemove = (await _dbContext.UserMapRole.Where(x => x.ApplicationId == applicationId).ToListAsync()).Where(x => userMapRoles.Any(e => e.UserId == x.UserId && e.RoleId == x.RoleId)).ToList();

            // Unlike the id-based deletes, nothing is thrown when no pair matched, and no
            // interceptors run.
            _dbContext.UserMapRole.RemoveRange(listToRemove);

            await _dbContext.SaveChangesAsync();

            return listToRemove;
        }

        #endregion

        private async Task InterceptAfterUserMapRoleSaved(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor)
        {
            // OrderBy is stable, so interceptors with equal Order run in their injected order;
            // each is awaited before the next starts.
            foreach (var intercept in _userRoleAfterSavedInterceptor.OrderBy(x => x.Order))
            {
                // The data is already committed, so an exception here stops later interceptors and
                // reaches the caller without rolling back the save.
                await intercept.Intercept(applicationId, userIds, message, actor);
            }
        }

        private async Task InterceptAfterUserMapRoleDeleted(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor)
        {
            // Same sequential, ordered run as the saved hook, with the same already-committed
            // behaviour if one throws.
            foreach (var intercept in _userRoleAfterDeletedInterceptor.OrderBy(x => x.Order))
            {
                await intercept.Intercept(applicationId, userIds, message, actor);
            }
        }
    }
}
