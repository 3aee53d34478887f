/*
 * Exercises rights, right-to-role maps and the rights that users gain through roles, against the
 * PostgreSQL database that TestServices prepares. Each test seeds its own application id with
 * Seed, so rows written by other tests never match its queries. Every call passes that id and the
 * shared Actor. Maps are driven through IRightMapRoleService, which returns entities or null, and
 * through IRightMapRoleHandler, whose Response Code is compared with 200 or 400. The group test
 * reads the RightMapUser table directly to see which user-right rows the handler writes.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

public class RightsTests
{
    /// <summary>
    /// One actor serves every call in this class; where a method takes only a user id, its UserId
    /// is passed instead.
    /// </summary>
    private static readonly RequestUser Actor = new() { UserId = Guid.NewGuid() };

    /// <summary>A new application with the given numbers of rights and roles.</summary>
    private static async Task<(Guid App, RightModel[] Rights, RoleModel[] Roles)> Seed(IServiceScope scope, int rights, int roles)
    {
        var app = Guid.NewGuid();
        // Codes come from TestServices.Unique because the database lasts for the whole run. Names
        // carry the index, so a full-text search for "right 1" can pick out a single right.
        var saved = await scope.Get<IRightService>().SaveAsync(app,
            Enumerable.Range(0, rights).Select(i => new RightModel { Code = TestServices.Unique("right"), Name = "Right " + i }).ToList(), Actor);
        var created = await scope.Get<IRoleService>().CreateAsync(app,
            Enumerable.Range(0, roles).Select(i => new RoleCreateModel { Code = TestServices.Unique("role"), Name = "Role " + i }).ToList(), Actor);
        return (app, saved.ToArray(), created.ToArray());
    }

    [Fact]
    public async Task Rights_are_saved_found_listed_paged_mapped_and_deleted()
    {
        using var scope = TestServices.Scope();
        var (app, r, roles) = await Seed(scope, 3, 1);
        var rights = scope.Get<IRightService>();
        // Renaming the model returned by FindAsync and saving it updates the row, as the lookup by
        // code then confirms.
        var update = await rights.FindAsync(app, r[0].Id);
        update.Name = "Renamed";
        await rights.SaveAsync(app, update, Actor);
        Assert.Equal("Renamed", (await rights.FindByCodeAsync(app, r[0].Code)).Name);
        Assert.Equal(3, (await rights.ListAllAsync(app)).Count());
        Assert.Equal(2, (await rights.ListAsync(app, [r[0].Id, r[1].Id])).Count());
        Assert.Equal(r[1].Id, Assert.Single(await rights.ListAllAsync(app, new RightQueryModel { Code = r[1].Code })).Id);
        // All three rights still match "right" through their codes, even though r0 is now named
        // "Renamed". With PageSize 2, the first page holds 2 of the 3 records.
        var page = await rights.GetPageAsync(app, new RightQueryModel { FullTextSearch = "right", PageSize = 2 });
        Assert.Equal((3, 2), (page.TotalRecords, page.Content.Count));
        // The rights have no description.
        Assert.Equal(r[1].Id, Assert.Single((await rights.GetPageAsync(app, new RightQueryModel { FullTextSearch = "right 1" })).Content).Id);
        Assert.Equal(r[1].Id, Assert.Single(await rights.ListAllAsync(app, new RightQueryModel { FullTextSearch = "right 1" })).Id);
        // The repository receives an IdmRight with no id but with r2's code. It updates r2 instead
        // of adding a row, so FindAsync by r2's id then returns "Again".
        await scope.Get<IRightRepository>().SaveAsync(app, new IdmRight { Code = r[2].Code, Name = "Again" }, Actor.UserId);
        Assert.Equal("Again", (await rights.FindAsync(app, r[2].Id)).Name);
        // A code counts as taken unless its only holder is the id passed last, so a right may keep
        // its own code.
        Assert.False(await rights.IsCodeAvailable(app, r[0].Code, null));
        Assert.True(await rights.IsCodeAvailable(app, r[0].Code, r[0].Id));

        // r0 and r1 are mapped to the single role. The lookups below accept either right ids or
        // right codes, and role codes lead back to the mapped rights.
        await scope.Get<IRightMapRoleService>().AddRightsToRoleAsync(app, roles[0].Id, [r[0].Id, r[1].Id], Actor);
        Assert.Equal(roles[0].Id, Assert.Single(await rights.ListRolesByRightsAsync(app, [r[1].Id])).Id);
        Assert.Equal(roles[0].Id, Assert.Single(await rights.ListRolesByRightsAsync(app, [r[0].Code])).Id);
        Assert.Equal(new[] { r[0].Id, r[1].Id }.Order(), (await rights.ListRightsByListRoleCodeAsync(app, [roles[0].Code])).Select(x => x.Id).Order());

        // A delete returns the removed right and the bulk overload returns the removed list.
        // Deleting the same id a second time returns null rather than throwing.
        Assert.Equal(r[0].Id, (await rights.DeleteAsync(app, r[0].Id, Actor.UserId)).Id);
        Assert.Equal(2, (await rights.DeleteAsync(app, [r[1].Id, r[2].Id], Actor.UserId)).Count());
        Assert.Null(await rights.DeleteAsync(app, r[0].Id, Actor.UserId));
        Assert.Null(await rights.FindAsync(app, r[0].Id));
        Assert.Empty(await rights.ListAllAsync(app));

        // A right without a code is updated in place when saved beside a new one.
        var plain = await rights.SaveAsync(app, new RightModel { Name = "Plain" }, Actor);
        plain.Name = "Plain again";
        // plain carries the id from its first save, and the total of 2 shows that no copy of it
        // was added.
        await rights.SaveAsync(app, [new RightModel { Code = TestServices.Unique("right"), Name = "New" }, plain], Actor);
        Assert.Equal(2, (await rights.ListAllAsync(app)).Count());
        Assert.Equal("Plain again", (await rights.FindAsync(app, plain.Id)).Name);
    }

    /// <summary>
    /// Sorts ids so that two sets compare equal whatever order the services return them in.
    /// </summary>
    private static Guid[] Ids(IEnumerable<Guid> ids) => ids.Order().ToArray();

    [Fact]
    public async Task Rights_are_mapped_to_roles_through_the_service()
    {
        using var scope = TestServices.Scope();
        var (app, r, roles) = await Seed(scope, 3, 2);
        var hooks = new Hooks();
        // The service is built by hand so that Hooks is its only saved and deleted interceptor.
        // Every other constructor argument still comes from the container.
        var maps = ActivatorUtilities.CreateInstance<Services.RightMapRoleService>(scope.ServiceProvider,
            new Services.IRightMapRoleAfterSavedInterceptor[] { hooks }, new Services.IRightMapRoleAfterDeletedInterceptor[] { hooks });
        // The third map names a right that does not exist, so only 2 maps are added.
        var added = await maps.AddRightMapRoleAsync(app, [new() { RoleId = roles[0].Id, RightId = r[0].Id }, new() { RoleId = roles[1].Id, RightId = r[1].Id }, new() { RoleId = roles[0].Id, RightId = Guid.NewGuid() }], Actor);
        Assert.Equal(2, added.Count());
        await maps.AddRightsToRoleAsync(app, roles[0].Id, [r[1].Id, r[2].Id], Actor);
        await maps.AddRoleToRightAsync(app, [roles[1].Id], r[0].Id, Actor);
        // Each saved message names the operation and the number of maps it stored: 2, then r1 and
        // r2 for roles[0], then roles[1] for r0.
        Assert.Equal(["saved AddRightMapRole[2]", "saved AddRightsToRole[2]", "saved AddRoleToRight[1]"], hooks.Seen);
        Assert.Equal(Ids(r.Select(x => x.Id)), Ids(await maps.GetRightsByRoleAsync(app, roles[0].Id)));
        // roles[0] now holds r0, r1 and r2, and roles[1] holds r1 and r0, giving 3 + 2 = 5.
        Assert.Equal(5, (await maps.GetRightsByRoleAsync(app, roles.Select(x => x.Id))).Count());
        Assert.Equal(Ids(roles.Select(x => x.Id)), Ids(await maps.GetRolesByRightsAsync(app, [r[0].Id])));

        // The update replaces the rights of roles[0], so r2 is dropped from it.
        await maps.UpdateRightsOfARoleAsync(app, roles[0].Id, [r[0].Id, r[1].Id], Actor);
        Assert.Equal(Ids([r[0].Id, r[1].Id]), Ids(await maps.GetRightsByRoleAsync(app, roles[0].Id)));
        Assert.Equal(r[0].Id, (await maps.DeleteRightMapRoleAsync(app, roles[0].Id, r[0].Id)).RightId);
        // Deleting a map that is already gone returns null.
        Assert.Null(await maps.DeleteRightMapRoleAsync(app, roles[0].Id, r[0].Id));
        // Only r1 is still mapped to roles[0], because r2 went in the update, so one map is
        // removed.
        Assert.Single(await maps.DeleteRightMapRoleAsync(app, roles[0].Id, [r[1].Id, r[2].Id]));
        // The r0 map of roles[0] was deleted above, so only the map from roles[1] is left to
        // remove.
        Assert.Single(await maps.DeleteRightMapRoleAsync(app, [roles[0].Id, roles[1].Id], r[0].Id));
        Assert.Single(await maps.DeleteRightMapRoleAsync(app, [new IdmRightMapRole { RoleId = roles[1].Id, RightId = r[1].Id }]));
        Assert.Empty(await maps.GetAllAsync(app));
    }

    [Fact]
    public async Task Rights_are_mapped_to_roles_through_the_handler()
    {
        using var scope = TestServices.Scope();
        var (app, r, roles) = await Seed(scope, 3, 2);
        var handler = scope.Get<IRightMapRoleHandler>();
        // Unwraps the Data of a response and fails the test if the response is not a
        // ResponseObject of T.
        async Task<T> Data<T>(Task<Response> response) => Assert.IsAssignableFrom<ResponseObject<T>>(await response).Data;

        Assert.Equal(200, (int)(await handler.AddRightMapRoleAsync(roles[0].Id, r[0].Id, app, null, Actor.UserId)).Code);
        // Adding the same map a second time is answered with 400.
        Assert.Equal(400, (int)(await handler.AddRightMapRoleAsync(roles[0].Id, r[0].Id, app, null, Actor.UserId)).Code);
        Assert.Equal(200, (int)(await handler.AddRightsMapRoleAsync(roles[0].Id, [r[1].Id], app, null, Actor.UserId)).Code);
        // The handler's update is expected to keep r0 and r1 mapped beside r2, because the list
        // for roles[0] below still holds all three rights.
        Assert.Equal(200, (int)(await handler.UpdateRightsMapRoleAsync(roles[0].Id, [r[2].Id], app, Actor.UserId)).Code);
        Assert.Equal(200, (int)(await handler.AddRightMapRoleAsync([roles[1].Id], r[2].Id, app, null, Actor.UserId)).Code);
        // An unknown right id is answered with 400.
        Assert.Equal(400, (int)(await handler.AddRightMapRoleAsync([roles[1].Id], Guid.NewGuid(), app, null, Actor.UserId)).Code);

        Assert.Equal(Ids(r.Select(x => x.Id)), Ids((await Data<IList<RightModel>>(handler.GetRightMapRoleAsync(roles[0].Id, app))).Select(x => x.Id)));
        // roles[0] holds three rights and roles[1] holds r2, giving 4.
        Assert.Equal(4, (await Data<IList<BaseRightModel>>(handler.GetRightMapRolesAsync(roles.Select(x => x.Id), app))).Count);
        Assert.Equal(Ids(roles.Select(x => x.Id)), Ids((await Data<IList<BaseRoleModel>>(handler.GetRoleMapRightAsync(r[2].Id, app))).Select(x => x.Id)));
        Assert.True(await Data<bool>(handler.CheckRightMapRoleAsync(roles[1].Id, r[2].Id, app)));

        Assert.Equal(200, (int)(await handler.DeleteRightMapRoleAsync(roles[0].Id, r[0].Id, app)).Code);
        Assert.Equal(200, (int)(await handler.DeleteRightMapRoleAsync(roles[0].Id, [r[1].Id], app)).Code);
        // This call removes r2 from both roles, so the check for roles[1] and r2 turns false.
        Assert.Equal(200, (int)(await handler.DeleteRightMapRoleAsync([roles[0].Id, roles[1].Id], r[2].Id, app)).Code);
        Assert.False(await Data<bool>(handler.CheckRightMapRoleAsync(roles[1].Id, r[2].Id, app)));
        Assert.Empty(await Data<IList<RightModel>>(handler.GetRightMapRoleAsync(roles[0].Id, app)));
    }

    [Fact]
    public async Task Rights_granted_to_groups_reach_each_member_once()
    {
        using var scope = TestServices.Scope();
        var (app, r, g) = await Seed(scope, 3, 4);
        var (handler, maps) = (scope.Get<IRightMapRoleHandler>(), scope.Get<IRightMapRoleService>());
        var (u1, u2, u3, u4) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var rows = scope.Get<UsersManagementDataContext>().RightMapUser;
        // Held lists this application's rows as (user, right) pairs, and Pairs builds the expected
        // pairs. Both are sorted so they compare as sets, while a duplicate row would still show
        // up as an extra pair.
        async Task<(Guid, Guid)[]> Held() => (await rows.Where(x => x.ApplicationId == app).ToListAsync()).Select(x => (x.UserId, x.RightId)).Order().ToArray();
        (Guid, Guid)[] Pairs(params (Guid User, RightModel[] Rights)[] held) => held.SelectMany(h => h.Rights.Select(x => (h.User, x.Id))).Order().ToArray();
        async Task Members(RoleModel role, params Guid[] users) => await handler.AssignRoleToListUserAsync(role.Id, [.. users], app, null, Actor.UserId);

        await Members(g[1], u1);
        await Members(g[0], u1, u2);
        await handler.AddRightMapRoleAsync(g[1].Id, r[0].Id, app, null, Actor.UserId);
        await handler.AddRightMapRoleAsync(g[0].Id, r[2].Id, app, null, Actor.UserId);
        await Members(g[0], u1, u2, u3);
        // u1 holds r0 and r2, u2 holds r2, u3 holds nothing; the group already has r2.
        Assert.Equal(200, (int)(await handler.AddRightsMapRoleAsync(g[0].Id, [r[0].Id, r[1].Id, r[2].Id, Guid.NewGuid()], app, null, Actor.UserId)).Code);
        Assert.Equal(Ids(r.Select(x => x.Id)), Ids(await maps.GetRightsByRoleAsync(app, g[0].Id)));
        // Only the rights that are new to g0 reach its members, so u3 gets r0 and r1 but not r2.
        // u1 ends with one row for r0, even though it also holds r0 through g1.
        Assert.Equal(Pairs((u1, r), (u2, r), (u3, r[..2])), await Held());

        // u4 is in two of the groups; g1 already has r0.
        await Members(g[2], u4);
        await Members(g[3], u4);
        // g1 already holds r0, yet the call still answers 200 and g2 and g3 gain r0.
        Assert.Equal(200, (int)(await handler.AddRightMapRoleAsync([g[1].Id, g[2].Id, g[3].Id], r[0].Id, app, null, Actor.UserId)).Code);
        Assert.Equal(Ids(g.Select(x => x.Id)), Ids(await maps.GetRolesByRightsAsync(app, [r[0].Id])));
        // u4 gets a single row for r0, and the roles it came from, g2 and g3, are kept on that
        // row.
        Assert.Equal(Ids([g[2].Id, g[3].Id]), Ids((await rows.SingleAsync(x => x.UserId == u4)).InheritedFromRoles.LoadRolesInherited()));

        Assert.Equal(200, (int)(await handler.UpdateRightsMapRoleAsync(g[1].Id, [r[0].Id, r[1].Id], app, Actor.UserId)).Code);
        // The second update leaves r0 on g1 beside r1, as the next assertion shows.
        Assert.Equal(200, (int)(await handler.UpdateRightsMapRoleAsync(g[1].Id, [r[1].Id], app, Actor.UserId)).Code);
        Assert.Equal(Ids([r[0].Id, r[1].Id]), Ids(await maps.GetRightsByRoleAsync(app, g[1].Id)));
        // u1 already held r1 through g0, so granting r1 to g1 adds nothing new for u1. u4 is not
        // in g1 and keeps only r0.
        Assert.Equal(Pairs((u1, r), (u2, r), (u3, r[..2]), (u4, r[..1])), await Held());
    }

    /// <summary>Notes which hook ran, after what.</summary>
    private sealed class Hooks : Services.IRightMapRoleAfterSavedInterceptor, Services.IRightMapRoleAfterDeletedInterceptor
    {
        /// <summary>
        /// Entries are kept in the order the service runs its hooks, each prefixed with "saved" or
        /// "deleted".
        /// </summary>
        public List<string> Seen { get; } = [];
        public int Order => 0;
        Task Services.IRightMapRoleAfterSavedInterceptor.Intercept(Guid applicationId, IEnumerable<long> ids, string message, RequestUser actor) => Note("saved " + message);
        Task Services.IRightMapRoleAfterDeletedInterceptor.Intercept(Guid applicationId, IEnumerable<long> ids, string message, RequestUser actor) => Note("deleted " + message);
        private Task Note(string text) { Seen.Add(text); return Task.CompletedTask; }
    }
}
