/*
 * Declares the right service, which hands out RightModel values where IRightRepository returns
 * IdmRight entities. It adds lookups that cross the role mapping: rights by role codes or by a
 * RequestUser, and roles as RoleModel by right ids or right codes. Save takes a RequestUser actor
 * while delete takes a Guid actorId. Every member is scoped by applicationId.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Models.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IRightService
    {
        #region Find
        Task<RightModel> FindAsync(Guid applicationId, Guid rightId);
        Task<RightModel> FindByCodeAsync(Guid applicationId, string rightCode);
        #endregion

        #region List rights
        Task<IEnumerable<RightModel>> ListAsync(Guid applicationId, IEnumerable<Guid> rightIds);
        Task<IEnumerable<RightModel>> ListAllAsync(Guid applicationId);
        /// <summary>
        /// Takes a RightQueryModel but returns a plain sequence, unlike GetPageAsync, which wraps
        /// results in Pagination.
        /// </summary>
        Task<IEnumerable<RightModel>> ListAllAsync(Guid applicationId, RightQueryModel query);
        #endregion

        #region Get page of right and list of roles of right 
        Task<Pagination<RightModel>> GetPageAsync(Guid applicationId, RightQueryModel query);
        /// <summary>
        /// Keyed by role codes, not role ids.
        /// </summary>
        Task<IEnumerable<RightModel>> ListRightsByListRoleCodeAsync(Guid applicationId, IEnumerable<string> roleCodes);
        #endregion

        /// <summary>
        /// Takes the RequestUser itself rather than a user id.
        /// </summary>
        Task<IEnumerable<RightModel>> ListRightsOfAnUserAsync(Guid applicationId, RequestUser user);

        Task<IEnumerable<RoleModel>> ListRolesByRightsAsync(Guid applicationId, IEnumerable<Guid> rightIds);
        /// <summary>
        /// Overload keyed by right codes instead of ids, returning the same RoleModel sequence.
        /// </summary>
        Task<IEnumerable<RoleModel>> ListRolesByRightsAsync(Guid applicationId, IEnumerable<string> rightCodes);

        #region Save & Delete
        Task<RightModel> SaveAsync(Guid applicationId, RightModel right, RequestUser actor);
        Task<IEnumerable<RightModel>> SaveAsync(Guid applicationId, IEnumerable<RightModel> rights, RequestUser actor);
        /// <summary>
        /// Deletes use a Guid actorId, while saves take a RequestUser.
        /// </summary>
        Task<RightModel> DeleteAsync(Guid applicationId, Guid rightId, Guid actorId);
        Task<IEnumerable<RightModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> rightIds, Guid actorId);
        #endregion

        /// <summary>
        /// Answers with a bool for one code within one application, with a nullable id passed
        /// alongside it.
        /// </summary>
        Task<bool> IsCodeAvailable(Guid applicationId, string code, Guid? id);
    }
}
