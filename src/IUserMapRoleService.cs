/*
 * Declares the service for user-to-role links, stored as IdmUserMapRole records, within one
 * application. Links can be added, updated or removed from the role side, as a set of users, or
 * from the user side, as a set of roles. This is done by role ids or, in one overload, by role
 * codes, or directly with link records. Every write takes a RequestUser actor and returns ids,
 * codes or link records.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business
{
    public interface IUserMapRoleService
    {
        Task<IEnumerable<IdmUserMapRole>> GetAllAsync(Guid applicationId);

        Task<IEnumerable<Guid>> GetRolesByUserAsync(Guid applicationId, Guid userId);

        Task<IEnumerable<Guid>> AddUsersToRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> userIds, RequestUser actor);

        Task<IEnumerable<Guid>> UpdateUsersOfARoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> userIds, RequestUser actor);

        Task<IEnumerable<Guid>> AddRolesToUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor);

        Task<IEnumerable<Guid>> UpdateRolesOfAUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor);

        /// <summary>
        /// Works with role codes rather than ids and returns strings. createRoleIfNotExists
        /// defaults to false, so callers must pass true explicitly to enable it.
        /// </summary>
        Task<IEnumerable<string>> UpdateRolesOfAUserAsync(Guid applicationId, Guid userId, IEnumerable<string> roleCodes, RequestUser actor, bool createRoleIfNotExists = false);

        Task<IEnumerable<Guid>> DeleteRolesOfUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> roleIds, RequestUser actor);

        Task<IEnumerable<Guid>> DeleteUsersInRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listUserIds, RequestUser actor);

        /// <summary>
        /// One role id here versus several in GetUsersByRolesAsync; both return user ids as Guids
        /// rather than user records.
        /// </summary>
        Task<IEnumerable<Guid>> GetUserIdsByRoleAsync(Guid applicationId, Guid roleId);

        Task<IEnumerable<Guid>> GetUsersByRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds);

        /// <summary>
        /// Takes IdmUserMapRole entities directly, for callers that already hold link records
        /// rather than separate role and user ids.
        /// </summary>
        Task<IEnumerable<IdmUserMapRole>> AddUserMapRoleAsync(Guid applicationId, IEnumerable<IdmUserMapRole> userMapRoles, RequestUser actor);

        Task<IEnumerable<IdmUserMapRole>> UpdateUserMapRoleAsync(Guid applicationId, IEnumerable<IdmUserMapRole> userMapRoles, RequestUser actor);

        /// <summary>
        /// Removes the single link of this role and user; throws when there is none.
        /// </summary>
        Task<IdmUserMapRole> DeleteUserMapRoleAsync(Guid applicationId, Guid roleId, Guid userId, RequestUser actor);

        /// <summary>
        /// Batch counterpart that takes IdmUserMapRole records instead of a role id and user id
        /// pair, and returns a sequence.
        /// </summary>
        Task<IEnumerable<IdmUserMapRole>> DeleteUserMapRoleAsync(Guid applicationId, IEnumerable<IdmUserMapRole> userMapRoles, RequestUser actor);
    }
}
