/*
 * Builds the login response for a user: profile fields, an access token and a refresh string. The
 * Guid overload loads the user, sets its application id and forwards to the IdmUser overload.
 * Users flagged ForceChangePassword get a token with no applications, roles or rights. All others
 * go through AddUserInformation, which gathers applications, roles, rights and navigation codes,
 * passes them to the token provider and sets the refresh string. GetUserApplications is the
 * virtual hook a subclass replaces to change which applications are listed.
 */
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Models.UserModels.UserInfo;
using GALREVAN.Identity.Business.Interfaces;

namespace GALREVAN.Identity.Business.Authentication;

public class DefaultAuthenticationResponseService : IAuthenticationResponseService
{
    protected readonly IApplicationService _applicationService;
    protected readonly IUserService _userService;
    protected readonly IRoleService _roleService;
    protected readonly IRightService _rightService;
    protected readonly IUserAppService _userManageAppService;
    protected readonly IUserTokenProvider _userTokenProvider;
    protected readonly INavigationService _navigationService;
    protected readonly ILogger<DefaultAuthenticationResponseService> _logger;

    public DefaultAuthenticationResponseService(
        IApplicationService applicationService,
        IUserService userService,
        IRoleService roleService,
        IRightService rightService,
        INavigationService navigationService,
        IUserAppService userManageAppService,
        IUserTokenProvider userTokenProvider,
        ILogger<DefaultAuthenticationResponseService> logger)
    {
        _applicationService = applicationService;
        _roleService = roleService;
        _userService = userService;
        _userManageAppService = userManageAppService;
        _userTokenProvider = userTokenProvider;
        _rightService = rightService;
        _navigationService = navigationService;
        _logger = logger;
    }

    public virtual async Task<LoginResponseModel> BuildTokenModel(Guid applicationId, RequestUser actor, bool isRememberMe, Dictionary<string, string>? extraClaims = null)
    {
        var currentUser = await _userService.FindAsync(applicationId, actor.UserId);
        // Sets the requested application on the loaded user, because AddUserInformation and the
        // token provider read the application id from the user rather than from a parameter.
        currentUser.ApplicationId = applicationId;
        return await this.BuildTokenModel(currentUser, isRememberMe, extraClaims);
    }

    public virtual async Task<LoginResponseModel> BuildTokenModel(IdmUser user, bool isRememberMe, Dictionary<string, string>? extraClaims = null)
    {
        var res = new LoginResponseModel();
        res.Id = user.Id;
        res.ApplicationId = user.ApplicationId;
        res.Username = user.UserName;
        res.ForceChangePassword = user.ForceChangePassword;

        if (user.ForceChangePassword)
        {
            // Null applications, roles and rights go to the token provider's list-taking overload,
            // so no lookups run and the claims carry no APPS, role or RIGHTS entries; remember-me
            // is forced off, so expiry is the configured minutes.
            res.Token = await _userTokenProvider.CreateToken(user, false, null, null, null, extraClaims);
            // The refresh string packs the user id and the current Unix time in seconds;
            // ExpireTime is set to three days from local now before EncryptedString is read.
            var refreshModel = new SecureQueryString
            {
                { "userId", user.Id.ToString() },
                { "createOnDate", DateTimeOffset.Now.ToUnixTimeSeconds().ToString() }
            };

            refreshModel.ExpireTime = DateTime.Now.AddDays(3);
            res.RefreshToken = refreshModel.EncryptedString;
        }

        res.AvatarUrl = user.AvatarUrl;
        res.Email = user.Email;
        res.PhoneNumber = user.PhoneNumber;
        res.Name = user.Name;
        res.Settings = user.SettingValues;
        res.UserDetail = user.UserDetail;
        res.IsSuperUser = user.IsSuperUser;
        res.GroupId = user.GroupId;
        res.GroupName = user.GroupName;
        res.GroupType = user.GroupType;
        res.TypeObj = user.TypeObj;
        res.MetadataContentObjs = user.MetadataContentObjs;

        // Both profile columns hold JSON text and are parsed only when non-empty, so a null or
        // empty column leaves the matching response property unset.
        if (!string.IsNullOrEmpty(user.UserProfile))
        {
            res.UserProfile = JsonConvert.DeserializeObject<UserProfile>(user.UserProfile!);
        }

        if (!string.IsNullOrEmpty(user.UserProfile2))
        {
            res.UserProfile2 = JsonConvert.DeserializeObject<UserProfile2>(user.UserProfile2!);
        }

        // A user who must change password keeps the limited Token and RefreshToken set above.
        if (!user.ForceChangePassword) res = await AddUserInformation(user, res, isRememberMe, extraClaims);

        return res;
    }

    /// <summary>
    /// Fills the passed model and returns it: applications, role codes, right codes, distinct
    /// navigation codes, then the full token and the refresh string. The request user built from
    /// currentUser is the actor for every lookup.
    /// </summary>
    protected virtual async Task<LoginResponseModel> AddUserInformation(IdmUser currentUser, LoginResponseModel model, bool isRememberMe, Dictionary<string, string>? extraClaims = null)
    {
        var applicationId = currentUser.ApplicationId;
        var fakeRequestUser = RequestUserUtils.CreateRequestUser(currentUser);

        model.ApplicationId = applicationId;
        model.Applications = await GetUserApplications(applicationId, fakeRequestUser);

        //Add roles
        var listRole = await _roleService.ListRolesOfAnUserAsync(applicationId, fakeRequestUser);

        // A null or empty role result gives an empty code list rather than null.
        model.Roles = listRole == null || !listRole.Any() ? new List<string>() : listRole.Select(x => x.Code)
            .ToList();

        // Each role adds one metadata filter entry with RoleMapApp and the role code; for roles A
        // and B the query carries two entries, and the matched applications are appended after
        // those from GetUserApplications.
        if (listRole != null && listRole.Count() > 0)
        {
            var listRoleMetadata = new List<Dictionary<string, string>>();
            foreach (var role in listRole)
            {
                listRoleMetadata.Add(new Dictionary<string, string>()
                {
                    ["fieldName"] = "RoleMapApp",
                    ["fieldValues"] = role.Code
                    .ToString()
                });
            }

            var filterQuery = new ApplicationQueryModel()
            {
                MetadataObj = listRoleMetadata
            };

            var listAppFromRole = await _applicationService.ListAsync(filterQuery);

            if (listAppFromRole != null && listAppFromRole.Count > 0)
            {
                foreach (var item in listAppFromRole)
                {
                    model.Applications.Add(item);
                }
            }

        }

        // Add rights
        var listRight = await _rightService.ListRightsOfAnUserAsync(applicationId, fakeRequestUser);
        // Rights follow the same rule: a null or empty result becomes an empty list.
        model.Rights = listRight == null || !listRight.Any() ? new List<string>() : listRight
            .Select(x => x.Code)
            .ToList();

        var listNavigation = await _navigationService.ListNavigationOfAnUserAsync(applicationId, null, fakeRequestUser);
        // Navigation codes are de-duplicated, so a code reached twice appears once.
        model.Navigations = listNavigation
            .Select(x => x.Code)
            .Distinct()
            .ToList();
        // List đường dẫn Navigation
        //Generate token
        model.Token = await _userTokenProvider.CreateToken(currentUser, isRememberMe, model.Applications, listRole, listRight, extraClaims);

        // The token gets the merged application list, including role-mapped applications, plus the
        // raw role and right models; the refresh string is then built the same way as on the
        // forced-password path.
        var refreshModel = new SecureQueryString
        {
            { "userId", currentUser.Id.ToString() },
            { "createOnDate", DateTimeOffset.Now.ToUnixTimeSeconds().ToString() }
        };

        refreshModel.ExpireTime = DateTime.Now.AddDays(3);
        model.RefreshToken = refreshModel.EncryptedString;
        return model;
    }

    /// <summary>
    /// By default returns a one-item list with the application of applicationId, or an empty list
    /// when it isn't found; the user argument is not used here.
    /// </summary>
    protected virtual async Task<IList<ApplicationModel>> GetUserApplications(Guid applicationId, RequestUser user)
    {
        var application = await _applicationService.FindAsync(applicationId);
        return application != null ? new List<ApplicationModel> { application } : new List<ApplicationModel>();
    }
}
