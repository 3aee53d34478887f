/*
 * Declares the role operations of the identity business layer. Each operation takes an application
 * id as its first argument, so every lookup and write is scoped to one application. The operations
 * cover lookups by id, code or id set, listing and paging with a query model, and walks up and
 * down the role hierarchy. They also cover the users and rights tied to a role, plus create,
 * update and delete. The writes that create, update or remap a role also take the acting user's
 * id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    public interface IRoleService
    {
        Task<RoleModel> GetAsync(Guid applicationId, Guid roleId);
        Task<IList<RoleModel>> GetListRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        Task<RoleModel> GetRoleAsync(Guid applicationId, string roleCode);
        Task<RoleDetailModel> GetRoleDetailAsync(Guid applicationId, Guid roleId);
        Task<IList<RoleModel>> GetAutoAssignmentRolesAsync(Guid applicationId);
        Task<IList<RoleModel>> GetAllAsync(Guid applicationId);
        /// <summary>
        /// Overloads the unfiltered listing above with a query model, while paging with the same
        /// model goes through GetPageAsync.
        /// </summary>
        Task<IList<RoleModel>> GetAllAsync(Guid applicationId, RoleQueryModel query);
        Task<Pagination<RoleModel>> GetPageAsync(Guid applicationId, RoleQueryModel query);
        Task<IList<RoleModel>> GetAncestors(Guid applicationId, Guid childRoleId);
        Task<IList<RoleModel>> GetDescendents(Guid applicationId, Guid parentRoleId);
        Task<IList<BaseUserModel>> GetUsersInRoleAsync(Guid applicationId, Guid roleId);
        Task<IList<RoleModel>> GetRolesOfAnUserAsync(Guid applicationId, RequestUser user);
        Task<IList<RightModel>> GetRightsInRoleAsync(Guid applicationId, Guid roleId);
        Task<IList<BaseUserModel>> GetUsersInRoleAsync(Guid applicationId, string roleCode);
        /// <summary>
        /// Unlike the create and update writes, the actor id here is nullable.
        /// </summary>
        Task<RoleDetailModel> UpdateRightsMapRoleAsync(Guid applicationId, Guid roleId, List<Guid> listRightIds, Guid? actorId);
        Task<RoleModel> CreateAsync(Guid applicationId, RoleCreateModel model, Guid actorId);
        Task<RoleModel> UpdateAsync(Guid applicationId, RoleUpdateModel model, Guid actorId);
        Task<RoleModel> DeleteAsync(Guid applicationId, Guid roleId);
        Task<IList<RoleModel>> DeleteAsync(Guid applicationId, IList<Guid> roleIds);
    }
}
