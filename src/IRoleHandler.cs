/*
 * Declares role operations for API callers. Create and update take dedicated models plus an
 * applicationId and a nullable actorId. Delete and find take ids alone. Several get variants
 * return Response. Three members are marked Obsolete, point callers to IRoleService and return
 * RoleModel values directly rather than a Response.
 */
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Identity.Models.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IRoleHandler
    {

        /// <summary>
        /// Obsolete is applied without its error flag, so existing callers still compile but get a
        /// warning.
        /// </summary>
        [Obsolete("This method is obsoleted. Use IRoleService.GetRoleAsync instead.")]
        Task<RoleModel> GetRoleAsync(Guid applicationId, System.Guid roleId);

        [Obsolete("This method is obsoleted. Use IRoleService.GetAutoAssignmentRolesAsync instead.")]
        Task<IList<RoleModel>> GetAutoAssignmentRolesAsync(Guid applicationId);

        [Obsolete("This method is obsoleted. Use IRoleService.GetRolesAsync instead.")]
        Task<IList<RoleModel>> GetRolesAsync(Guid applicationId);

        Task<Response> CreateAsync(RoleCreateModel model, Guid applicationId, Guid? actorId);
        Task<Response> UpdateAsync(Guid id, RoleUpdateModel model, Guid applicationId, Guid? actorId);
        /// <summary>
        /// Delete, bulk delete and find take only role ids, with no applicationId.
        /// </summary>
        Task<Response> DeleteAsync(Guid id);
        Task<Response> DeleteRangeAsync(List<Guid> listId);
        Task<Response> FindAsync(Guid id);

        #region Role get methods

        Task<Response> GetDetail(Guid id, Guid applicationId);
        /// <summary>
        /// Takes only a RoleQueryModel, with no separate applicationId argument.
        /// </summary>
        Task<Response> GetPageAsync(RoleQueryModel query);
        Task<Response> GetAllAsync(RoleQueryModel query);
        Task<Response> GetAllAsync();
        /// <summary>
        /// Synchronous member alongside the parameterless GetAllAsync, returning a Response
        /// directly.
        /// </summary>
        Response GetAll();

        #endregion
    }
}
