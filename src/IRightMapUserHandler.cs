/*
 * Declares user-to-right mapping operations that each return a Response asynchronously. Add and
 * delete use the same one-to-one, one-to-many and many-to-one shapes as the role handler, scoped
 * by applicationId. Toggles take a bool enable flag, and the adds and toggles carry nullable appId
 * and actorId values. One check overload and the system update omit the application scope or take
 * it as a list.
 */
using GALREVAN.Framework.ApiUtils.Responses;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface IRightMapUserHandler
    {
        Task<Response> DeleteRightMapUserAsync(Guid userId, Guid rightId, Guid applicationId);
        Task<Response> DeleteRightMapUserAsync(Guid userId, List<Guid> listRightId, Guid applicationId);
        /// <summary>
        /// Deletes take no actor, unlike the adds and toggles.
        /// </summary>
        Task<Response> DeleteRightMapUserAsync(List<Guid> listUserId, Guid rightId, Guid applicationId);

        Task<Response> AddRightMapUserAsync(Guid userId, Guid rightId, Guid applicationId, Guid? appId, Guid? actorId);
        Task<Response> AddRightMapUserAsync(Guid userId, List<Guid> listRightId, Guid applicationId, Guid? appId, Guid? actorId);
        Task<Response> AddRightMapUserAsync(List<Guid> listUserId , Guid rightId, Guid applicationId, Guid? appId, Guid? actorId);

        Task<Response> ToggleRightMapUserAsync(Guid userId , Guid rightId, Guid applicationId, bool enable, Guid? appId, Guid? actorId);
        /// <summary>
        /// Bulk toggle taking lists on both sides instead of one.
        /// </summary>
        Task<Response> ToggleRightMapUserAsync(List<Guid> listUserId, List<Guid> listRightId, Guid applicationId, bool enable, Guid? appId, Guid? actorId);

        Task<Response> GetRightMapUserAsync(Guid userId, Guid applicationId);
        Task<Response> GetUserMapRightAsync(Guid rightId, Guid applicationId);

        Task<Response> CheckRightMapUserAsync(Guid userId, Guid rightId, Guid applicationId);
        /// <summary>
        /// Omits applicationId, unlike the check overload above.
        /// </summary>
        Task<Response> CheckRightMapUserAsync(Guid userId, Guid rightId);

        /// <summary>
        /// Takes one user with lists of application ids and right ids, and no actor.
        /// </summary>
        Task<Response> UpdateSystemRightMapAppsAsync(Guid userId, List<Guid> listApplicationId , List<Guid> listRighId);
    }
}
