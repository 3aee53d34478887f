/*
 * Tests menu entries through INavigationService, INavigationRepository and the older
 * INavigationHanlder, mostly under a fresh random application id per test. The In helper runs one
 * job per DI scope and disposes it, so each step sees only what earlier scopes saved, as a
 * separate request would. Nav and Upd build request models whose UrlRewrite is "/" plus the code,
 * which ties code and link uniqueness together unless a test overrides UrlRewrite. The tests cover
 * creating, uniqueness checks, moving under parents, deleting, listing by query, by right codes,
 * by user and by role, and the trees built from ParentCode and Order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.Business.Constants.NavigationsContants;
using GALREVAN.Identity.Business.Interfaces;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

public class NavigationTests
{
    /// <summary>
    /// One actor id is used for every save; its value is never checked.
    /// </summary>
    private static readonly Guid Actor = Guid.NewGuid();

    /// <summary>Runs one request: a fresh scope, as a web request would have.</summary>
    private static async Task<T> In<S, T>(Func<S, Task<T>> job)
    {
        using var scope = TestServices.Scope();
        return await job(scope.Get<S>());
    }

    /// <summary>
    /// Order defaults to 0 and rights to an empty list; since UrlRewrite is "/" plus the code,
    /// entries with different codes also get different links.
    /// </summary>
    private static NavigationCreateRequestModel Nav(string code, string parent = null, int order = 0, params string[] rights) => new()
    { Code = code, Name = code, ParentCode = parent, UrlRewrite = "/" + code, Order = order, IsActive = true, RightCodeObj = rights.ToList() };

    private static NavigationUpdateRequestModel Upd(string code, string parent, string name) => new()
    { Code = code, Name = name, ParentCode = parent, UrlRewrite = "/" + code, IsActive = true };

    [Fact]
    public async Task Service_creates_updates_finds_deletes_and_refuses_duplicates()
    {
        var app = Guid.NewGuid();
        // c[3] is created alone, and c[4] and c[5] are separate roots that exist to be deleted.
        var c = Enumerable.Range(0, 6).Select(i => TestServices.Unique("n")).ToArray(); // c[0] root, c[1..2] its children
        var ids = await In<INavigationService, List<Guid>>(async s =>
        {
            var one = await s.CreateAsync(app, Nav(c[3]), Actor);
            // Under c[0], c[1] has Order 2 and c[2] Order 1. ids follows creation order: ids[0]
            // c[3], ids[1] c[0], ids[2] c[1], ids[3] c[2], ids[4] c[4], ids[5] c[5].
            var tree = await s.CreateAsync(app, [Nav(c[0]), Nav(c[1], c[0], 2), Nav(c[2], c[0], 1), Nav(c[4]), Nav(c[5])], Actor);
            return tree.Select(x => x.Id).Prepend(one.Id).ToList(); // c3, c0, c1, c2, c4, c5
        });

        await In<INavigationService, bool>(async s =>
        {
            // sameUrl has a new code but c[3]'s link, and sameCode has c[3] in upper case with a
            // new link; the two messages show that links are checked and that code matching
            // ignores case.
            var sameUrl = Nav(TestServices.Unique("n")); sameUrl.UrlRewrite = "/" + c[3];
            var sameCode = Nav(c[3].ToUpper()); sameCode.UrlRewrite = "/other";
            Assert.Equal("UrlRewriteUsed", (await Assert.ThrowsAsync<ArgumentException>(() => s.CreateAsync(app, sameUrl, Actor))).Message);
            Assert.Equal("NavigationCodeUsed", (await Assert.ThrowsAsync<ArgumentException>(() => s.CreateAsync(app, sameCode, Actor))).Message);
            Assert.True(await s.IsCodeExist(app, c[3]) && await s.IsUrlRewriteExist(app, "/" + c[3]));
            // Passing an entry's own id excludes it from the check, so an entry can keep its code
            // and link when updated.
            Assert.False(await s.IsCodeExist(app, c[3], ids[0]) || await s.IsUrlRewriteExist(app, "/" + c[3], ids[0]));

            // c[3] moves under c[1], which is itself under c[0]. Moving c[0] under its child c[2]
            // would form a loop and is refused, and an unknown id throws NotFoundException.
            var moved = await s.UpdateAsync(app, ids[0], Upd(c[3], c[1], "Moved"), Actor); // under a child
            Assert.Equal(c[1], moved.ParentCode);
            Assert.Equal("ParentCannotBeItsChildren", (await Assert.ThrowsAsync<Exception>(() =>
                s.UpdateAsync(app, ids[1], Upd(c[0], c[2], "Loop"), Actor))).Message);
            await Assert.ThrowsAsync<NotFoundException>(() => s.UpdateAsync(app, Guid.NewGuid(), Upd(c[3], null, "x"), Actor));
            return true;
        });

        var found = await In<INavigationService, NavigationModel>(s => s.FindAsync(app, ids[0]));
        Assert.Equal(("Moved", c[1]), (found.Name, found.ParentCode));

        await In<INavigationService, bool>(async s =>
        {
            // Delete by id returns that id; by code c[2] it returns ids[3]. List forms return the
            // ids actually deleted, skipping the code missing, while a single missing id or code
            // throws.
            Assert.Equal(ids[0], await s.DeleteAsync(app, ids[0]));
            Assert.Equal(ids[3], await s.DeleteAsync(app, c[2]));
            Assert.Equal([ids[4]], await s.DeleteAsync(app, new[] { ids[4] }));
            Assert.Equal([ids[5]], await s.DeleteAsync(app, new[] { c[5], "missing" }));
            await Assert.ThrowsAsync<NotFoundException>(() => s.DeleteAsync(app, ids[0]));
            await Assert.ThrowsAsync<NotFoundException>(() => s.DeleteAsync(app, "missing"));
            return true;
        });
        // After c[3], c[2], c[4] and c[5] are deleted, only c[0] and c[1] remain.
        Assert.Equal(new[] { c[0], c[1] }.Order(), (await In<INavigationService, IEnumerable<NavigationModel>>(s => s.ListAllAsync(app))).Select(x => x.Code).Order());

        // Saving through the repository into another application with a preset Id, then finding it
        // by that Id, shows that a new entry keeps the id it was given.
        Guid elsewhere = Guid.NewGuid(), given = Guid.NewGuid(); // a new entry keeps the caller's id
        await In<INavigationRepository, BsdNavigation>(r => r.SaveAsync(elsewhere, new BsdNavigation { Id = given, Code = TestServices.Unique("n") }, Actor));
        Assert.NotNull(await In<INavigationRepository, BsdNavigation>(r => r.FindAsync(elsewhere, given)));
    }

    [Fact]
    public async Task Service_lists_all_by_query_by_right_codes_and_as_tree()
    {
        var app = Guid.NewGuid();
        var c = Enumerable.Range(0, 4).Select(i => TestServices.Unique("nav")).ToArray();
        string a = TestServices.Unique("R"), b = TestServices.Unique("R");
        // c[3] is a root with Order 1, right other and no link.
        var noUrl = Nav(c[3], null, 1, "other"); noUrl.UrlRewrite = null;
        await In<INavigationService, IEnumerable<NavigationModel>>(s => s.CreateAsync(app,
            [Nav(c[0], null, 0, a), Nav(c[1], c[0], 2, a), Nav(c[2], c[0], 1, b), noUrl], Actor));

        using var scope = TestServices.Scope();
        var service = scope.Get<INavigationService>();
        Assert.Equal(4, (await service.ListAllAsync(app)).Count());
        Assert.Equal([c[2]], (await service.ListAllAsync(app, new NavigationQueryModel { Code = c[2] })).Select(x => x.Code));
        // The full-text search matches all four entries; a page of 3 sorted by descending Order
        // starts with c[1] (Order 2), and ascending with page size 1 gives c[0] (Order 0), while
        // TotalRecords still counts all four.
        var page = await service.GetAllAsync(app, new NavigationQueryModel { FullTextSearch = "NAV", PageSize = 3, Sort = "-Order" });
        Assert.Equal((4, 3), (page.TotalRecords, page.Content.Count));
        Assert.Equal((c[1], c[0]), (page.Content[0].Code, Assert.Single((await service.GetAllAsync(app, new NavigationQueryModel { PageSize = 1, Sort = "Order" })).Content).Code));
        // A list search returns the entries matching any of its terms.
        Assert.Equal(new[] { c[2], c[3] }.Order(), (await service.ListAllAsync(app, new NavigationQueryModel { ListTextSearch = [c[3], c[2]] })).Select(x => x.Code).Order());
        Assert.Empty(await service.ListAllAsync(app, new NavigationQueryModel { FullTextSearch = "missing", ListTextSearch = ["missing"] })); // c[3] has no link
        // Right a is on c[0] and c[1]; c[2] holds b and is left out.
        Assert.Equal(new[] { c[0], c[1] }.Order(), (await service.ListByRightCodesAsync(app, [a])).Select(x => x.Code).Order());

        // With rights a and b, c[0] is the only root, and its children come in Order: c[2] (1)
        // before c[1] (2). c[3], holding only right other, is absent.
        var root = Assert.Single(await service.ListByRightCodesAsTreeAsync(app, [a, b]));
        Assert.Equal([c[0], c[2], c[1]], root.SubChild.Select(x => x.Code).Prepend(root.Code)); // children by Order

        var defaults = Guid.NewGuid(); // copies of the default menus, so the shared entries keep no id
        // Every public static field of the three NavigationList classes is a BsdNavigation;
        // AutoMap makes copies, which are saved under a fresh application id.
        var all = new[] { typeof(NavigationList.AdminManagement), typeof(NavigationList.FileMng), typeof(NavigationList.FilenetMng) }
            .SelectMany(t => t.GetFields()).Select(f => ((BsdNavigation)f.GetValue(null)).AutoMap<BsdNavigation, BsdNavigation>()).ToList();
        await scope.Get<INavigationRepository>().SaveAsync(defaults, all, Actor);
        Assert.Equal(all.Count, (await service.ListAllAsync(defaults)).Select(x => x.Code).Distinct().Count()); // no two share a code
        static string Show(NavigationModel n) => n.Code + (n.SubChild == null ? "" : "(" + string.Join(" ", n.SubChild.Select(Show)) + ")");
        // Tree renders the menus reached by one right, given as uppercase hex, as Code(child
        // child) per root, with roots separated by spaces.
        async Task<string> Tree(int right) => string.Join(" ", (await service.ListByRightCodesAsTreeAsync(defaults, [right.ToString("X")])).Select(Show));
        // A right on a child menu brings its root along, and the root lists only the children that
        // are reached; the ADMIN_SYSPARAM right reaches two roots in the order shown.
        Assert.Equal($"{NavigationList.AdminManagement.Root.Code}({NavigationList.AdminManagement.SysParamCategoryMng.Code})", await Tree(Consts.ADMIN_SYSPARAM_CATEGORY));
        Assert.Equal($"{NavigationList.FilenetMng.Root.Code}({NavigationList.FilenetMng.RootCategories.Code}({NavigationList.FilenetMng.Labels.Code})) " +
            $"{NavigationList.AdminManagement.Root.Code}({NavigationList.AdminManagement.SysParamMng.Code})", await Tree(Consts.ADMIN_SYSPARAM));
        Assert.Equal($"{NavigationList.FileMng.Root.Code}({NavigationList.FileMng.FileFolderByRoles.Code})", await Tree(Consts.FILENET_FOLDER_ORGANIZATION));

        // Unlike the steps run through In, this create and update share one scope and one entry.
        var saved = await service.CreateAsync(app, Nav(TestServices.Unique("nav")), Actor); // saved twice in one scope
        Assert.Equal("Again", (await service.UpdateAsync(app, saved.Id, Upd(saved.Code, null, "Again"), Actor)).Name);
    }

    [Fact]
    public async Task Service_lists_menus_that_a_users_roles_and_rights_reach_and_menus_of_a_role()
    {
        var app = Guid.NewGuid();
        Guid user = Guid.NewGuid(), rightA = Guid.NewGuid(), rightB = Guid.NewGuid(), roleX = Guid.NewGuid(), roleY = Guid.NewGuid();
        string a = TestServices.Unique("R"), b = TestServices.Unique("R");
        var c = Enumerable.Range(0, 5).Select(i => TestServices.Unique("n")).ToArray();
        // Written straight to the data context: the user holds roleX, roleX holds right a, roleY
        // holds right b, and no user holds roleY.
        using (var scope = TestServices.Scope())
        {
            var context = scope.Get<UsersManagementDataContext>();
            context.Rights.AddRange(new IdmRight { Id = rightA, Code = a, ApplicationId = app }, new IdmRight { Id = rightB, Code = b, ApplicationId = app });
            context.Roles.AddRange(new IdmRole { Id = roleX, Code = TestServices.Unique("X"), ApplicationId = app, c_left = 1, c_right = 2 },
                new IdmRole { Id = roleY, Code = TestServices.Unique("Y"), ApplicationId = app, c_left = 3, c_right = 4 });
            context.RightMapRole.AddRange(new IdmRightMapRole { RightId = rightA, RoleId = roleX, ApplicationId = app },
                new IdmRightMapRole { RightId = rightB, RoleId = roleY, ApplicationId = app });
            context.UserMapRole.Add(new IdmUserMapRole { Id = Guid.NewGuid(), UserId = user, RoleId = roleX, ApplicationId = app });
            await context.SaveChangesAsync();

            // c[3] is an inactive child, c[4] is a root placed in the right sidebar, and bare is
            // inactive and carries no rights.
            var inactive = Nav(c[3], c[0], 3, a); inactive.IsActive = false;
            var right = Nav(c[4], null, 5, a); right.PositionObj = PositionEnum.RIGHT_SIDEBAR;
            var bare = Nav(TestServices.Unique("n")); bare.RightCodeObj = null; bare.IsActive = false; // no rights at all
            await scope.Get<INavigationService>().CreateAsync(app, [Nav(c[0], null, 0, a), Nav(c[1], c[0], 1, a), Nav(c[2], c[0], 2, b), inactive, right, bare], Actor);
        }

        using var next = TestServices.Scope();
        var service = next.Get<INavigationService>();
        var member = new RequestUser { UserId = user, ApplicationId = app };
        // Through roleX the member holds right a, which reaches the active entries c[0], c[1] and
        // c[4]; c[2] needs b and c[3] is inactive. Asking for LEFT_SIDEBAR drops c[4], so entries
        // left at the default position are returned for the left sidebar.
        Assert.Equal(new[] { c[0], c[1], c[4] }.Order(), (await service.ListNavigationOfAnUserAsync(app, null, member)).Select(x => x.Code).Order());
        Assert.Equal(new[] { c[0], c[1] }.Order(), (await service.ListNavigationOfAnUserAsync(app, PositionEnum.LEFT_SIDEBAR, member)).Select(x => x.Code).Order());
        // The roots come as c[0] (Order 0) then c[4] (Order 5), and c[1] is the only child of
        // c[0].
        var tree = (await service.ListNavigationOfAnUserAsTreeAsync(app, null, member)).ToList();
        Assert.Equal([c[0], c[4], c[1]], tree.Select(x => x.Code).Append(tree[0].SubChild.Single().Code));
        // A super user with no roles and no application sees every active entry that carries
        // rights, including c[2]; c[3] and bare stay hidden.
        var super = new RequestUser { UserId = Guid.NewGuid(), IsSuperUser = true };
        Assert.Equal(new[] { c[0], c[1], c[2], c[4] }.Order(), (await service.ListNavigationOfAnUserAsync(app, null, super)).Select(x => x.Code).Order());
        // roleY holds right b, which only c[2] carries.
        Assert.Equal([c[2]], (await service.ListNavigationOfARoleAsync(app, roleY)).Select(x => x.Code));
    }

    [Fact]
    public async Task Older_handler_creates_updates_reads_trees_replaces_roles_and_deletes()
    {
        var app = Guid.NewGuid();
        Guid user = Guid.NewGuid(), role1 = Guid.NewGuid(), role2 = Guid.NewGuid(), role3 = Guid.NewGuid();
        var c = Enumerable.Range(0, 3).Select(i => TestServices.Unique("n")).ToArray();
        // The older models name their parent with a model and list role ids, rather than a parent
        // code and right codes.
        NavigationCreateModel New(string code, BaseNavigationModel parent, params Guid[] roles) =>
            new() { Code = code, Name = code, UrlRewrite = "/" + code, ParentModel = parent, RoleList = roles.ToList() };
        NavigationUpdateModel Edit(string code, string name, BaseNavigationModel parent) =>
            new() { Code = code, Name = name, UrlRewrite = "/" + code, ParentModel = parent };
        static T Data<T>(Response response) => Assert.IsAssignableFrom<ResponseObject<T>>(response).Data;

        using var scope = TestServices.Scope();
        var handler = scope.Get<INavigationHanlder>();
        Response r;
        async Task<NavigationModel> Get(Guid id) => Data<NavigationModel>(await handler.GetAsync(app, id));
        // Each created entry is read back through GetAsync, and that read model is what later
        // creations are given as their parent.
        var root = await Get(Data<NavigationModel>(await handler.CreateAsync(New(c[0], null, role1), app, user)).Id);
        var child = await Get(Data<NavigationModel>(await handler.CreateAsync(New(c[1], root, role2), app, user)).Id);
        var other = Data<NavigationModel>(await handler.CreateAsync(New(c[2], null), app, user));
        // Level starts at 0 for a root, and Path and IdPath list the entries from the root down,
        // each followed by a slash, so the child is at level 1 with path c[0]/c[1]/.
        Assert.Equal((1, $"{c[0]}/{c[1]}/", $"{root.Id}/{child.Id}/"), (child.Level, child.Path, child.IdPath));
        var sameUrl = New(TestServices.Unique("n"), null); sameUrl.UrlRewrite = "/" + c[0];
        var sameCode = New(c[1].ToUpper(), null); sameCode.UrlRewrite = "#/"; // "#/" may repeat
        r = await handler.CreateAsync(sameUrl, app, user);
        Assert.True(r.Code == Code.BadRequest && r.Message.StartsWith("Đường dẫn: /" + c[0]), r.Message);
        r = await handler.CreateAsync(sameCode, app, user);
        // With the link "#/", this refusal can come only from the code, c[1] in upper case.
        Assert.True(r.Code == Code.BadRequest && r.Message.StartsWith("Mã: " + sameCode.Code), r.Message);

        // The handler answers with a Response instead of throwing: ResponseUpdate on success and
        // BadRequest for a loop or an unknown id.
        r = await handler.UpdateAsync(other.Id, Edit(c[2], "Moved", child), app, user); Assert.True(r is ResponseUpdate, r.Message);
        r = await handler.UpdateAsync(root.Id, Edit(c[0], "Top", null), app, user); Assert.True(r is ResponseUpdate, r.Message);
        Assert.Equal(Code.BadRequest, (await handler.UpdateAsync(root.Id, Edit(c[0], "Top", child), app, user)).Code); // under its own child
        Assert.Equal(Code.BadRequest, (await handler.UpdateAsync(Guid.NewGuid(), Edit(c[0], "x", null), app, user)).Code);
        var moved = await Get(other.Id);
        // After root is renamed Top, the path of other reads Top/c[1]/Moved/, so paths are built
        // from names and are rebuilt when an ancestor is renamed.
        Assert.Equal(("Moved", child.Id, 2, $"Top/{c[1]}/Moved/"), (moved.Name, moved.ParentId, moved.Level, moved.Path));

        // Passing true fills RoleList, and a parent's list includes its children's roles: the root
        // shows role1 and role2. Passing false leaves RoleList empty.
        var tree = Assert.Single(Data<List<NavigationModel>>(await handler.GetTreeAsync(app, true)));
        Assert.Equal((c[1], c[2]), (tree.SubChild.Single().Code, tree.SubChild.Single().SubChild.Single().Code));
        Assert.Equal(new[] { role1, role2 }.Order(), tree.RoleList.Order()); // role2 copied up from the child
        Assert.Empty(Assert.Single(Data<List<NavigationModel>>(await handler.GetTreeAsync(app, false))).RoleList);
        var context = scope.Get<UsersManagementDataContext>();
        context.UserMapRole.Add(new IdmUserMapRole { Id = Guid.NewGuid(), UserId = user, RoleId = role1, ApplicationId = app });
        await context.SaveChangesAsync();
        var mine = Assert.Single(Data<List<NavigationModel>>(await handler.GetByUserIdAsync(user, app)));
        // The user's role1 is on the root only, so the user's tree has the root and no children.
        Assert.Equal((root.Id, 0), (mine.Id, mine.SubChild.Count)); // role1 reaches the root, not the child

        // Replacing the child's roles with role3 also replaces the role2 copied up to the root,
        // leaving role1 and role3.
        r = await handler.UpdateRoleInNavigations(child.Id, [role3]); Assert.True(r is ResponseUpdate, r.Message);
        Assert.Equal(new[] { role1, role3 }.Order(), (await Get(root.Id)).RoleList.Order());
        Assert.Equal([role3], (await Get(child.Id)).RoleList);
        // Renaming the child to Mid rewrites its path and the path of other beneath it; clearing
        // its roles also removes them from the root's copy.
        var mid = Edit(c[1], "Mid", root); mid.RoleList = []; // renamed under the same parent, every role taken away
        r = await handler.UpdateAsync(child.Id, mid, app, user); Assert.True(r is ResponseUpdate, r.Message);
        Assert.Equal(("Top/Mid/", "Top/Mid/Moved/"), ((await Get(child.Id)).Path, (await Get(other.Id)).Path));
        Assert.Empty((await Get(child.Id)).RoleList);
        Assert.Equal([role1], (await Get(root.Id)).RoleList);

        // Deleting the same id twice gives BadRequest the second time, reading a deleted entry
        // gives ServerError, and the root keeps only its own role1.
        Assert.IsType<ResponseDelete>(await handler.DeleteAsync(child.Id));
        Assert.Equal(Code.BadRequest, (await handler.DeleteAsync(child.Id)).Code);
        Assert.Equal([role1], (await Get(root.Id)).RoleList);
        Assert.Equal(Code.ServerError, (await handler.GetAsync(app, child.Id)).Code);

        // These entries carry a single RightCode each, with HasChild set on the parent: asking for
        // both codes gives the parent with its one child, while asking for y alone gives nothing.
        var rightsApp = Guid.NewGuid();
        string x = TestServices.Unique("X"), y = TestServices.Unique("Y"), top = TestServices.Unique("n");
        context.BsdNavigation.AddRange(new BsdNavigation { Id = Guid.NewGuid(), ApplicationId = rightsApp, Code = top, RightCode = x, HasChild = true },
            new BsdNavigation { Id = Guid.NewGuid(), ApplicationId = rightsApp, Code = TestServices.Unique("n"), ParentCode = top, RightCode = y });
        await context.SaveChangesAsync();
        Assert.Single(Assert.Single(await handler.GetByRightCodesAsync(rightsApp, [x, y])).SubChild);
        Assert.Empty(await handler.GetByRightCodesAsync(rightsApp, [y])); // a child without its parent is not shown
    }
}
