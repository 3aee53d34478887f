/*
 * Exercises IRoleService and IRoleHandler, each test on its own new application id. The tests
 * create roles with parents, rights and auto-assignment, query them as a tree, list their users
 * and rights, rename them and delete them. Interceptor calls are observed by building RoleService
 * or UserMapRoleService by hand, with Heard as the only saved and deleted interceptor. The service
 * refuses a request by throwing ArgumentException, while the handler answers with a Response that
 * carries a status Code and a message.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

public class RolesTests
{
    private static readonly RequestUser Actor = new() { UserId = Guid.NewGuid() };

    /// <summary>
    /// Unwraps a handler response's Data and fails the test if the response is not a ResponseObject
    /// of T.
    /// </summary>
    private static T Data<T>(Response response) => Assert.IsAssignableFrom<ResponseObject<T>>(response).Data;

    [Fact]
    public async Task Roles_are_created_queried_as_a_tree_with_rights_and_users_updated_and_deleted()
    {
        var app = Guid.NewGuid();
        using var scope = TestServices.Scope();
        var roles = scope.Get<IRoleService>();
        var right = await scope.Get<IRightService>().SaveAsync(app, new RightModel { Code = TestServices.Unique("right"), Name = "Read" }, Actor);
        // Parent is the only auto-assignment role. Child is created through the list overload with
        // the right attached, and Leaf is placed under Child.
        var parent = await roles.CreateAsync(app, new RoleCreateModel { Code = TestServices.Unique("role"), Name = "Parent", Description = "", AutoAssignment = true }, Actor);
        var child = Assert.Single(await roles.CreateAsync(app, [new RoleCreateModel { Code = TestServices.Unique("role"), Name = "Child", Description = "", ParentId = parent.Id, ListAddRightId = [right.Id] }], Actor));
        var leaf = await roles.CreateAsync(app, new RoleCreateModel { Code = TestServices.Unique("role"), Name = "Leaf", Description = "", ParentId = child.Id }, Actor);
        var users = scope.Get<IUserRepository>();
        var active = await users.SaveAsync(app, new IdmUser { UserName = TestServices.Unique("user"), IsActive = true }, Actor.UserId);
        var inactive = await users.SaveAsync(app, new IdmUser { UserName = TestServices.Unique("user"), IsActive = false }, Actor.UserId);
        // Both users are added to Child, but only the active one counts for
        // ListActiveUsersInRoleAsync.
        await scope.Get<IUserMapRoleService>().AddUsersToRoleAsync(app, child.Id, [active.Id, inactive.Id], Actor);

        Assert.Equal("Parent", (await roles.FindAsync(app, parent.Id)).Name);
        Assert.Equal(child.Id, (await roles.FindRoleAsync(app, child.Code)).Id);
        Assert.Equal(2, (await roles.ListRoleAsync(app, [parent.Id, leaf.Id])).Count());
        Assert.Equal(3, (await roles.ListAllAsync(app)).Count());
        // The search is expected to ignore case, so "LEAF" finds the role named "Leaf".
        Assert.Equal(leaf.Id, Assert.Single(await roles.ListAllAsync(app, new RoleQueryModel { FullTextSearch = "LEAF" })).Id);
        // With 3 roles and PageSize 2, page 2 holds only the third record.
        var page = await roles.GetPageAsync(app, new RoleQueryModel { PageSize = 2, CurrentPage = 2 });
        Assert.Equal((3, 1), (page.TotalRecords, page.Content.Count));
        Assert.Equal(parent.Id, Assert.Single(await roles.ListAutoAssignmentRolesAsync(app)).Id);
        // Leaf's ancestors number 3, so the list holds Leaf itself besides Child and Parent.
        // Child's descendants likewise include Child.
        Assert.Equal(3, (await roles.GetAncestors(app, leaf.Id)).Count());
        Assert.Equal(new[] { child.Id, leaf.Id }.Order(), (await roles.GetDescendents(app, child.Id)).Select(x => x.Id).Order());
        Assert.Equal(right.Id, Assert.Single(await roles.ListRightsInRoleAsync(app, child.Id)).Id);
        Assert.Equal(right.Id, Assert.Single((await roles.GetRoleDetailAsync(app, child.Id)).ListRights).Id);
        // GetRoleDetailAsync throws for a missing role instead of returning null.
        Assert.Equal(RoleService.ErrorMessage_RoleNotExist, (await Assert.ThrowsAsync<ArgumentException>(() => roles.GetRoleDetailAsync(app, Guid.NewGuid()))).Message);
        Assert.Equal(2, (await roles.ListUsersInRoleAsync(app, child.Id)).Count());
        Assert.Equal(2, (await roles.ListUsersInRoleAsync(app, child.Code)).Count());
        Assert.Equal(active.Id, Assert.Single(await roles.ListActiveUsersInRoleAsync(app, child.Code)).Id);
        // The active user was added only to Child, yet Parent is expected among its roles as well.
        Assert.Equal(new[] { parent.Id, child.Id }.Order(), (await roles.ListRolesOfAnUserAsync(app, new RequestUser { UserId = active.Id })).Select(x => x.Id).Order());
        Assert.False(await roles.IsCodeAvailability(app, parent.Code, null));
        Assert.True(await roles.IsCodeAvailability(app, parent.Code, parent.Id));

        var heard = new Heard();
        // The update moves Leaf under Parent and renames it. The saved hook hears ModifyRole with
        // the new name.
        await ActivatorUtilities.CreateInstance<RoleService>(scope.ServiceProvider, new IRoleAfterSavedInterceptor[] { heard }, new IRoleAfterDeletedInterceptor[] { heard })
            .UpdateAsync(app, new RoleUpdateModel { Id = leaf.Id, Code = leaf.Code, Name = "Renamed", ParentId = parent.Id }, Actor);
        Assert.Equal(["saved ModifyRole[Renamed]"], heard);
        // After the move, Child's descendants hold only Child itself.
        Assert.Equal(child.Id, Assert.Single(await roles.GetDescendents(app, child.Id)).Id);
        Assert.Equal(leaf.Id, (await roles.DeleteAsync(app, leaf.Id, Actor)).Id);
        Assert.Equal(2, (await roles.DeleteAsync(app, [parent.Id, child.Id], Actor)).Count());
        Assert.Empty(await roles.ListAllAsync(app));

        // A role copied from another application gets its own id, though a right has its code.
        var copy = Assert.Single(await roles.CreateAsync(app, [new RoleCreateModel { ApplicationId = Guid.NewGuid(), Code = right.Code, Name = "Copy", Description = "", ListAddRightId = [right.Id] }], Actor));
        Assert.Equal(right.Id, Assert.Single(await roles.ListRightsInRoleAsync(app, copy.Id)).Id);
    }

    [Fact]
    public async Task A_role_code_used_in_the_application_is_refused()
    {
        var app = Guid.NewGuid();
        using var scope = TestServices.Scope();
        var roles = scope.Get<IRoleService>();
        var first = await roles.CreateAsync(app, new RoleCreateModel { Code = TestServices.Unique("role"), Name = "First" }, Actor);
        var second = await roles.CreateAsync(app, new RoleCreateModel { Code = TestServices.Unique("role"), Name = "Second" }, Actor);

        // The new code differs from First's code only by a leading space, and it is still refused.
        // The test therefore expects the space to be ignored when codes are compared.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => roles.UpdateAsync(app, new RoleUpdateModel { Id = second.Id, Code = " " + first.Code, Name = "Second" }, Actor));
        Assert.Equal(IRoleService.ErrorMessage_RoleCodeUsed, refused.Message);
        // The handler takes the role id as a separate argument and answers 400 with the same
        // message.
        var answer = await scope.Get<IRoleHandler>().UpdateAsync(second.Id, new RoleUpdateModel { Code = first.Code, Name = "Second" }, app, null);
        Assert.Equal((400, IRoleService.ErrorMessage_RoleCodeUsed), ((int)answer.Code, answer.Message));
        // Neither refused attempt changed the stored code.
        Assert.Equal(second.Code, (await roles.FindAsync(app, second.Id)).Code);
    }

    [Fact]
    public async Task Roles_are_handled_through_the_role_handler()
    {
        var app = Guid.NewGuid();
        var code = TestServices.Unique("role");
        using var scope = TestServices.Scope();
        var handler = scope.Get<IRoleHandler>();
        // The handler accepts a null actor id for create and update.
        var auto = Data<RoleModel>(await handler.CreateAsync(new RoleCreateModel { Code = code, Name = "Auto", AutoAssignment = true }, app, Actor.UserId));
        var other = Data<RoleModel>(await handler.CreateAsync(new RoleCreateModel { Code = code + "b", Name = "Other" }, app, null));
        var third = Data<RoleModel>(await handler.CreateAsync(new RoleCreateModel { Code = code + "c", Name = "Third" }, app, null));
        Assert.Equal(200, (int)(await handler.UpdateAsync(other.Id, new RoleUpdateModel { Code = code + "b", Name = "Renamed" }, app, Actor.UserId)).Code);

        Assert.Equal("Renamed", Data<RoleModel>(await handler.FindAsync(other.Id)).Name);
        // An unknown id is answered with 404.
        Assert.Equal(404, (int)(await handler.FindAsync(Guid.NewGuid())).Code);
        Assert.Equal(code, Data<RoleDetailModel>(await handler.GetDetail(auto.Id, app)).Code);
        var page = Data<Pagination<RoleModel>>(await handler.GetPageAsync(new RoleQueryModel { ApplicationId = app, PageSize = 2 }));
        Assert.Equal((3, 2), (page.TotalRecords, page.Content.Count));
        Assert.Equal(other.Id, Assert.Single(Data<List<RoleModel>>(await handler.GetAllAsync(new RoleQueryModel { ApplicationId = app, Code = code + "b" }))).Id);
        // The unfiltered lists cover every application in the shared database, so the test only
        // checks that they contain this test's role.
        Assert.Contains(Data<List<RoleModel>>(await handler.GetAllAsync()), x => x.Id == third.Id);
        Assert.Contains(Data<List<RoleModel>>(handler.GetAll()), x => x.Id == third.Id);
#pragma warning disable CS0618
        Assert.Equal(auto.Id, Assert.Single(await handler.GetAutoAssignmentRolesAsync(app)).Id);
        Assert.Equal(3, (await handler.GetRolesAsync(app)).Count);
#pragma warning restore CS0618

        Assert.Equal(200, (int)(await handler.DeleteAsync(third.Id)).Code);
        // DeleteRangeAsync removes both remaining roles, after which this application has none.
        Assert.Equal(200, (int)(await handler.DeleteRangeAsync([auto.Id, other.Id])).Code);
        Assert.Empty(Data<List<RoleModel>>(await handler.GetAllAsync(new RoleQueryModel { ApplicationId = app })));
    }
}

/// <summary>Records the handlers a service runs: "saved" or "deleted", then the message.</summary>
internal sealed class Heard : List<string>, IRoleAfterSavedInterceptor, IRoleAfterDeletedInterceptor, IUserRoleAfterSavedInterceptor, IUserRoleAfterDeletedInterceptor
{
    /// <summary>
    /// Every Heard reports Order 0. The role hooks and the user-role hooks write the same "saved"
    /// or "deleted" prefix, so the entries do not tell the two families apart.
    /// </summary>
    public int Order => 0;
    private Task Note(string kind, string message) { Add(kind + " " + message); return Task.CompletedTask; }
    Task IRoleAfterSavedInterceptor.Intercept(Guid app, IEnumerable<Guid> ids, string message, RequestUser actor) => Note("saved", message);
    Task IRoleAfterDeletedInterceptor.Intercept(Guid app, IEnumerable<Guid> ids, string message, RequestUser actor) => Note("deleted", message);
    Task IUserRoleAfterSavedInterceptor.Intercept(Guid app, IEnumerable<Guid> ids, string message, RequestUser actor) => Note("saved", message);
    Task IUserRoleAfterDeletedInterceptor.Intercept(Guid app, IEnumerable<Guid> ids, string message, RequestUser actor) => Note("deleted", message);
}
