/*
 * Builds the account response returned after authentication: it copies a user's identity and
 * profile fields, then attaches their applications, role codes, right codes, distinct navigation
 * codes and a token. The Guid overload loads the user, stamps the requested application id on it,
 * then defers to the user overload. A user flagged to change password gets only identity fields
 * and a token. Otherwise AddUserInformation runs each lookup in turn against a request user built
 * from the user, then passes the roles and rights to the token provider.
 */
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Authentication;

public class DefaultAuthenticationReponseService : IAuthenticationReponseService
{
    private readonly IUserService _userService;
    private readonly IRoleService _roleService;
    private readonly IRightService _rightService;
    private readonly IApplicationService _applicationService;
    private readonly IUserAppService _userManageAppService;
    private readonly IUserTokenProvider _userTokenProvider;
    private readonly INavigationService _navigationService;

    private readonly ILogger<DefaultAuthenticationReponseService> _logger;

    public DefaultAuthenticationReponseService(IUserService userService, IRoleService roleService,
        IRightService rightService, INavigationService navigationService, IApplicationService applicationHandler,
        IUserAppService userManageAppService, IUserTokenProvider userTokenProvider,
        ILogger<DefaultAuthenticationReponseService> logger)
    {
        _roleService = roleService;
        _userService = userService;
        _applicationService = applicationHandler;
        _userManageAppService = userManageAppService;
        _userTokenProvider = userTokenProvider;
        _rightService = rightService;
        _navigationService = navigationService;
        _logger = logger;
    }

    public virtual async Task<AccountResponseModel> BuildTokenModel(Guid applicationId, Guid userId, bool isRememberMe)
    {
        var user = await _userService.FindAsync(applicationId, userId);
        // The loaded user's ApplicationId is overwritten so that the lookups and the response use
        // the requested application.
        user.ApplicationId = applicationId;
        return await BuildTokenModel(user, isRememberMe);
    }

    public virtual async Task<AccountResponseModel> BuildTokenModel(IdmUser user, bool isRememberMe)
    {
        var res = new AccountResponseModel();
        res.Id = user.Id;

        res.ApplicationId = user.ApplicationId;
        res.Username = user.UserName;
        res.ForceChangePassword = user.ForceChangePassword;

        // Returns early, so profile fields, applications, roles, rights and navigations stay
        // unset, and the token is created without remember-me whatever the caller asked.
        if (user.ForceChangePassword)
        {
            res.Token = await _userTokenProvider.CreateToken(user, isRememberMe: false);
            return res;
        }

        res.AvatarUrl = user.AvatarUrl;
        res.Email = user.Email;
        res.PhoneNumber = user.PhoneNumber;
        res.Name = user.Name;
        res.Settings = user.SettingValues;
        res.UserDetail = user.UserDetail;

        res.IsSuperUser = user.IsSuperUser;

        // The profile JSON is parsed only when the string is non-empty; otherwise the response's
        // profile keeps its default.
        if (!string.IsNullOrEmpty(user.UserProfile))
        {
            res.UserProfile = JsonConvert.DeserializeObject<UserProfile>(user.UserProfile);
        }

        if (!string.IsNullOrEmpty(user.UserProfile2))
        {
            res.UserProfile2 = JsonConvert.DeserializeObject<UserProfile2>(user.UserProfile2);
        }
        res = await AddUserInformation(user, res, isRememberMe);

        return res;
    }

    protected virtual async Task<AccountResponseModel> AddUserInformation(IdmUser currentUser,
    AccountResponseModel model, bool isRememberMe)
    {
        var applicationId = currentUser.ApplicationId;

        // The lookup services take a request user rather than an IdmUser, so one is built from the
        // user being authenticated.
        var fakeRequestUser = RequestUserUtils.CreateRequestUser(currentUser);

        model.ApplicationId = applicationId;

        var apps = await _userManageAppService.GetApplicationByUserAsync(applicationId, fakeRequestUser);
        // A null or empty result becomes an empty list, so the response always carries a list.
        model.Applications = apps == null || !apps.Any() ? new List<ApplicationModel>() : apps.ToList();

        var listRole = await _roleService.ListRolesOfAnUserAsync(applicationId, fakeRequestUser);
        model.Roles = listRole == null || !listRole.Any() ? new List<string>() : listRole.Select(x => x.Code).ToList();

        var listRight = await _rightService.ListRightsOfAnUserAsync(applicationId, fakeRequestUser);
        model.Rights = listRight == null || !listRight.Any()
            ? new List<string>()
            : listRight.Select(x => x.Code).ToList();

        // Null is passed as the second argument; the result is not checked for null before Select.
        var navigations =
            await _navigationService.ListNavigationOfAnUserAsync(applicationId, null, fakeRequestUser);

        // Duplicate navigation codes are dropped, so a code reached through several entries
        // appears once.
        model.Navigations = navigations.Select(x => x.Code).Distinct().ToList();

        // The token provider receives the full role and right objects, not only their codes.
        model.Token =
            await _userTokenProvider.CreateToken(currentUser, isRememberMe, roles: listRole, rights: listRight);
        return model;
    }
}
