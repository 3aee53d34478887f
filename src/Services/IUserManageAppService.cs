/*
 * Declares how a user is granted, denied and listed for the right to manage applications within a
 * given application. Single-item calls pair with list-based ones, and removals return ids.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Business;

namespace GALREVAN.Identity.Business.Services
{
    public interface IUserManageAppService
    {
        Task<IEnumerable<ApplicationModel>> GetApplicationByUserAsync(Guid applicationId, RequestUser user);
        Task<IEnumerable<Guid>> AddApplicationToUserAsync(Guid applicationId, Guid userId, Guid appId);
        Task<IEnumerable<Guid>> AddApplicationsToUserAsync(Guid applicationId, Guid userId, List<Guid> appIds);
        /// <summary>
        /// Returns one Guid for a single removal, where the bulk removal returns a sequence.
        /// </summary>
        Task<Guid> RemoveApplicationFromUserAsync(Guid applicationId, Guid userId, Guid appId);
        Task<IEnumerable<Guid>> RemoveAllApplicationsFromUserAsync(Guid applicationId, Guid userId);
        /// <summary>
        /// Takes application models rather than ids and returns a user list for each application.
        /// </summary>
        Task<List<UsersByApplicationResponseModel>> GetUserByApplicationModel(List<ApplicationModel> applicationModels);
    }
}
