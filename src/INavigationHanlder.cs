/*
 * Declares the asynchronous navigation operations. Most take an application id. All but
 * GetByRightCodesAsync return the shared Response envelope rather than typed data, so callers must
 * inspect its code and payload.
 */
using GALREVAN.Framework.Common.Responses;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
    public interface INavigationHanlder
    {
        Task<IList<NavigationModel>> GetByRightCodesAsync(Guid applicationId, IList<string> rightCodes);
        Task<Response> GetByUserIdAsync(Guid userId, Guid applicationId);
        Task<Response> GetAsync(Guid applicationId, Guid id);
        Task<Response> GetTreeAsync(Guid applicationId, bool isGetRoles);
        Task<Response> CreateAsync(NavigationCreateModel request, Guid applicationId, Guid userId);
        Task<Response> UpdateAsync(Guid navigationId, NavigationUpdateModel request, Guid applicationId, Guid userId);
        Task<Response> DeleteAsync(Guid navigationId);
        Task<Response> UpdateRoleInNavigations(Guid navigationId, IList<Guid> listRoleId);
    }
}
