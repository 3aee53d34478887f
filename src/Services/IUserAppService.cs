using GALREVAN.Identity.Business.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services;
/// <summary>
/// Interact to the user apps table
/// </summary>
public interface IUserAppService
{
    /// <summary>
    /// Get list applications of a user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    Task<IEnumerable<ApplicationModel>> GetApplicationByUserAsync(Guid applicationId, RequestUser user);

    /// <summary>
    /// Add an application to a specified user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <param name="appId">The ID of an application that is about to add to an user</param>
    /// <param name="actor">Person who do this action</param>
    /// <returns>List of ids that will be inserted (with out existing ids)</returns>
    Task<IEnumerable<Guid>> AddApplicationToUserAsync(Guid applicationId, Guid userId, Guid appId, RequestUser actor);

    /// <summary>
    /// Add one or many applications to a specified user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <param name="appIds">The ID of an application that is about to add to an user</param>
    /// <param name="actor">Person who do this action</param>
    /// <returns>List of ids that will be inserted (with out existing ids)</returns>
    Task<IEnumerable<Guid>> AddApplicationsToUserAsync(Guid applicationId, Guid userId, IEnumerable<Guid> appIds, RequestUser actor);

    /// <summary>
    /// Update a list of applications for a specified user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <param name="appIds"></param>
    /// <param name="actor"></param>
    /// <returns>List of ids that will be inserted (with out existing ids and deleted ids)</returns>
    Task<IEnumerable<Guid>> UpdateUserApplicationsAsync(Guid applicationId, Guid userId, IEnumerable<Guid> appIds, RequestUser actor);

    /// <summary>
    /// Remove an application from an user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <param name="appId"></param>
    /// <param name="actor"></param>
    /// <returns>The deleted application id</returns>
    Task<Guid> RemoveApplicationFromUserAsync(Guid applicationId, Guid userId, Guid appId, RequestUser actor);

    /// <summary>
    /// Remove all applications from an user
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <param name="actor"></param>
    /// <returns>The ids of deleted applications</returns>
    Task<IEnumerable<Guid>> RemoveAllApplicationsFromUserAsync(Guid applicationId, Guid userId, RequestUser actor);

    /// <summary>
    /// Get the users of a specified application
    /// </summary>
    /// <param name="applicationId"></param>
    /// <returns></returns>
    Task<IEnumerable<IdmUser>> GetApplicationUsersAsync(Guid applicationId);

    /// <summary>
    /// Update active users of a specified application
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="appId"></param>
    /// <param name="userIds"></param>
    /// <param name="actor"></param>
    /// <returns></returns>
    Task<IEnumerable<Guid>> UpdateApplicationUsersAsync(Guid applicationId, Guid appId, IEnumerable<Guid> userIds, RequestUser actor);

    /// <summary>
    /// Return ApplicaitonModels with user(s) inside, base on the input ApplicationModels 
    /// </summary>
    /// <param name="applicationModels"></param>
    /// <returns></returns>
    Task<IEnumerable<UsersByApplicationResponseModel>> GetUserByApplicationModel(IEnumerable<ApplicationModel> applicationModels);

    /// <summary>
    /// Removes the given users from the calling application's assignments. It returns Guids, which
    /// callers can treat as the removed ids just as the other remove methods return theirs. Unlike
    /// UpdateApplicationUsersAsync, it takes no separate appId, so the scope is applicationId
    /// alone.
    /// </summary>
    Task<IEnumerable<Guid>> RemoveApplicationUserAsync(Guid applicationId, IEnumerable<Guid> userIds, RequestUser actor);
}
