/*
 * Declares role-to-right mapping operations that each return a Response asynchronously, always
 * scoped by an applicationId. Add and delete come in three shapes: one role and one right, one
 * role with a list of rights, or a list of roles with one right. The add methods also take
 * nullable appId and actorId values beside applicationId, while the deletes take no actor.
 */
using GALREVAN.Framework.ApiUtils.Responses;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IRightMapRoleHandler
    {
        Task<Response> DeleteRightMapRoleAsync(System.Guid roleId, Guid rightId, Guid applicationId);
        Task<Response> DeleteRightMapRoleAsync(Guid roleId, List<Guid> listRightId, Guid applicationId);
        Task<Response> DeleteRightMapRoleAsync(List<Guid> listRoleId, Guid rightId, Guid applicationId);
        Task<Response> AddRightMapRoleAsync(Guid roleId, Guid rightId, Guid applicationId, Guid? appId, Guid? actorId);
        Task<Response> AddRightsMapRoleAsync(Guid roleId, List<Guid> listRightId, Guid applicationId, Guid? appId, Guid? actorId);
        /// <summary>
        /// Takes a nullable actorId but no appId, unlike the add methods.
        /// </summary>
        Task<Response> UpdateRightsMapRoleAsync(Guid roleId, List<Guid> listRightIds, Guid applicationId, Guid? actorId);
        Task<Response> AddRightMapRoleAsync(List<Guid> listRoleId , Guid rightId, Guid applicationId, Guid? appId, Guid? actorId);
        Task<Response> GetRightMapRoleAsync(Guid roleId, Guid applicationId);
        /// <summary>
        /// The two bulk reads take role ids or role codes as alternative keys, each scoped to one
        /// application.
        /// </summary>
        Task<Response> GetRightMapRolesAsync(IEnumerable<Guid> roleIds, Guid applicationId);
        Task<Response> GetRightMapRolesByCodeAsync(IEnumerable<string> roleCodes, Guid applicationId);
        Task<Response> GetRoleMapRightAsync(Guid rightId, Guid applicationId);
        Task<Response> CheckRightMapRoleAsync(Guid roleId, Guid rightId, Guid applicationId);
        /// <summary>
        /// Takes one role and a list of user ids, with the same nullable appId and actorId pair as
        /// the add methods.
        /// </summary>
        Task<Response> AssignRoleToListUserAsync(Guid roleId, List<Guid> listUserId, Guid applicationId, Guid? appId, Guid? actorId);
    }
}
