/*
 * Declares the contract for reading and changing links between users and roles, always scoped by
 * an application id. Lookups return either whole IdmUserMapRole entities or bare Guid lists. Bulk
 * changes keyed by one role or one user take the acting RequestUser, while the entity-based add
 * and update take only a nullable actor id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business {
    public interface IUserMapRoleRepository {
        /// <summary>
        /// Returns whole link entities for the application, unlike the lookups below, which return
        /// ids only.
        /// </summary>
        Task<IEnumerable<IdmUserMapRole>> GetAllAsync (Guid applicationId);

        Task<IEnumerable<Guid>> GetRolesByUserAsync (Guid applicationId, Guid userId);

        /// <summary>
        /// Adds the given users to one role; the returned Guids come back as a sequence, not as
        /// link entities.
        /// </summary>
        Task<IEnumerable<Guid>> AddUsersToRoleAsync (Guid applicationId, Guid roleId,
            IEnumerable<Guid> userIds, RequestUser actor);

        Task<IEnumerable<Guid>> UpdateUsersOfARoleAsync (Guid applicationId, Guid roleId,
            IEnumerable<Guid> userIds, RequestUser actor);

        /// <summary>
        /// Mirror of AddUsersToRoleAsync, keyed by one user and a set of roles.
        /// </summary>
        Task<IEnumerable<Guid>> AddRolesToUserAsync (Guid applicationId, Guid userId,
            IEnumerable<Guid> roleIds, RequestUser actor);

        Task<IEnumerable<Guid>> UpdateRolesOfAUserAsync (Guid applicationId, Guid userId,
            IEnumerable<Guid> roleIds, RequestUser actor);

        Task<IEnumerable<Guid>> DeleteRolesOfUserAsync (Guid applicationId, Guid userId,
            IEnumerable<Guid> roleIds, RequestUser actor);

        Task<IEnumerable<Guid>> DeleteUsersInRoleAsync (Guid applicationId, Guid roleId,
            IEnumerable<Guid> listUserIds, RequestUser actor);

        Task<IEnumerable<Guid>> GetUsersByRoleAsync(Guid applicationId, Guid roleId);

        /// <summary>
        /// Takes several role ids in one call, where GetUsersByRoleAsync takes one.
        /// </summary>
        Task<IEnumerable<Guid>> GetUsersByRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds);

        /// <summary>
        /// The actor here is a nullable id rather than a RequestUser, so a caller with no known
        /// actor can pass null.
        /// </summary>
        Task<IEnumerable<IdmUserMapRole>> AddUserMapRoleAsync (
            Guid applicationId,
            IEnumerable<IdmUserMapRole> userMapRoles, Guid? actorId);

        Task<IEnumerable<IdmUserMapRole>> UpdateUserMapRoleAsync(
            Guid applicationId,
            IEnumerable<IdmUserMapRole> userMapRoles, Guid? actorId);


        /// <summary>
        /// Removes the single link of this role and user; throws when there is none.
        /// </summary>
        Task<IdmUserMapRole> DeleteUserMapRoleAsync (
            Guid applicationId, Guid roleId,Guid userId);

        /// <summary>
        /// Overload of the single delete above; it takes link entities and returns a sequence
        /// instead of one link.
        /// </summary>
        Task<IEnumerable<IdmUserMapRole>> DeleteUserMapRoleAsync (Guid applicationId,
            IEnumerable<IdmUserMapRole> userMapRoles);
    }
}
