/*
 * Exercises login and token issuing by calling user, authentication-response, claims and token
 * services from a test DI scope, then reading the issued JWT back through Validate and Read.
 * Validate checks the signature against the same Authentication:Jwt:Key the services sign with and
 * turns issuer and audience checks off, so the claim assertions test only what the services put in
 * the token. Setup, shared by the first two tests, creates the right, then the role, then the menu
 * and the user, because each step needs the id or code made by the one before. The ReCaptcha test
 * needs no scope and answers the verifier from its own loopback HTTP server.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.Identity.Business.Helpers;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Xunit;
using static GALREVAN.Framework.Constants.Constants;

namespace GALREVAN.Identity.Business.Tests;

public class LoginTests
{
    /// <summary>The token once it validates with the configured key.</summary>
    private static JwtSecurityToken Validate(string token)
    {
        // ValidateToken throws when the signature, or the lifetime under the default parameters,
        // does not check out, so reaching the return means the token was signed with the
        // configured key.
        new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
        {
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(TestServices.Configuration["Authentication:Jwt:Key"])),
            ValidateIssuer = false, ValidateAudience = false
        }, out var validated);
        return (JwtSecurityToken)validated;
    }

    /// <summary>
    /// An absent claim gives null rather than an exception, which the identity-only token test
    /// relies on; if a type repeats, only its first claim is read.
    /// </summary>
    private static string Read(JwtSecurityToken jwt, string type) => jwt.Claims.FirstOrDefault(c => c.Type == type)?.Value;

    /// <summary>
    /// Turns a list into the JSON array text that list claims are compared against as exact
    /// strings, so the order of the items must match the claim.
    /// </summary>
    private static string Json(IEnumerable<object> values) => System.Text.Json.JsonSerializer.Serialize(values);

    /// <summary>An application with a role holding a right, a menu shown for that right, and a user in the role.</summary>
    private static async Task<(Guid App, RoleModel Role, RightModel Right, string Menu, IdmUser User)> Setup(IServiceScope scope)
    {
        // The role is created holding the right's id and the menu is linked to the right's code,
        // so the user made last with the role id reaches the menu only through the chain role,
        // then right, then menu.
        var app = await UserData.App(scope);
        var actor = UserData.Actor(app);
        var right = await scope.Get<IRightService>().SaveAsync(app, new RightModel { Code = TestServices.Unique("right"), Name = "Read" }, actor);
        var role = await scope.Get<IRoleService>().CreateAsync(app, new RoleCreateModel { Code = TestServices.Unique("role"), Name = "Role", Description = "", ListAddRightId = [right.Id] }, actor);
        var menu = TestServices.Unique("menu");
        await scope.Get<INavigationRepository>().SaveAsync(app, new BsdNavigation { Code = menu, Name = "Menu", RightCodeObj = [right.Code], IsActive = true }, actor.UserId);
        var model = UserData.Model();
        model.ListRoleIds = [role.Id];
        return (app, role, right, menu, await UserData.Create(scope, app, model));
    }

    [Fact]
    public async Task Login_verifies_the_password_and_answers_a_signed_token_with_the_users_applications_roles_rights_and_menus()
    {
        using var scope = TestServices.Scope();
        var (app, role, right, menu, user) = await Setup(scope);
        // This application is linked to the user only by its Metadata naming the role's code in
        // RoleMapApp, so it appears in the response only because the user holds that role.
        var byRole = await UserData.Add(scope, new SystemApplication { Id = Guid.NewGuid(), Code = TestServices.Unique("app"), Name = "By role", Metadata = $"{{\"RoleMapApp\":\"{role.Code}\"}}" });

        // BuildTokenModel is given the IdmUser returned by the password check, not the user
        // created in Setup.
        var verified = await scope.Get<IUserService>().VerifyPasswordAsync(app, user.UserName, UserData.Password);
        Assert.Equal(VerifyPasswordStatusEnum.Success, verified.Status);
        var res = await scope.Get<IAuthenticationResponseService>().BuildTokenModel(verified.IdmUser, false);

        // Sequence equality, so order counts: the user's own application comes first, then the one
        // reached through the role mapping.
        Assert.Equal([app, byRole.Id], res.Applications.Select(a => a.Id));
        Assert.Equal([role.Code], res.Roles);
        Assert.Equal([right.Code], res.Rights);
        Assert.Equal([menu], res.Navigations);
        var jwt = Validate(res.Token);
        Assert.Equal(user.Id.ToString(), Read(jwt, ClaimConstants.USER_ID));
        // The APPS claim holds the same ids as a JSON array, in the same order as Applications.
        Assert.Equal(Json([app, byRole.Id]), Read(jwt, ClaimConstants.APPS));
        Assert.Equal((Json([role.Code]), Json([right.Code])), (Read(jwt, ClaimConstants.ROLES), Read(jwt, ClaimConstants.RIGHTS)));
        // Only an upper bound is checked: expiry must fall within roughly an hour, with one extra
        // minute as slack for the test's own run time.
        Assert.True(jwt.ValidTo < DateTime.UtcNow.AddMinutes(61));
        Assert.NotEmpty(res.RefreshToken);
    }

    [Fact]
    public async Task A_user_who_must_change_password_gets_an_identity_only_token_and_a_refresh_token()
    {
        using var scope = TestServices.Scope();
        var (app, _, _, _, user) = await Setup(scope);
        // Setting the flag changes what BuildTokenModel returns; this call uses the overload that
        // takes the app and a request user rather than an IdmUser.
        await scope.Get<IUserService>().ForceChangePasswordAsync(app, user.Id, true, UserData.Actor(app));

        var res = await scope.Get<IAuthenticationResponseService>().BuildTokenModel(app, RequestUserUtils.CreateRequestUser(app, user.Id), true);

        Assert.True(res.ForceChangePassword);
        Assert.Equal((user.UserName, user.Email), (res.Username, res.Email));
        // The four lists are null rather than empty, and the token carries no apps, roles or
        // rights claims, but the user id claim and a refresh token are still issued.
        Assert.True(res.Applications == null && res.Roles == null && res.Rights == null && res.Navigations == null);
        var jwt = Validate(res.Token);
        Assert.Equal(user.Id.ToString(), Read(jwt, ClaimConstants.USER_ID));
        Assert.All(new[] { ClaimConstants.APPS, ClaimConstants.ROLES, ClaimConstants.RIGHTS }, type => Assert.Null(Read(jwt, type)));
        Assert.NotEmpty(res.RefreshToken);
    }

    [Fact]
    public async Task Claims_give_back_the_same_request_user_directly_and_through_an_HttpContext()
    {
        using var scope = TestServices.Scope();
        var claimsProvider = scope.Get<IUserClaimsProvider>();
        // IsSuperUser is true so the round trip proves the flag is read back; a false value would
        // also be the default and prove nothing.
        var user = new IdmUser { Id = Guid.NewGuid(), ApplicationId = Guid.NewGuid(), UserName = "user", IsSuperUser = true };
        var claims = claimsProvider.CreateClaims(user);

        // Putting the claims on a DefaultHttpContext user stands for an authenticated request, so
        // both GetRequestUserInfo overloads must yield the same id, application and flag.
        var context = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims)) };
        foreach (var requestUser in new[] { claimsProvider.GetRequestUserInfo(claims), claimsProvider.GetRequestUserInfo(context) })
            Assert.Equal((user.Id, user.ApplicationId, true), (requestUser.UserId, requestUser.ApplicationId, requestUser.IsSuperUser));
        // A context without claims yields null, not a request user with empty fields.
        Assert.Null(claimsProvider.GetRequestUserInfo(new DefaultHttpContext()));
    }

    [Fact]
    public async Task The_multi_tenant_response_lists_every_application_linked_to_the_user()
    {
        using var scope = TestServices.Scope();
        var app = await UserData.App(scope);
        // Three applications under app; the third is never linked to the user and so must not
        // appear.
        var (first, second, _) = (await UserData.App(scope, app), await UserData.App(scope, app), await UserData.App(scope, app));
        var user = await UserData.Create(scope, app);
        await scope.Get<IUserAppService>().AddApplicationsToUserAsync(app, user.Id, [first, second], UserData.Actor(app));

        // Built with ActivatorUtilities from the scope's provider, so the registered
        // IAuthenticationResponseService stays untouched for the comparison in the last assertion.
        var service = ActivatorUtilities.CreateInstance<MultipleTenantsAuthenticationResponseService>(scope.ServiceProvider);
        var res = await service.BuildTokenModel(user, false);

        // Compared after sorting, since this service's order is not asserted: the home app plus
        // the two linked ones, three ids, matching the length of the APPS claim.
        Assert.Equal(new[] { app, first, second }.Order(), res.Applications.Select(a => a.Id).Order());
        Assert.Equal(3, System.Text.Json.JsonSerializer.Deserialize<Guid[]>(Read(Validate(res.Token), ClaimConstants.APPS)).Length);
        // The registered service, given the same user, returns only the home application, so only
        // the multi-tenant service adds linked applications.
        Assert.Equal(app, Assert.Single((await scope.Get<IAuthenticationResponseService>().BuildTokenModel(user, false)).Applications).Id);
    }

    [Fact]
    public async Task The_internal_system_token_is_a_valid_token_of_the_administrator()
    {
        using var scope = TestServices.Scope();
        var provider = scope.Get<IUserTokenProvider>();
        // Both helpers build the token from the same provider and are held to identical claims.
        foreach (var token in new[] { await TokenUtils.CreateInternalSystemToken(provider), await TokenHelpers.CreateInternalSystemToken(provider) })
        {
            var jwt = Validate(token);
            Assert.Equal((UserConstants.AdministratorId.ToString(), "internalsystem", "True"),
                (Read(jwt, ClaimConstants.USER_ID), Read(jwt, ClaimConstants.USER_NAME), Read(jwt, ClaimConstants.IsSuperUser)));
            // The internal token stays valid for more than nine years from now.
            Assert.True(jwt.ValidTo > DateTime.UtcNow.AddYears(9));
        }
    }

    [Fact]
    public async Task ReCaptcha_passes_a_success_and_fails_a_failure_a_low_score_or_a_wrong_action()
    {
        // Binding port 0 lets the operating system choose a free port; the probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Keys are the response tokens the test sends; the server looks its answer up by the
        // form's response field, so an unknown token would throw inside the server task.
        var answers = new Dictionary<string, string>
        {
            ["ok"] = """{"success":true,"score":0.9,"action":"login"}""",
            ["failed"] = """{"success":false,"error-codes":["invalid-input-response"]}""",
            ["low"] = """{"success":true,"score":0.3,"action":"login"}""",
            ["action"] = """{"success":true,"score":0.9,"action":"signup"}""",
        };
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/siteverify/");
        listener.Start();
        var secrets = new List<string>();
        var server = Task.Run(async () =>
        {
            // Serves exactly five requests, one for each VerifyRecaptcha call below; awaiting
            // server finishes only after all five have come in.
            for (var i = 0; i < 5; i++)
            {
                var ctx = await listener.GetContextAsync();
                // The request body is form encoded; the secret field is recorded so every call can
                // be checked for the configured secret.
                var form = System.Web.HttpUtility.ParseQueryString(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                secrets.Add(form["secret"]);
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answers[form["response"]]));
                ctx.Response.Close();
            }
        });
        // Initialize and VerifyUrl are static, so they hold for every later caller in the process;
        // the URL sends verification to the local server.
        ReCaptchaUtils.Initialize("test-secret");
        ReCaptchaUtils.VerifyUrl = $"http://127.0.0.1:{port}/siteverify/";

        // For v3, success alone is not enough: score 0.9 with action login passes, while score 0.3
        // or action signup fails. The last call sends the same low-score answer as v2 and passes,
        // so score and action are checked only for v3.
        Assert.True(await ReCaptchaUtils.VerifyRecaptcha("ok", "v3"));
        Assert.False(await ReCaptchaUtils.VerifyRecaptcha("failed", "v3"));
        Assert.False(await ReCaptchaUtils.VerifyRecaptcha("low", "v3"));
        Assert.False(await ReCaptchaUtils.VerifyRecaptcha("action", "v3"));
        Assert.True(await ReCaptchaUtils.VerifyRecaptcha("low", "v2"));
        // Awaiting the server rethrows anything that failed inside it and makes sure all five
        // secrets are recorded before they are checked.
        await server;
        Assert.All(secrets, s => Assert.Equal("test-secret", s));
    }

    [Fact]
    public async Task A_new_application_gets_its_rights_roles_menus_and_an_admin_who_can_log_in()
    {
        using var scope = TestServices.Scope();
        var (apps, roles) = (scope.Get<IApplicationService>(), scope.Get<IRoleService>());
        var code = TestServices.Unique("app");
        // Creating through IApplicationService seeds the new application, and the assertions that
        // follow check what it seeds.
        var app = (await apps.CreateAsync(new ApplicationCreateModel { Name = "New", Code = code }, UserData.Actor(Guid.Empty))).Id;

        var rights = await scope.Get<IRightService>().ListAllAsync(app);
        // Right codes are the Consts values written as uppercase hexadecimal; for example, 255
        // would become FF. There are five of them, the count the update check expects to remain.
        var rightCodes = new[] { Consts.ADMIN_USER, Consts.ADMIN_ROLE, Consts.ADMIN_RIGHT, Consts.ADMIN_NAV, Consts.RIGHT_GRANTED }.Select(c => c.ToString("X")).Order();
        Assert.Equal(rightCodes, rights.Select(r => r.Code).Order());
        // Sorted by code, admin comes before normalUser, so appRoles[0] is admin, which holds
        // every right, and appRoles[1] holds none.
        var appRoles = (await roles.ListAllAsync(app)).OrderBy(r => r.Code).ToList();
        Assert.Equal(["admin", "normalUser"], appRoles.Select(r => r.Code));
        Assert.Equal(rights.Select(r => r.Id).Order(), (await roles.ListRightsInRoleAsync(app, appRoles[0].Id)).Select(r => r.Id).Order());
        Assert.Empty(await roles.ListRightsInRoleAsync(app, appRoles[1].Id));
        string[] menus = ["menu.admin-management.navigations", "menu.admin-management.roles", "menu.admin-management.root", "menu.admin-management.users"];
        Assert.Equal(menus, (await scope.Get<INavigationRepository>().ListAllAsync(app)).Select(m => m.Code).Order());

        // The seeded admin user logs in, and its token lists both roles, so the seeded admin is
        // placed in normalUser as well as admin.
        var verified = await scope.Get<IUserService>().VerifyPasswordAsync(app, "admin", "<default-admin-password>");
        Assert.Equal(VerifyPasswordStatusEnum.Success, verified.Status);
        var res = await scope.Get<IAuthenticationResponseService>().BuildTokenModel(verified.IdmUser, false);
        Assert.Equal(["admin", "normalUser"], res.Roles.Order());
        Assert.Equal(rightCodes, res.Rights.Order());
        Assert.Equal(menus, res.Navigations.Order());
        Assert.Equal(verified.IdmUser.Id.ToString(), Read(Validate(res.Token), ClaimConstants.USER_ID));

        // Only a new application is set up: an update adds nothing.
        await apps.UpdateAsync(app, new ApplicationUpdateModel { Name = "Renamed", Code = code }, UserData.Actor(app));
        // After the update there are still five rights and one user, the seeded admin.
        Assert.Equal(5, (await scope.Get<IRightService>().ListAllAsync(app)).Count());
        Assert.Single(await scope.Get<IUserService>().ListAllAsync(app));
    }
}
