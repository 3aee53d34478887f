/*
 * Issues JWT access tokens for a user. All overloads lead to one builder. BaseUserModel inputs are
 * mapped to IdmUser, and IdmUser inputs without lists first load the user's applications, roles
 * and rights for the user's ApplicationId. The final overload sets the expiry, gets claims from
 * the claims provider, appends the expiry and issue times, and hands both to JwtAuthProvider.
 * Callers that already hold the lists use the list-taking overloads and skip those lookups.
 */
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.EmailService.Configuration.Models.EmailModels;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.ApiUtils.Authentication.Models;
using GALREVAN.Framework.ApiUtils.Authentication.Providers;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using static GALREVAN.Framework.Constants.Constants;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using GALREVAN.Identity.Models.UserModels;
using System.Security.Claims;
using GALREVAN.Framework.Hangfire.HangfireModels;

namespace GALREVAN.Identity.Business.Authentication;

public class DefaultUserTokenProvider : IUserTokenProvider
{
    /// <summary>
    /// Jwt section of the authentication settings; its TimeToLive sets the token lifetime in
    /// minutes.
    /// </summary>
    protected JwtSetting _jwtSetting { get; }
    protected AuthenticationSettings AuthenticationSettings { get; }
    protected IUserClaimsProvider _userClaimsProvider { get; }
    protected IApplicationService ApplicationService { get; }
    protected IRoleService RoleService;
    protected IRightService RightService { get; }
    protected IUserMapRoleService UserMapRoleRepository;
    protected IRoleHandler RoleHandler;
    protected IUserAppService UserManageAppService { get; }

    private JwtAuthProvider _jwtAuthProvider;
    protected IRightMapUserHandler RightMapUserHandler { get; }

    public DefaultUserTokenProvider(AuthenticationSettings authenticationSettings,
        JwtAuthProvider jwtAuthProvider,
        IUserClaimsProvider userClaimsProvider,
        IApplicationService applicationService,
        IRoleService roleService,
        IRightService rightService,
        IUserMapRoleService userMapRoleRepository,
        IRoleHandler roleHandler,
        IUserAppService userManageAppService,
        IRightMapUserHandler rightMapUserHandler
    )
    {
        AuthenticationSettings = authenticationSettings;
        ApplicationService = applicationService;
        RoleService = roleService;
        RightService = rightService;
        UserMapRoleRepository = userMapRoleRepository;
        RoleHandler = roleHandler;
        UserManageAppService = userManageAppService;
        RightMapUserHandler = rightMapUserHandler;

        _userClaimsProvider = userClaimsProvider;
        _jwtAuthProvider = jwtAuthProvider;
        _jwtSetting = authenticationSettings.Jwt;
    }

    /// <summary>
    /// Converts the model with AutoMapperUtils and forwards it; which fields carry over depends on
    /// that mapping.
    /// </summary>
    public virtual async Task<string> CreateToken(BaseUserModel currentUser, bool isRememberMe, Dictionary<string, string>? extraClaims = null)
    {
        var user = AutoMapperUtils.AutoMap<BaseUserModel, IdmUser>(currentUser);
        return await this.CreateToken(user, isRememberMe, extraClaims);
    }

    public virtual async Task<string> CreateToken(BaseUserModel currentUser,
        bool isRememberMe,
        IEnumerable<ApplicationModel>? applications,
        IEnumerable<RoleModel>? roles,
        IEnumerable<RightModel>? rights,
        Dictionary<string, string>? extraClaims = null)
    {
        var user = AutoMapperUtils.AutoMap<BaseUserModel, IdmUser>(currentUser);
        return await this.CreateToken(user, isRememberMe, applications, roles, rights, extraClaims);
    }

    /// <summary>
    /// Shortcut with remember-me off, so the token lives for the configured minutes.
    /// </summary>
    public virtual async Task<string> CreateToken(IdmUser currentUser, Dictionary<string, string>? extraClaims = null)
    {
        return await this.CreateToken(currentUser, false, extraClaims);
    }

    /// <summary>
    /// Lookups run in order with a request user built from currentUser: applications from
    /// GetApplicationByUserAsync, then roles, then rights. All three are passed on, so the token
    /// lists what that call returns rather than just the current application.
    /// </summary>
    public virtual async Task<string> CreateToken(IdmUser currentUser, bool isRememberMe, Dictionary<string, string>? extraClaims = null)
    {
        var applicationId = currentUser.ApplicationId;
        var fakeRequestUser = RequestUserUtils.CreateRequestUser(currentUser);

        await ApplicationService.FindAsync(applicationId);


        //Application will be manage by user's role
        var listApplication = await this.UserManageAppService.GetApplicationByUserAsync(applicationId, fakeRequestUser);

        var listRole = await RoleService.ListRolesOfAnUserAsync(applicationId, fakeRequestUser);
        var listRight = await RightService.ListRightsOfAnUserAsync(applicationId, fakeRequestUser);
        
        //Generate token
        return await this.CreateToken(currentUser, isRememberMe, listApplication, listRole, listRight, extraClaims);
    }

    public virtual async Task<string> CreateToken(IdmUser currentUser,
        bool isRememberMe,
        IEnumerable<ApplicationModel>? applications,
        IEnumerable<RoleModel>? roles,
        IEnumerable<RightModel>? rights,
        Dictionary<string, string>? extraClaims = null)
    {
        await Task.Delay(0);

        // Local time is used for both issue and expiry; with TimeToLive 60 at 10:00 the token
        // expires at 11:00, and remember-me replaces this with now plus ten years.
        var currTime = DateTime.Now;
        var expireTime = currTime.AddMinutes(_jwtSetting.TimeToLive);
        if (isRememberMe)
        {
            expireTime = currTime.AddYears(10);
        }

        // Claims come from the injected provider, so any override of AddInfoToTokenClaim there
        // reaches the token.
        List<Claim> claims = this._userClaimsProvider.CreateClaims(currentUser, applications, roles, rights, extraClaims);

        // Ghi đè biến exp và iat trong token
        claims.Add(new Claim(ClaimConstants.EXPIRES_AT, expireTime.ToUnixTime().ToString()));
        // Both times are stored as Unix values, and expireTime is also passed to the generator.
        claims.Add(new Claim(ClaimConstants.ISSUED_AT, currTime.ToUnixTime().ToString()));
        return _jwtAuthProvider.GenerateJwtToken(claims, expireTime);
    }
}
