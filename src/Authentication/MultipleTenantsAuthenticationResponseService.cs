/*
 * Variant of the default login response builder that changes only which applications a user gets,
 * and inherits all token, role and right handling.
 */
using GALREVAN.Identity.Business.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Models;
using Microsoft.Extensions.Logging;
using GALREVAN.Identity.Business.Interfaces;

namespace GALREVAN.Identity.Business.Authentication;

public class MultipleTenantsAuthenticationResponseService : DefaultAuthenticationResponseService,
    IAuthenticationResponseService
{
    public MultipleTenantsAuthenticationResponseService(
        IApplicationService applicationService,
        IUserService userService,
        IRoleService roleService,
        IRightService rightService,
        INavigationService navigationService,
        IUserAppService userManageAppService,
        IUserTokenProvider userTokenProvider,
        ILogger<DefaultAuthenticationResponseService> logger) :
        base(applicationService, userService, roleService, rightService, navigationService, userManageAppService,
            userTokenProvider, logger)
    {
    }

    /// <summary>
    /// Uses the applications GetApplicationByUserAsync returns for this user and application id
    /// instead of the single current application; a null or empty result becomes an empty list, so
    /// AddUserInformation can still append role-mapped ones.
    /// </summary>
    protected override async Task<IList<ApplicationModel>> GetUserApplications(Guid applicationId, RequestUser user)
    {
        var applications = await _userManageAppService.GetApplicationByUserAsync(applicationId, user);
        return applications == null || !applications.Any() ? new List<ApplicationModel>() : applications.ToList();
    }
}
