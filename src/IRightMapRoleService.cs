/*
 * Declares the service layer over role-right links, with the same read and write members as
 * IRightMapRoleRepository. On the add and update members the actor differs: they take a
 * RequestUser where the repository takes a Guid actorId. The delete overloads take no actor here
 * either, and their signatures match the repository's exactly. Like the repository, every member
 * is scoped by an applicationId.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IRightMapRoleService
    {
        #region Read
        Task<IEnumerable<IdmRightMapRole>> GetAllAsync(Guid applicationId);
        Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, Guid roleId);
        /// <summary>
        /// Multi-role overload; it returns one flat Guid sequence rather than a per-role grouping.
        /// </summary>
        Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        Task<IEnumerable<Guid>> GetRolesByRightsAsync(Guid applicationId, IEnumerable<Guid> rightIds);
        #endregion

        #region Write
        /// <summary>
        /// Accepts prepared IdmRightMapRole entities plus the requesting user, not bare ids.
        /// </summary>
        Task<IEnumerable<IdmRightMapRole>> UpdateRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, RequestUser actor);
        Task<IEnumerable<IdmRightMapRole>> AddRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, RequestUser actor);
        Task<IEnumerable<IdmRightMapRole>> AddRoleToRightAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId, RequestUser actor);
        Task<IEnumerable<IdmRightMapRole>> AddRightsToRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, RequestUser actor);
        /// <summary>
        /// Same inputs as AddRightsToRoleAsync apart from the name, so callers must pick the
        /// intended one explicitly.
        /// </summary>
        Task<IEnumerable<IdmRightMapRole>> UpdateRightsOfARoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, RequestUser actor);
        /// <summary>
        /// Deletes need no RequestUser, unlike the add and update members.
        /// </summary>
        Task<IdmRightMapRole> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, Guid rightId);
        Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> rightIds);
        Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId);
        /// <summary>
        /// Entity-based delete, taking IdmRightMapRole values instead of id pairs.
        /// </summary>
        Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles);
        #endregion
    }
}
