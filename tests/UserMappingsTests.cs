/*
 * Tests the services and handlers that link users to roles, rights and applications, all against
 * the shared database. Each test makes its own applications, roles, rights and users through
 * UserData. It then checks the status codes, returned ids and error messages that the library
 * gives for new, repeated, unknown and removed links. AppLinkHook records its calls in a static
 * queue that lasts for the whole run, so the assertions look for one entry rather than counting
 * entries.
 */
using System.Collections.Concurrent;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

/// <summary>Records which hook family each change of a user's applications reaches.</summary>
public class AppLinkHook : IUserManageAppAfterSavedInterceptor, IUserManageAppAfterDeletedInterceptor
{
    /// <summary>
    /// Shared by all instances and kept for the whole run, so entries from earlier calls remain in
    /// the queue.
    /// </summary>
    public static readonly ConcurrentQueue<string> Calls = new();
    public int Order => 0;

    Task IUserManageAppAfterSavedInterceptor.Intercept(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor)
    {
        Calls.Enqueue("saved " + message);
        return Task.CompletedTask;
    }

    Task IUserManageAppAfterDeletedInterceptor.Intercept(Guid applicationId, IEnumerable<Guid> userIds, string message, RequestUser actor)
    {
        Calls.Enqueue("deleted " + message);
        return Task.CompletedTask;
    }
}

public class UserMappingsTests
{
    [Fact]
    public async Task UserMapRoleService_assigns_replaces_lists_and_deletes()
    {
        using var scope = TestServices.Scope();
        var service = scope.Get<IUserMapRoleService>();
        var app = Guid.NewGuid();
        var actor = UserData.Actor(app);
        var (r1, r2) = (await UserData.Role(scope, app), await UserData.Role(scope, app));
        var (u1, u2) = (await UserData.Create(scope, app), await UserData.Create(scope, app));
        // Returns a user's role ids, sorted so they compare as sets.
        async Task<Guid[]> RolesOf(Guid userId) => (await service.GetRolesByUserAsync(app, userId)).Order().ToArray();

        // Adding a role the user already holds throws a plain Exception with the message
        // UserRolesCannotBeAdded.
        Assert.Equal([r1.Id], await service.AddRolesToUserAsync(app, u1.Id, [r1.Id], actor));
        Assert.Equal("UserRolesCannotBeAdded", (await Assert.ThrowsAsync<Exception>(() => service.AddRolesToUserAsync(app, u1.Id, [r1.Id], actor))).Message);
        await service.AddUsersToRoleAsync(app, r2.Id, [u1.Id, u2.Id], actor);
        Assert.Equal(new[] { r1.Id, r2.Id }.Order(), await RolesOf(u1.Id));
        Assert.Equal(new[] { u1.Id, u2.Id }.Order(), (await service.GetUserIdsByRoleAsync(app, r2.Id)).Order());
        // u1 holds r1 and r2 and u2 holds r2, giving 3 maps.
        Assert.Equal(3, (await service.GetUsersByRolesAsync(app, [r1.Id, r2.Id])).Count());
        Assert.Equal(3, (await service.GetAllAsync(app)).Count());

        // Both updates replace existing maps: u1 drops r1, then r2 keeps only u2, which leaves u1
        // with no roles.
        await service.UpdateRolesOfAUserAsync(app, u1.Id, [r2.Id], actor);
        Assert.Equal([r2.Id], await RolesOf(u1.Id));
        await service.UpdateUsersOfARoleAsync(app, r2.Id, [u2.Id], actor);
        Assert.Equal([u2.Id], await service.GetUserIdsByRoleAsync(app, r2.Id));

        var newCode = TestServices.Unique("role");
        // With createRoleIfNotExists set, the unknown code makes a new role in the application,
        // which the query below finds by its code.
        await service.UpdateRolesOfAUserAsync(app, u1.Id, [r1.Code, newCode], actor, createRoleIfNotExists: true);
        var created = await scope.Get<UsersManagementDataContext>().Roles.SingleAsync(x => x.Code == newCode && x.ApplicationId == app);
        Assert.Equal(new[] { r1.Id, created.Id }.Order(), await RolesOf(u1.Id));

        // u1 does not hold r2, so only the map to the new role is deleted and returned.
        Assert.Equal([created.Id], await service.DeleteRolesOfUserAsync(app, u1.Id, [created.Id, r2.Id], actor));
        // u1 left r2 in the update above, so only u2 is removed. The next call, with nothing left
        // to delete, throws UserRolesCannotBeDeleted.
        Assert.Equal([u2.Id], await service.DeleteUsersInRoleAsync(app, r2.Id, [u1.Id, u2.Id], actor));
        Assert.Equal("UserRolesCannotBeDeleted", (await Assert.ThrowsAsync<Exception>(() => service.DeleteUsersInRoleAsync(app, r2.Id, [u2.Id], actor))).Message);

        var heard = new Heard();
        // Heard is this instance's only interceptor, and its other constructor arguments come from
        // the container.
        var heardService = ActivatorUtilities.CreateInstance<UserMapRoleService>(scope.ServiceProvider, new IUserRoleAfterSavedInterceptor[] { heard }, new IUserRoleAfterDeletedInterceptor[] { heard });
        // u1 already holds r1, so only u2's map is added and the saved hook runs once.
        Assert.Single(await heardService.AddUserMapRoleAsync(app, [new IdmUserMapRole { RoleId = r1.Id, UserId = u1.Id }, new IdmUserMapRole { RoleId = r1.Id, UserId = u2.Id }], actor));
        Assert.StartsWith("saved ", Assert.Single(heard));
        // Afterwards r1 lists only u2, so u1's map to r1 is gone.
        await service.UpdateUserMapRoleAsync(app, [new IdmUserMapRole { RoleId = r1.Id, UserId = u2.Id }], actor);
        Assert.Equal([u2.Id], await service.GetUserIdsByRoleAsync(app, r1.Id));
        Assert.Single(await service.DeleteUserMapRoleAsync(app, [new IdmUserMapRole { RoleId = r1.Id, UserId = u2.Id }], actor));
        await service.AddRolesToUserAsync(app, u2.Id, [r2.Id], actor);
        // The single-map delete returns the removed map, and it throws once that map is gone.
        Assert.Equal(r2.Id, (await service.DeleteUserMapRoleAsync(app, r2.Id, u2.Id, actor)).RoleId);
        Assert.Equal("UserRolesCannotBeDeleted", (await Assert.ThrowsAsync<Exception>(() => service.DeleteUserMapRoleAsync(app, r2.Id, u2.Id, actor))).Message);
        Assert.Empty(await service.GetAllAsync(app));

        var repository = scope.Get<IUserMapRoleRepository>();
        // The repository adds both maps, since both were deleted above, and returns the user ids
        // or maps it removes.
        Assert.Equal(2, (await repository.AddUserMapRoleAsync(app, [new IdmUserMapRole { RoleId = r1.Id, UserId = u1.Id }, new IdmUserMapRole { RoleId = r1.Id, UserId = u2.Id }], actor.UserId)).Count());
        Assert.Equal([u1.Id], await repository.DeleteUsersInRoleAsync(app, r1.Id, [u1.Id], actor));
        Assert.Single(await repository.DeleteUserMapRoleAsync(app, [new IdmUserMapRole { RoleId = r1.Id, UserId = u2.Id }]));
    }

    [Fact]
    public async Task UserMapRoleHandler_adds_users_to_roles_with_their_rights()
    {
        using var scope = TestServices.Scope();
        var (handler, rights) = (scope.Get<IUserMapRoleHandler>(), scope.Get<IRightMapUserHandler>());
        var parent = await UserData.App(scope);
        // app is created with parent passed in, and the system-role update and the parent-app
        // lookup below both use that pair.
        var app = await UserData.App(scope, parent);
        var actorId = Guid.NewGuid();
        var (r1, r2) = (await UserData.Role(scope, app), await UserData.Role(scope, app));
        var right = await UserData.Right(scope, app);
        // r1 carries the right, so adding a user to r1 is expected to grant that right too.
        await UserData.Add(scope, new IdmRightMapRole { RoleId = r1.Id, RightId = right.Id, ApplicationId = app });
        var (u1, u2) = (await UserData.Create(scope, app), await UserData.Create(scope, app));
        async Task<bool> HasRight(Guid userId) => (await rights.CheckRightMapUserAsync(userId, right.Id, app)).Data<bool>();
        async Task<Guid[]> RolesOf(Guid userId, Guid appId) => (await scope.Get<IUserMapRoleService>().GetRolesByUserAsync(appId, userId)).Order().ToArray();

        Assert.Equal(200, (int)(await handler.AddUserMapRoleAsync(r1.Id, u1.Id, app, app, actorId)).Code);
        // Adding the same user-role pair a second time answers 400.
        Assert.Equal(400, (int)(await handler.AddUserMapRoleAsync(r1.Id, u1.Id, app, app, actorId)).Code);
        Assert.True(await HasRight(u1.Id));
        // The list repeats u2 and holds the already-mapped u1 and an unknown id, yet the call
        // answers 200.
        Assert.Equal(200, (int)(await handler.AddUserMapRoleAsync(r1.Id, [u1.Id, u2.Id, u2.Id, Guid.NewGuid()], app, app, actorId)).Code);
        Assert.True(await HasRight(u2.Id));
        // u1 and u2 each have exactly one row for the right, so the count is 2.
        Assert.Equal(2, await scope.Get<UsersManagementDataContext>().RightMapUser.CountAsync(x => x.RightId == right.Id));
        // The call succeeds even though u1 already holds r1, and afterwards u1 holds both roles.
        Assert.Equal(200, (int)(await handler.AddUserMapRoleAsync([r1.Id, r2.Id], u1.Id, app, app, actorId)).Code);
        Assert.Equal(new[] { r1.Id, r2.Id }.Order(), await RolesOf(u1.Id, app));
        Assert.True((await handler.CheckRoleMapUserAsync(u1.Id, r2.Id, app)).Data<bool>());
        Assert.Equal(2, (await handler.GetRoleMapUserAsync(u1.Id, app)).Data<List<RoleModel>>().Count);
        Assert.Equal(new[] { u1.Id, u2.Id }.Order(), (await handler.GetUserMapRoleAsync(r1.Id, app)).Order());

        // Removing u1 from r1 also takes away the right that r1 gave.
        Assert.Equal(200, (int)(await handler.DeleteUserMapRoleAsync(r1.Id, u1.Id, app)).Code);
        Assert.False(await HasRight(u1.Id));
        Assert.Equal(200, (int)(await handler.DeleteUserMapRoleAsync(r1.Id, [u2.Id], app)).Code);
        Assert.Equal(200, (int)(await handler.DeleteUserMapRoleAsync([r2.Id], u1.Id, app)).Code);
        // Removing the same pair a second time answers 400.
        Assert.Equal(400, (int)(await handler.DeleteUserMapRoleAsync([r2.Id], u1.Id, app)).Code);
        Assert.False((await handler.CheckRoleMapUserAsync(u1.Id, r2.Id, app)).Data<bool>());

        Assert.Equal(200, (int)(await handler.UpdateUserMapRoleAsync([r1.Id, r2.Id], u2.Id, app, app, actorId)).Code);
        // The handler's update replaces u2's roles in app, leaving only r2.
        Assert.Equal(200, (int)(await handler.UpdateUserMapRoleAsync([r2.Id], u2.Id, app, app, actorId)).Code);
        Assert.Equal([r2.Id], await RolesOf(u2.Id, app));
        // u2 now holds r2 in parent as well, although r2 was created in app.
        Assert.Equal(200, (int)(await handler.UpdateSystemRoleMapAppsAsync(u2.Id, [app, parent], [r2.Id])).Code);
        Assert.Equal([r2.Id], await RolesOf(u2.Id, parent));
        // An update in app leaves the roles held in parent unchanged.
        Assert.Equal(200, (int)(await handler.UpdateUserMapRoleAsync([r1.Id], u2.Id, app, app, actorId)).Code);
        Assert.Equal([r2.Id], await RolesOf(u2.Id, parent));

        var parentRole = await UserData.Role(scope, parent);
        await scope.Get<IUserMapRoleService>().AddRolesToUserAsync(parent, u1.Id, [parentRole.Id], UserData.Actor(parent));
        // By now u1 holds no roles in app, so only parentRole, which u1 holds in parent, is
        // returned.
        Assert.Equal([parentRole.Id], (await handler.GetRoleMapUserIncludeParentAppAsync(u1.Id, app)).Data<List<RoleModel>>().Select(x => x.Id));
    }

    [Fact]
    public async Task RightMapUserHandler_grants_toggles_lists_and_revokes_rights()
    {
        using var scope = TestServices.Scope();
        var handler = scope.Get<IRightMapUserHandler>();
        var app = Guid.NewGuid();
        var (right1, right2) = (await UserData.Right(scope, app), await UserData.Right(scope, app));
        var (u1, u2) = (await UserData.Create(scope, app), await UserData.Create(scope, app));
        async Task<bool> Has(Guid userId, Guid rightId) => (await handler.CheckRightMapUserAsync(userId, rightId, app)).Data<bool>();

        Assert.Equal(200, (int)(await handler.AddRightMapUserAsync(u1.Id, right1.Id, app, app, null)).Code);
        // right1 is already granted to u1, yet the call still answers 200.
        Assert.Equal(200, (int)(await handler.AddRightMapUserAsync(u1.Id, [right1.Id, right2.Id], app, app, null)).Code);
        Assert.Equal(200, (int)(await handler.AddRightMapUserAsync([u1.Id, u2.Id], right2.Id, app, app, null)).Code);
        // Each call with an unknown right answers 400 with the message RightsNotExist; one call
        // supplies the message and the other the code.
        Assert.Equal(("RightsNotExist", 400), ((await handler.AddRightMapUserAsync(u1.Id, Guid.NewGuid(), app, app, null)).Message, (int)(await handler.AddRightMapUserAsync(u1.Id, Guid.NewGuid(), app, app, null)).Code));
        Assert.Equal(new[] { right1.Id, right2.Id }.Order(), (await handler.GetRightMapUserAsync(u1.Id, app)).Data<List<BaseRightModelOfUser>>().Select(x => x.Id).Order());
        Assert.Equal(new[] { u1.Id, u2.Id }.Order(), (await handler.GetUserMapRightAsync(right2.Id, app)).Data<List<UserBaseModel>>().Select(x => x.Id).Order());
        // The overload without an application id also finds the grant.
        Assert.True((await handler.CheckRightMapUserAsync(u2.Id, right2.Id)).Data<bool>());

        // Passing false switches the grant off and passing true switches it back on, as the checks
        // show.
        await handler.ToggleRightMapUserAsync(u1.Id, right1.Id, app, false, app, null);
        Assert.False(await Has(u1.Id, right1.Id));
        await handler.ToggleRightMapUserAsync([u1.Id], [right1.Id], app, true, app, null);
        Assert.True(await Has(u1.Id, right1.Id));

        Assert.Equal(200, (int)(await handler.DeleteRightMapUserAsync(u1.Id, right1.Id, app)).Code);
        Assert.Equal(200, (int)(await handler.DeleteRightMapUserAsync([u1.Id, u2.Id], right2.Id, app)).Code);
        // Both of u1's grants were removed above, so this call answers RightNotGranted.
        Assert.Equal("RightNotGranted", (await handler.DeleteRightMapUserAsync(u1.Id, [right1.Id, right2.Id], app)).Message);
        Assert.Empty((await handler.GetRightMapUserAsync(u1.Id, app)).Data<List<BaseRightModelOfUser>>());

        // A right the user holds through a role stays when the direct grant goes, and the grant
        // stays when the role goes.
        var role = await UserData.Role(scope, app);
        await UserData.Add(scope, new IdmRightMapRole { RoleId = role.Id, RightId = right1.Id, ApplicationId = app });
        await scope.Get<IUserMapRoleHandler>().AddUserMapRoleAsync(role.Id, u1.Id, app, app, null);
        await handler.AddRightMapUserAsync(u1.Id, right1.Id, app, app, null);
        await handler.DeleteRightMapUserAsync(u1.Id, right1.Id, app);
        Assert.True(await Has(u1.Id, right1.Id));
        await handler.AddRightMapUserAsync(u1.Id, right1.Id, app, app, null);
        await scope.Get<IUserMapRoleHandler>().DeleteUserMapRoleAsync(role.Id, u1.Id, app);
        Assert.True(await Has(u1.Id, right1.Id));

        var other = Guid.NewGuid();
        // No application was created with the id other. u2 gets right2 again in app and also in
        // other.
        Assert.Equal(200, (int)(await handler.UpdateSystemRightMapAppsAsync(u2.Id, [app, other], [right2.Id])).Code);
        Assert.True(await Has(u2.Id, right2.Id));
        Assert.True((await handler.CheckRightMapUserAsync(u2.Id, right2.Id, other)).Data<bool>());
    }

    [Fact]
    public async Task Users_are_linked_to_child_applications_and_back()
    {
        using var scope = TestServices.Scope();
        var (userApps, manageApps) = (scope.Get<IUserAppService>(), scope.Get<IUserManageAppService>());
        var parent = await UserData.App(scope);
        var (c1, c2, stranger) = (await UserData.App(scope, parent), await UserData.App(scope, parent), await UserData.App(scope));
        var actor = UserData.Actor(parent);
        var user = await UserData.Create(scope, parent);
        // requestUser carries the user's own id for the lookups that ask which applications the
        // user reaches.
        var requestUser = UserData.Actor(parent);
        requestUser.UserId = user.Id;

        // parent is left out of the result, so only the two child ids come back.
        Assert.Equal([c1, c2], await userApps.AddApplicationsToUserAsync(parent, user.Id, [parent, c1, c2], actor));
        // stranger was created without parent, and linking the user to it is refused.
        Assert.Equal("UserCanManageChildrenApplicationOnly", (await Assert.ThrowsAsync<ArgumentException>(() => userApps.AddApplicationToUserAsync(parent, user.Id, stranger, actor))).Message);
        var apps = (await userApps.GetApplicationByUserAsync(parent, requestUser)).ToList();
        // parent is listed beside both children.
        Assert.Equal(new[] { parent, c1, c2 }.Order(), apps.Select(x => x.Id).Order());
        Assert.Equal([user.Id], (await userApps.GetApplicationUsersAsync(c1)).Select(x => x.Id));
        Assert.Equal(user.Id, (await userApps.GetUserByApplicationModel(apps)).Single(x => x.Id == c1).ListUsers.Single().UserId);
        // The user, created in parent, is found through c1 once linked to it.
        Assert.Equal(user.Id, (await scope.Get<IUserService>().FindAsync(c1, user.Id)).Id);

        await userApps.RemoveApplicationFromUserAsync(parent, user.Id, c1, actor);
        Assert.Empty(await userApps.GetApplicationUsersAsync(c1));
        // These entries come from the userApps calls above, all made before any manageApps call.
        // The saved message lists every requested id, parent included.
        Assert.Contains($"saved AddApplicationsToUser[appIds:{parent},{c1},{c2}][username:{user.UserName}]", AppLinkHook.Calls);
        Assert.Contains($"deleted RemoveApplicationFromUser[appId:{c1}][userId:{user.Id}]", AppLinkHook.Calls);
        Assert.Equal([c1], await userApps.UpdateUserApplicationsAsync(parent, user.Id, [c1], actor));
        // A rejected id leaves the links as they were.
        await Assert.ThrowsAsync<ArgumentException>(() => userApps.UpdateUserApplicationsAsync(parent, user.Id, [c2, stranger], actor));
        Assert.Equal([user.Id], (await userApps.GetApplicationUsersAsync(c1)).Select(x => x.Id));
        // UpdateApplicationUsersAsync returns the id of the application it updated.
        Assert.Equal([c2], await userApps.UpdateApplicationUsersAsync(parent, c2, [user.Id], actor));
        Assert.Single(await userApps.RemoveApplicationUserAsync(c2, [user.Id], actor));
        // Only c1 is linked by now, so one link is removed.
        Assert.Single(await userApps.RemoveAllApplicationsFromUserAsync(parent, user.Id, actor));
        Assert.Empty(await userApps.GetApplicationUsersAsync(c1));

        // manageApps repeats the same flow without an actor, and it refuses stranger with the same
        // message.
        Assert.Equal([c1, c2], await manageApps.AddApplicationsToUserAsync(parent, user.Id, [c1, c2]));
        Assert.Equal("UserCanManageChildrenApplicationOnly", (await Assert.ThrowsAsync<ArgumentException>(() => manageApps.AddApplicationToUserAsync(parent, user.Id, stranger))).Message);
        var managed = (await manageApps.GetApplicationByUserAsync(parent, requestUser)).ToList();
        Assert.Equal(new[] { parent, c1, c2 }.Order(), managed.Select(x => x.Id).Order());
        Assert.Equal(user.Id, (await manageApps.GetUserByApplicationModel(managed)).Single(x => x.Id == c2).ListUsers.Single().UserId);
        await manageApps.RemoveApplicationFromUserAsync(parent, user.Id, c1);
        // c1 was removed just before, so only the link to c2 remains to be removed.
        Assert.Single(await manageApps.RemoveAllApplicationsFromUserAsync(parent, user.Id));
    }
}
