/*
 * Declares the role service for one application, working in RoleModel, RoleDetailModel, RightModel
 * and UserBaseModel rather than IdmRole entities. It covers lookups, listings and pages, ancestor
 * and descendant queries, the users and rights linked to roles, create, update and delete, and a
 * role-code availability check. Write operations take a RequestUser as the actor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{
    public interface IRoleService
    {
        /// <summary>
        /// Interface constants are reached as IRoleService.ErrorMessage_RoleCodeUsed, so callers
        /// and implementations share one string without needing an instance.
        /// </summary>
        public const string ErrorMessage_RoleCodeUsed = "RoleCodeUsed";

        Task<RoleModel> FindAsync(Guid applicationId, Guid roleId);
        Task<RoleModel> FindRoleAsync(Guid applicationId, string roleCode);
        Task<IEnumerable<RoleModel>> ListRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        Task<RoleDetailModel> GetRoleDetailAsync(Guid applicationId, Guid roleId);
        Task<IEnumerable<RoleModel>> ListAutoAssignmentRolesAsync(Guid applicationId);
        Task<IEnumerable<RoleModel>> ListAllAsync(Guid applicationId);
        Task<IEnumerable<RoleModel>> ListAllAsync(Guid applicationId, RoleQueryModel query);
        Task<Pagination<RoleModel>> GetPageAsync(Guid applicationId, RoleQueryModel query);
        Task<IEnumerable<RoleModel>> GetAncestors(Guid applicationId, Guid childRoleId);
        Task<IEnumerable<RoleModel>> GetDescendents(Guid applicationId, Guid parentRoleId);
        /// <summary>
        /// Users in a role can be requested by role id, by several role ids, or by role code. The
        /// active-only listing exists only in the role-code form.
        /// </summary>
        Task<IEnumerable<UserBaseModel>> ListUsersInRoleAsync(Guid applicationId, Guid roleId);
        Task<IEnumerable<UserBaseModel>> ListUsersInRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        /// <summary>
        /// Takes a RequestUser rather than a user id, so the user whose roles are listed comes from
        /// the actor object.
        /// </summary>
        Task<IEnumerable<RoleModel>> ListRolesOfAnUserAsync(Guid applicationId, RequestUser actor);
        Task<IEnumerable<RightModel>> ListRightsInRoleAsync(Guid applicationId, Guid roleId);
        Task<IEnumerable<RightModel>> ListRightsInRolesAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        Task<IEnumerable<UserBaseModel>> ListUsersInRoleAsync(Guid applicationId, string roleCode);
        Task<IEnumerable<UserBaseModel>> ListActiveUsersInRoleAsync(Guid applicationId, string roleCode);
        /// <summary>
        /// Returns a RoleDetailModel rather than a RoleModel, the same type GetRoleDetailAsync
        /// returns.
        /// </summary>
        Task<RoleDetailModel> UpdateRightsMapRoleAsync(Guid applicationId, Guid roleId, List<Guid> listRightIds, RequestUser actor);

        Task<RoleModel> CreateAsync(Guid applicationId, RoleCreateModel model, RequestUser actor);
        Task<IEnumerable<RoleModel>> CreateAsync(Guid applicationId, IEnumerable<RoleCreateModel> models, RequestUser actor);
        Task<RoleModel> UpdateAsync(Guid applicationId, RoleUpdateModel model, RequestUser actor);
        Task<RoleModel> DeleteAsync(Guid applicationId, Guid roleId, RequestUser actor);
        Task<IEnumerable<RoleModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> roleIds, RequestUser actor);

        /// <summary>
        /// roleId is nullable, so the check can be made with no role id at all.
        /// </summary>
        Task<bool> IsCodeAvailability(Guid applicationId, string code, Guid? roleId);
    }
}
