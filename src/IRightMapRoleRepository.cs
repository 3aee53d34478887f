/*
 * Declares persistence operations on IdmRightMapRole links, each scoped by an applicationId. Reads
 * return either the whole link set or bare Guid sequences, projecting roles to rights or rights to
 * roles. Add and update methods take a plain Guid actorId. The delete overloads take no actor.
 * Every write returns IdmRightMapRole results.
 */
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IRightMapRoleRepository
    {
        #region Read

        Task<IEnumerable<IdmRightMapRole>> GetAllAsync(Guid applicationId);

        Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, Guid roleId);
        /// <summary>
        /// Overload for several roles; it returns one flat Guid sequence, so the result cannot show
        /// which role each right came from.
        /// </summary>
        Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        Task<IEnumerable<Guid>> GetRolesByRightsAsync(Guid applicationId, IEnumerable<Guid> rightIds);
        #endregion

        #region Write
        /// <summary>
        /// Takes prepared IdmRightMapRole entities rather than ids.
        /// </summary>
        Task<IEnumerable<IdmRightMapRole>> UpdateRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, Guid actorId);

        Task<IEnumerable<IdmRightMapRole>> AddRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, Guid actorId);
        Task<IEnumerable<IdmRightMapRole>> AddRoleToRightAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId, Guid actorId);
        Task<IEnumerable<IdmRightMapRole>> AddRightsToRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, Guid actorId);
        /// <summary>
        /// Has the same parameters as AddRightsToRoleAsync, so only the name tells callers which of
        /// the two they are invoking.
        /// </summary>
        Task<IEnumerable<IdmRightMapRole>> UpdateRightsOfARoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, Guid actorId);
        /// <summary>
        /// The single-pair delete returns one IdmRightMapRole, and the other delete overloads
        /// return sequences.
        /// </summary>
        Task<IdmRightMapRole> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, Guid rightId);
        Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> rightIds);
        Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId);
        /// <summary>
        /// Deletes by whole entities rather than by id pairs.
        /// </summary>
        Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles);
        #endregion
    }
}
