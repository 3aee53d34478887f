/*
 * Exercises the user service and its handler against one test container: creating, updating,
 * patching and deleting users, finding and paging them (including across a parent application),
 * checking availability, verifying and changing passwords, counting failed logins, checking
 * two-factor codes, running the login privilege checks and linking external logins. UserData
 * builds the fixtures: applications, roles and rights go straight into the data context, while
 * users go through IUserService so its own checks run. UserSavedHook keeps, in a static map, the
 * names an after-saved interceptor is handed, and the update test reads that map. Each test opens
 * its own scope, and most use a fresh random application id.
 */
using System.Collections.Concurrent;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Business.Helpers;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Business.Services.UserPrivilegeCheck;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OtpNet;
using Xunit;
using Responses = GALREVAN.Framework.Common.Responses;

namespace GALREVAN.Identity.Business.Tests;

/// <summary>Setup shared by the users' tests: applications, roles and rights written to the context, users made by IUserService.</summary>
internal static class UserData
{
    /// <summary>
    /// Plain-text password for every user built from Model(). Tests verify logins against it, and
    /// the create test asserts that the stored Password differs from it.
    /// </summary>
    public const string Password = "Secret#1";

    /// <summary>
    /// Builds a request user for the given application, with a new random user id on every call.
    /// </summary>
    public static RequestUser Actor(Guid appId) => RequestUserUtils.CreateRequestUser(appId, Guid.NewGuid());

    /// <summary>
    /// User name, email and phone number come from TestServices.Unique, so repeated calls don't
    /// trip the service's "already used" checks. Tests that need a collision copy a field from an
    /// existing model instead.
    /// </summary>
    public static UserCreateModel Model() => new()
    {
        UserName = TestServices.Unique("user"), Name = "User", Email = TestServices.Unique("mail") + "@example.test",
        PhoneNumber = TestServices.Unique("09"), Password = Password, IsActive = true
    };

    /// <summary>
    /// Goes through IUserService.CreateAsync rather than the context, so validation, password
    /// storage and role mapping all run. A null model is replaced by a fresh Model().
    /// </summary>
    public static Task<IdmUser> Create(IServiceScope scope, Guid appId, UserCreateModel model = null) =>
        scope.Get<IUserService>().CreateAsync(appId, model ?? Model(), Actor(appId));

    /// <summary>
    /// The application row is written directly because the parent lookups need a real
    /// SystemApplication. Passing parentId gives the child-and-parent pair used in the find and
    /// list test.
    /// </summary>
    public static async Task<Guid> App(IServiceScope scope, Guid? parentId = null)
    {
        var app = new SystemApplication { Id = Guid.NewGuid(), ParentId = parentId, Code = TestServices.Unique("app"), Name = "App" };
        return (await Add(scope, app)).Id;
    }

    public static Task<IdmRole> Role(IServiceScope scope, Guid appId) =>
        Add(scope, new IdmRole { Id = Guid.NewGuid(), ApplicationId = appId, Code = TestServices.Unique("role"), Name = "Role" });

    public static Task<IdmRight> Right(IServiceScope scope, Guid appId) =>
        Add(scope, new IdmRight { Id = Guid.NewGuid(), ApplicationId = appId, Code = TestServices.Unique("right"), Name = "Right" });

    /// <summary>
    /// Saves at once, so the entity is visible to service calls made later in the same scope. It
    /// returns the same instance it was given.
    /// </summary>
    public static async Task<T> Add<T>(IServiceScope scope, T entity) where T : class
    {
        var context = scope.Get<UsersManagementDataContext>();
        context.Add(entity);
        await context.SaveChangesAsync();
        return entity;
    }

    /// <summary>
    /// Asserts that the handler response is a ResponseObject&lt;T&gt; and unwraps Data. The test
    /// fails if the handler returned another response shape or another data type.
    /// </summary>
    public static T Data<T>(this Responses.Response response) =>
        Assert.IsAssignableFrom<Responses.ResponseObject<T>>(response).Data;
}

/// <summary>Records, per user, the name a user-saved hook saw before and after the change.</summary>
public class UserSavedHook : IUserAfterSavedInterceptor
{
    /// <summary>
    /// Static and keyed by user id, so tests can read it without resolving the hook, and saves of
    /// different users never overwrite each other. For a given user, only the most recent save is
    /// kept.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, (string Old, string New)> Names = new();
    public int Order => 0;
    /// <summary>
    /// The overload that receives a message records nothing.
    /// </summary>
    public Task Intercept(Guid applicationId, IdmUser updatedUser, string message, RequestUser actor) => Task.CompletedTask;

    /// <summary>
    /// oldUser may be null, in which case Old is stored as null.
    /// </summary>
    public Task Intercept(Guid applicationId, IdmUser oldUser, IdmUser updatedUser, RequestUser actor)
    {
        Names[updatedUser.Id] = (oldUser?.Name, updatedUser.Name);
        return Task.CompletedTask;
    }
}

public class UsersTests
{
    [Fact]
    public async Task Create_user_with_roles_and_refuse_used_or_bad_fields()
    {
        using var scope = TestServices.Scope();
        // The handler wraps results in a response with a Code and reports bad input as
        // ArgumentException. The service returns entities.
        var (service, handler) = (scope.Get<IUserService>(), scope.Get<IUserHandler>());
        var app = Guid.NewGuid();
        var role = await UserData.Role(scope, app);
        var model = UserData.Model();
        // Roles given at creation are expected to be mapped to the user, which the next assert
        // reads back.
        model.ListRoleIds = [role.Id];
        var user = await service.CreateAsync(app, model, UserData.Actor(app));
        Assert.Equal([role.Id], await scope.Get<IUserMapRoleService>().GetRolesByUserAsync(app, user.Id));
        Assert.NotEqual(UserData.Password, user.Password);

        // Starts from a fresh unique model, so only the field changed by the lambda can cause the
        // refusal. byHandler picks the handler path, and the exception message must equal the
        // given code exactly.
        async Task Refused(string message, Action<UserCreateModel> change, bool byHandler = false)
        {
            var bad = UserData.Model();
            change(bad);
            var e = await Assert.ThrowsAsync<ArgumentException>(() => byHandler ? handler.CreateAsync(bad, app) : service.CreateAsync(app, bad, UserData.Actor(app)));
            Assert.Equal(message, e.Message);
        }
        // These three copy a field of the user just created, so each one collides on exactly one
        // field.
        await Refused("UsernameUsed", m => m.UserName = model.UserName);
        await Refused("EmailUsed", m => m.Email = model.Email);
        await Refused("PhoneNumberUsed", m => m.PhoneNumber = model.PhoneNumber);
        await Refused("NameIsEmpty", m => m.Name = "");
        await Refused("EmailIsNotValid", m => m.Email = "not-an-email");

        var handlerModel = UserData.Model();
        handlerModel.ListRoleIds = [role.Id];
        // The handler returns only a response code, so the created user is looked up by user name
        // afterwards.
        Assert.Equal(200, (int)(await handler.CreateAsync(handlerModel, app)).Code);
        var handlerUser = await service.FindByUsernameAsync(app, handlerModel.UserName);
        Assert.Equal([role.Id], await scope.Get<IUserMapRoleService>().GetRolesByUserAsync(app, handlerUser.Id));
        await Refused("UsernameUsed", m => m.UserName = handlerModel.UserName, byHandler: true);
        await Refused("EmailUsed", m => m.Email = handlerModel.Email, byHandler: true);
        // A null email is refused by the handler as empty, not as invalid.
        await Refused("EmailIsEmpty", m => m.Email = null, byHandler: true);
    }

    [Fact]
    public async Task Update_patch_and_delete_users()
    {
        using var scope = TestServices.Scope();
        var (service, handler) = (scope.Get<IUserService>(), scope.Get<IUserHandler>());
        var app = Guid.NewGuid();
        var actor = UserData.Actor(app);
        var user = await UserData.Create(scope, app);
        var other = await UserData.Create(scope, app);

        var email = TestServices.Unique("new") + "@example.test";
        // The phone number is sent unchanged alongside the new email, and the next assert expects
        // both to be kept.
        await service.UpdateAsync(app, user.Id, new UserUpdateRequestModel { Email = email, PhoneNumber = user.PhoneNumber }, actor);
        // The patch sets only Name and UserDetail.City. The assert below expects the email from
        // the previous update to survive.
        await service.PatchUpdateAsync(app, user.Id, new UserPatchUpdateRequestModel { Name = "Renamed", UserDetail = new UserDetail { City = "Hue" } }, actor);
        var saved = await service.FindAsync(app, user.Id);
        Assert.Equal((email, "Renamed", "Hue", user.PhoneNumber), (saved.Email, saved.Name, saved.UserDetail.City, saved.PhoneNumber));
        // "User" is Model()'s name. Because the map keeps only the last save, this pair comes from
        // the patch, not from the earlier update.
        Assert.Equal(("User", "Renamed"), UserSavedHook.Names[user.Id]);
        // Moving to another user's email is refused just as it is at creation.
        var used = await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateAsync(app, user.Id, new UserUpdateRequestModel { Email = other.Email }, actor));
        Assert.Equal("EmailUsed", used.Message);

        var role = await UserData.Role(scope, app);
        var right = await UserData.Right(scope, app);
        // A single handler update renames the user and adds a role and a right through the ListAdd
        // fields.
        var updated = await handler.UpdateAsync(other.Id, new UserUpdateRequestModel { UserName = "renamed-" + other.UserName, ListAddRoleId = [role.Id], ListAddRightId = [right.Id] }, app);
        Assert.Equal(200, (int)updated.Code);
        Assert.Equal("renamed-" + other.UserName, (await service.FindAsync(app, other.Id)).UserName);
        Assert.Equal([role.Id], await scope.Get<IUserMapRoleService>().GetRolesByUserAsync(app, other.Id));
        Assert.True((await scope.Get<IRightMapUserHandler>().CheckRightMapUserAsync(other.Id, right.Id, app)).Data<bool>());

        // A blank user name finds nobody, not a user without a phone number.
        var noPhone = UserData.Model();
        noPhone.PhoneNumber = null;
        // This user has no phone number and stays in the application until the range delete near
        // the end.
        var noPhoneUser = await UserData.Create(scope, app, noPhone);
        var handlerEmail = TestServices.Unique("handler") + "@example.test";
        Assert.Equal(200, (int)(await handler.UpdateAsync(user.Id, new UserUpdateRequestModel { Email = handlerEmail }, app)).Code);
        Assert.Equal(handlerEmail, (await service.FindAsync(app, user.Id)).Email);

        // Deleting a user removes its role links and external logins.
        var linked = UserData.Model();
        linked.ListRoleIds = [role.Id];
        linked.UserExternalLogin = new UserExternalLoginModel { LoginProvider = "google", ProviderKey = TestServices.Unique("key") };
        var linkedUser = await UserData.Create(scope, app, linked);
        await service.DeleteAsync(app, linkedUser.Id, actor);
        Assert.DoesNotContain(linkedUser.Id, await scope.Get<IUserMapRoleService>().GetUserIdsByRoleAsync(app, role.Id));
        var again = UserData.Model();
        // The same provider and key are reused. The create is expected to succeed and the later
        // lookup to find the new user, so the deleted user's login must be gone.
        again.UserExternalLogin = linked.UserExternalLogin;
        var relinked = await UserData.Create(scope, app, again);
        Assert.Equal(relinked.Id, (await service.FindUserByLoginProviderAndKeyAsync(app, "google", linked.UserExternalLogin.ProviderKey)).Id);

        // Four spare users, one for each delete overload tested below.
        var more = new[] { await UserData.Create(scope, app), await UserData.Create(scope, app), await UserData.Create(scope, app), await UserData.Create(scope, app) };
        Assert.Equal(user.Id, (await service.DeleteAsync(app, user.Id, actor)).Id);
        Assert.Equal(more[0].Id, (await service.DeleteAsync(app, more[0].UserName, actor)).Id);
        // The range delete returns the deleted users, two here.
        Assert.Equal(2, (await service.DeleteAsync(app, [more[1].Id, more[2].Id], actor)).Count());
        Assert.Equal(200, (int)(await handler.DeleteAsync(app, other.Id)).Code);
        Assert.Equal(200, (int)(await handler.DeleteRangeAsync(app, [more[3].Id])).Code);
        // This removes the last of the nine users created in this test, so ListAllAsync below must
        // be empty.
        await service.DeleteAsync(app, [noPhoneUser.Id, relinked.Id], actor);
        Assert.Empty(await service.ListAllAsync(app));
        // The handler delete of other must also have dropped its role link.
        Assert.Empty(await scope.Get<IUserMapRoleService>().GetRolesByUserAsync(app, other.Id));
    }

    [Fact]
    public async Task Find_list_and_page_users_with_the_parent_application()
    {
        using var scope = TestServices.Scope();
        var (service, handler) = (scope.Get<IUserService>(), scope.Get<IUserHandler>());
        // Real application rows are needed here, because the service resolves the child's parent
        // from them.
        var parent = await UserData.App(scope);
        var app = await UserData.App(scope, parent);
        var role = await UserData.Role(scope, app);
        var model = UserData.Model();
        model.ListRoleIds = [role.Id];
        model.UserExternalLogin = new UserExternalLoginModel { LoginProvider = "google", ProviderKey = TestServices.Unique("key") };
        var user = await UserData.Create(scope, app, model);
        var second = await UserData.Create(scope, app);
        var parentUser = await UserData.Create(scope, parent);

        // All five finders must return the same user.
        Assert.All(new[]
        {
            await service.FindAsync(app, user.Id), await service.FindByUsernameAsync(app, model.UserName),
            await service.FindUserByEmailAsync(app, model.Email), await service.FindUserByPhoneNumberAsync(app, model.PhoneNumber),
            await service.FindUserByLoginProviderAndKeyAsync(app, "google", model.UserExternalLogin.ProviderKey)
        }, found => Assert.Equal(user.Id, found.Id));
        // A plain find is limited to the given application, so the parent's user is not found from
        // the child.
        Assert.Null(await service.FindAsync(app, parentUser.Id));
        Assert.Equal(2, (await service.ListAllAsync(app)).Count());
        // Ids from another application are dropped from the result rather than causing an error.
        Assert.Equal([user.Id], (await service.ListUsersAsync(app, [user.Id, parentUser.Id])).Select(x => x.Id));
        Assert.Equal([second.Id], (await service.ListAsync(app, new UserQueryModel { UserName = second.UserName })).Select(x => x.Id));
        // With a page size of 1, TotalRecords still counts both users of the application while
        // Content holds one.
        var page = await service.GetPageAsync(app, new UserQueryModel { CurrentPage = 1, PageSize = 1 });
        Assert.Equal((2, 1), (page.TotalRecords, page.Content.Count));
        // Only this call also includes the parent's user, giving three ids. They are compared in
        // sorted order, so the order the service returns them in does not matter.
        Assert.Equal(new[] { user.Id, second.Id, parentUser.Id }.Order(), (await service.ListAllIncludeParentAppAsync(app)).Select(x => x.Id).Order());

        // The handler's FindAsync takes no application id.
        Assert.Equal(user.Id, (await handler.FindAsync(user.Id)).Data<UserPasswordModel>().Id);
        Assert.Equal(user.Id, (await handler.FindByUserNameAsync(app, model.UserName)).Data<UserPasswordModel>().Id);
        Assert.Equal(user.Id, (await handler.FindByEmailAsync(app, model.Email)).Data<UserPasswordModel>().Id);
        // An unknown email comes back as a 404 response, not as an exception.
        Assert.Equal(404, (int)(await handler.FindByEmailAsync(app, "nobody@example.test")).Code);
        var detail = (await handler.GetDetail(user.Id, app)).Data<UserRoleDetailModel>();
        Assert.Equal([role.Id], detail.ListRole.Select(x => x.Id));
        Assert.Equal(2, (await handler.GetAllAsync(new UserQueryModel { ApplicationId = app })).Data<List<UserPasswordModel>>().Count);
        Assert.Equal(2, (await handler.GetPageAsync(new UserQueryModel { ApplicationId = app, PageSize = 1 })).Data<GALREVAN.Framework.Common.Pagination<UserPasswordModel>>().TotalRecords);
        // SearchAllApp widens the search so that, from the child, the parent application's user is
        // found by user name.
        var allApps = new UserQueryModel { ApplicationId = app, SearchAllApp = true, UserName = parentUser.UserName };
        Assert.Equal(parentUser.Id, (await handler.GetAllAsync(allApps)).Data<List<UserPasswordModel>>().Single().Id);
        // UserCollection is a shared instance. It is loaded first, and only then is the new user
        // name checked.
        UserCollection.Instance.LoadToHashSet();
        Assert.True(UserCollection.Instance.CheckName(model.UserName));

        // With only EnableSplitAppCode set, "code.name" is looked up in the application of that code.
        var splitApp = await UserData.Add(scope, new SystemApplication { Id = Guid.NewGuid(), Code = TestServices.Unique("app"), Name = "App" });
        var splitModel = UserData.Model();
        splitModel.UserName = splitApp.Code + ".ann";
        var splitUser = await UserData.Create(scope, splitApp.Id, splitModel);
        // Builds a second service provider whose configuration adds EnableSplitAppCode on top of
        // the test configuration. Services from the first scope are left unchanged.
        using var splitScope = TestServices.Build(new ConfigurationBuilder().AddConfiguration(TestServices.Configuration)
            .AddInMemoryCollection(new Dictionary<string, string> { ["EnableSplitAppCode"] = "true" }).Build()).CreateScope();
        // Guid.Empty is passed as the application, so the test relies on the code prefix in the
        // user name to pick the application.
        Assert.Equal(splitUser.Id, (await splitScope.Get<IUserService>().FindByUsernameAsync(Guid.Empty, splitModel.UserName)).Id);
    }

    [Fact]
    public async Task Username_email_and_phone_availability()
    {
        using var scope = TestServices.Scope();
        var (service, handler) = (scope.Get<IUserService>(), scope.Get<IUserHandler>());
        var app = Guid.NewGuid();
        var user = await UserData.Create(scope, app);

        // A user's own name counts as taken unless that user's id is given as the one to exclude.
        // An unused name is free.
        Assert.Equal(new[] { false, true, true }, new[] { await service.IsUsernameAvailability(app, user.UserName, null), await service.IsUsernameAvailability(app, user.UserName, user.Id), await service.IsUsernameAvailability(app, "free-name", null) });
        // The same email is free in a different application.
        Assert.Equal(new[] { false, true, true }, new[] { await service.IsEmailAvailability(app, user.Email, null), await service.IsEmailAvailability(app, user.Email, user.Id), await service.IsEmailAvailability(Guid.NewGuid(), user.Email, null) });
        Assert.Equal(new[] { false, true }, new[] { await service.IsPhoneNumberAvailability(app, user.PhoneNumber, null), await service.IsPhoneNumberAvailability(app, "0000", null) });
        // An empty user name is reported as unavailable.
        Assert.False(await service.IsUsernameAvailability(app, "", null));
        Assert.Equal(new[] { false, true }, new[] { (await handler.CheckUsernameAvailability(user.UserName, app)).Data<bool>(), (await handler.CheckUsernameAvailability(user.UserName, Guid.NewGuid())).Data<bool>() });
        Assert.Equal(new[] { false, true }, new[] { (await handler.CheckEmailAvailability(user.Email, app)).Data<bool>(), (await handler.CheckEmailAvailability("free@example.test", app)).Data<bool>() });
    }

    [Fact]
    public async Task Verify_password_right_wrong_unknown_and_locked()
    {
        using var scope = TestServices.Scope();
        var (service, handler) = (scope.Get<IUserService>(), scope.Get<IUserHandler>());
        var app = Guid.NewGuid();
        var user = await UserData.Create(scope, app);

        // Verification accepts a user name here and a user id on the next line.
        Assert.Equal(VerifyPasswordStatusEnum.Success, (await service.VerifyPasswordAsync(app, user.UserName, UserData.Password)).Status);
        Assert.Equal(VerifyPasswordStatusEnum.IncorrectPassword, (await service.VerifyPasswordAsync(app, user.Id, "wrong")).Status);
        Assert.Equal(VerifyPasswordStatusEnum.UserNotFound, (await service.VerifyPasswordAsync(app, "nobody", UserData.Password)).Status);
        Assert.Equal(200, (int)(await handler.AuthenticateAsync(app, user.UserName, UserData.Password)).Code);
        var wrong = await handler.AuthenticateAsync(app, user.UserName, "wrong");
        // The handler turns a wrong password into a 401 whose message is the status name.
        Assert.Equal((401, "IncorrectPassword"), ((int)wrong.Code, wrong.Message));
        Assert.Equal(404, (int)(await handler.AuthenticateAsync(app, "nobody", UserData.Password)).Code);

        // UpdateUserActiveAsync returns the updated user, which is passed straight to the
        // VerifyPasswordAsync overload that takes the entity.
        var locked = await service.UpdateUserActiveAsync(app, user.Id, false, UserData.Actor(app));
        Assert.Equal(VerifyPasswordStatusEnum.UserInActive, (await service.VerifyPasswordAsync(app, locked, UserData.Password)).Status);
        Assert.Equal("UsernameWasLocked", (await handler.AuthenticateAsync(app, user.UserName, UserData.Password)).Message);
    }

    [Fact]
    public async Task Change_and_force_password_activate_and_recall()
    {
        using var scope = TestServices.Scope();
        var (service, handler) = (scope.Get<IUserService>(), scope.Get<IUserHandler>());
        var app = Guid.NewGuid();
        var actor = UserData.Actor(app);
        var user = await UserData.Create(scope, app);
        // Always verifies by the user's id, so it checks whatever password was stored last.
        async Task<VerifyPasswordStatusEnum> Verify(string password) => (await service.VerifyPasswordAsync(app, user.Id, password)).Status;

        // Forcing a change sets the flag, and the normal change on the next line is expected to
        // clear it.
        Assert.True((await service.ForceChangePasswordAsync(app, user.Id, true, actor)).ForceChangePassword);
        Assert.False((await service.ChangePasswordAsync(app, user.Id, "Second#2", actor)).ForceChangePassword);
        Assert.Equal(VerifyPasswordStatusEnum.Success, await Verify("Second#2"));
        // On a wrong old password the handler throws a plain Exception with "PasswordMismatch"
        // instead of returning an error response.
        Assert.Equal("PasswordMismatch", (await Assert.ThrowsAsync<Exception>(() => handler.ChangePasswordAsync(user.Id, "wrong", "Third#3", app))).Message);
        // The three-argument form checks the old password first. The two-argument form on the next
        // line sets the new one without it.
        Assert.Equal(200, (int)(await handler.ChangePasswordAsync(user.Id, "Second#2", "Third#3", app)).Code);
        Assert.Equal(200, (int)(await handler.ChangePasswordAsync(user.Id, "Fourth#4", app)).Code);
        Assert.Equal(VerifyPasswordStatusEnum.Success, await Verify("Fourth#4"));

        Assert.False((await service.UpdateUserActiveAsync(app, user.Id, false, actor)).IsActive);
        Assert.True((await service.UpdateUserActiveAsync(app, user.Id, true, actor)).IsActive);
        Assert.Equal(200, (int)(await handler.UpdateActiveUser(app, user.Id, false)).Code);
        Assert.False((await service.FindAsync(app, user.Id)).IsActive);
        // A recall with true marks the user as deleted.
        Assert.True((await service.UpdateUserReCallAsync(app, user.Id, true, actor)).IsDeleted);
        // An unknown user id throws NotFoundException.
        await Assert.ThrowsAsync<GALREVAN.Framework.Common.Exceptions.NotFoundException>(() => service.ForceChangePasswordAsync(app, Guid.NewGuid(), true, actor));
    }

    [Fact]
    public async Task Failed_access_counts_up_to_the_limit_and_locks()
    {
        using var scope = TestServices.Scope();
        var service = scope.Get<IUserService>();
        var app = Guid.NewGuid();
        var user = await UserData.Create(scope, app);
        Assert.False(await service.IsLockedOutAsync(user));

        // Authentication:FailedPassCheck:FailedPassCountLimit is 3: the fourth failure locks.
        for (var i = 0; i < 3; i++) Assert.True((await service.UpdateUserFailedAccessAsync(app, user.Id)).Succeeded);
        // After three failures the count is 3 and the user is not yet locked out.
        Assert.Equal((3, false), ((await service.FindAsync(app, user.Id)).FailedPassCount, await service.IsLockedOutAsync(await service.FindAsync(app, user.Id))));
        // This is the overload that takes the entity. The user is re-fetched so it carries the
        // saved count of 3.
        await service.UpdateUserFailedAccessAsync(await service.FindAsync(app, user.Id));
        var locked = await service.FindAsync(app, user.Id);
        // The fourth failure both deactivates the user and makes IsLockedOutAsync true.
        Assert.Equal((4, false, true), (locked.FailedPassCount, locked.IsActive, await service.IsLockedOutAsync(locked)));

        // Resetting clears the counter and the last failure time, as the reloaded user shows.
        Assert.True((await service.ResetUserFailedAccessCountAsync(locked)).Succeeded);
        var reset = await service.FindAsync(app, user.Id);
        Assert.Equal((0, null), (reset.FailedPassCount, reset.LastFailedPassTime));
    }

    [Fact]
    public async Task Two_factor_code_from_the_secret_passes_and_OtpHelper_answers()
    {
        using var scope = TestServices.Scope();
        var service = scope.Get<IUserService>();
        var app = Guid.NewGuid();
        var model = UserData.Model();
        model.TwoFactorEnabled = true;
        var user = await UserData.Create(scope, app, model);
        // Creating with TwoFactorEnabled gave the user a base32 secret. The current TOTP is
        // computed from it with OtpNet.
        var code = new Totp(Base32Encoding.ToBytes(user.TwoFactorSecret)).ComputeTotp();
        // Adding 500000 modulo 1000000 always yields a different six-digit code, and "D6" keeps
        // leading zeros: for example, 500123 becomes 1000123 % 1000000 = 123, written "000123".
        var wrong = ((int.Parse(code) + 500000) % 1000000).ToString("D6");

        Assert.True(await service.IsTwoFactorEnabledAsync(app, user.Id));
        Assert.True(await service.Verify2FAAsync(app, user, code, "totp"));
        Assert.False(await service.Verify2FAAsync(app, user, wrong, "totp"));
        // ValidateOtp returns null when the code passes, and otherwise returns an error response.
        Assert.Null(await OtpHelper.ValidateOtp(app, service, user.Id, new OtpBaseRequestModel { OTP = code, TwoFactorProvider = "totp" }));
        Assert.Equal("OTPIsRequired", (await OtpHelper.ValidateOtp(app, service, user.Id, null, "totp")).Message);
        Assert.Equal("OTPProviderIsRequired", (await OtpHelper.ValidateOtp(app, service, user.Id, code, null)).Message);
        // The overload taking the entity reports a wrong code as 403.
        var invalid = await OtpHelper.ValidateOtp(app, service, user, wrong, "totp");
        Assert.Equal((403, "OTPIsInvalid"), ((int)invalid.Code, invalid.Message));
        Assert.Equal("UserNotFound", (await OtpHelper.ValidateOtp(app, service, Guid.NewGuid(), code, "totp")).Message);
        // For a user without two-factor, a null code and a null provider pass.
        Assert.Null(await OtpHelper.ValidateOtp(app, service, await UserData.Create(scope, app), null, null));
    }

    [Fact]
    public async Task Login_checks_expire_old_passwords_and_stop_over_the_failed_limit()
    {
        using var scope = TestServices.Scope();
        var service = scope.Get<IUserService>();
        // The checks are sorted by Order, and the test expects exactly two: the password-expiry
        // check first, then the failed-password check.
        var checks = scope.ServiceProvider.GetServices<IUserPrivilegeCheck>().OrderBy(x => x.Order).ToList();
        Assert.Equal([typeof(PrivilegeCheckPasswordExpired), typeof(PrivilegeCheckLoginFailedPass)], checks.Select(x => x.GetType()));
        var app = Guid.NewGuid();
        var actor = UserData.Actor(app);
        // Every check writes into one shared result, in order. A check may throw instead of
        // setting a status, which the last assert relies on.
        async Task<UserPrivilegeResultModel> Check(IdmUser user)
        {
            var result = new UserPrivilegeResultModel();
            foreach (var check in checks) await check.PrivilegeCheck(app, user, result);
            return result;
        }

        // Authentication:ValidPasswordTimeInMonth is 6.
        var old = await service.PatchUpdateAsync(app, (await UserData.Create(scope, app)).Id, new UserPatchUpdateRequestModel { LastChangePassword = DateTime.UtcNow.AddMonths(-7) }, actor);
        var expired = await Check(old);
        Assert.Equal((UserPrivilegeResultStatusEnum.NeedToChangePass, "AccountPasswordHasExpired"), (expired.Status, expired.Message));
        // Besides returning NeedToChangePass, the check is expected to have saved
        // ForceChangePassword on the user.
        Assert.True((await service.FindAsync(app, old.Id)).ForceChangePassword);

        var user = await UserData.Create(scope, app);
        // Each Check call starts from a new result. With a limit of 3 and no failures, 3 attempts
        // remain and the status is Ok.
        Assert.Equal((UserPrivilegeResultStatusEnum.Ok, 3), ((await Check(user)).Status, (await Check(user)).FailedPassCountRemain));
        // The count is changed only on the in-memory entity. The test expects the checks to read
        // it from the entity passed in: 3 - 1 = 2 remaining gives Warning.
        user.FailedPassCount = 1;
        Assert.Equal((UserPrivilegeResultStatusEnum.Warning, 2), ((await Check(user)).Status, (await Check(user)).FailedPassCountRemain));
        user.FailedPassCount = 4;
        // A count of 4 is over the limit of 3, so the check throws instead of returning a status.
        Assert.Equal("AccountWasLockDueToOverFailedPassCountLimit", (await Assert.ThrowsAsync<ArgumentException>(() => Check(user))).Message);
    }

    [Fact]
    public async Task External_login_is_found_by_email_and_provider_and_linked_to_a_user()
    {
        using var scope = TestServices.Scope();
        var service = scope.Get<IUserService>();
        var app = Guid.NewGuid();
        var user = await UserData.Create(scope, app);
        var key = TestServices.Unique("key");

        // The user exists but has no github login yet, so this lookup finds nothing.
        Assert.Null(await service.FindUserByEmailAndLoginProviderAsync(app, user.Email, "github"));
        // Here the email matches an existing user, so the github login with this key is attached
        // to that user rather than creating a new one.
        Assert.Equal(user.Id, (await service.GetOrCreateUserWithExternalLoginByEmailAsync(app, user.Email, "github", key, null)).Id);
        Assert.Equal(user.Id, (await service.FindUserByEmailAndLoginProviderAsync(app, user.Email, "github")).Id);
        Assert.Equal(user.Id, (await service.FindUserByLoginProviderAndKeyAsync(app, "github", key)).Id);
        // Repeating the call returns the same user. The Single assert below expects no second
        // login row to have been added.
        Assert.Equal(user.Id, (await service.GetOrCreateUserWithExternalLoginByEmailAsync(app, user.Email, "github", key, null)).Id);
        // An email that matches nobody gives null rather than a new user.
        Assert.Null(await service.GetOrCreateUserWithExternalLoginByEmailAsync(app, "nobody@example.test", "github", TestServices.Unique("key"), null));
        var login = Assert.Single(await scope.Get<AspNetUserLogins.IAspNetUserLoginRepository>().ListAllByUserIdAsync(user.Id));
        // The display name saved for the login is the provider name itself.
        Assert.Equal(("github", "github"), (login.LoginProvider, login.ProviderDisplayName));
    }
}
