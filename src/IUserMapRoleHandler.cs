/*
 * Declares operations on links between users and roles, returning Response results. Adds and
 * deletes come in three shapes: one role with one user, one role with many users, or many roles
 * with one user. Adds and the list update also take an optional appId and actorId.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.Responses;

namespace GALREVAN.Identity.Business
{

    public interface IUserMapRoleHandler
    {
        Task<Response> DeleteUserMapRoleAsync(Guid roleId, Guid userId, Guid applicationId);
        Task<Response> DeleteUserMapRoleAsync(Guid roleId, IList<Guid> listUserId, Guid applicationId);
        Task<Response> DeleteUserMapRoleAsync(IList<Guid> listRoleId, Guid userId, Guid applicationId);
        /// <summary>
        /// Besides applicationId, adds take a nullable appId and a nullable actorId, and either may
        /// be null.
        /// </summary>
        Task<Response> AddUserMapRoleAsync(Guid roleId, Guid userId, Guid applicationId, Guid? appId, Guid? actorId);
        Task<Response> AddUserMapRoleAsync(Guid roleId, IList<Guid> listUserId, Guid applicationId, Guid? appId, Guid? actorId);
        Task<Response> AddUserMapRoleAsync(IList<Guid> listRoleId, Guid userId, Guid applicationId, Guid? appId, Guid? actorId);
        /// <summary>
        /// The only member that returns raw Guids rather than a Response.
        /// </summary>
        Task<IEnumerable<Guid>> GetUserMapRoleAsync(Guid roleId, Guid applicationId);
        Task<Response> GetRoleMapUserAsync(Guid userId, Guid applicationId);
        Task<Response> GetRoleMapUserIncludeParentAppAsync(Guid userId, Guid applicationId);
        Task<Response> CheckRoleMapUserAsync(Guid userId, Guid roleId, Guid applicationId);
        /// <summary>
        /// Takes a list of application ids and a list of role ids together for one user, with no
        /// single applicationId parameter.
        /// </summary>
        Task<Response> UpdateSystemRoleMapAppsAsync(Guid userId, IList<Guid> listApplicationId, IList<Guid> listRoleId);
        Task<Response> UpdateUserMapRoleAsync(List<Guid> listRoleId, Guid userId, Guid applicationId, Guid? appId, Guid? actorId);
    }
}
