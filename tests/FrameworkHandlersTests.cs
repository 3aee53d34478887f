/*
 * Calls the framework-side handlers for system parameters, the API catalogue and its role mapping,
 * activity logs, applications, seed data and the older in-memory caches, each through a scope from
 * TestServices. Most handlers answer with framework Response objects: Data unwraps the payload
 * after checking its type, and bare codes are compared with 200, 400, 401 or 404. Each test makes
 * its own application ids, URLs or names, and filtered queries on them see only its own rows.
 * Unfiltered lists also contain other tests' rows, so those are checked only for containment.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Constants;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

/// <summary>
/// The handlers on the framework's data access: system parameters, API catalogue and API-role
/// mapping, activity logs, applications and seed data.
/// </summary>
public class FrameworkHandlersTests
{
    /// <summary>
    /// Fails unless the answer is a Common.Responses.ResponseObject&lt;T&gt; or derives from one,
    /// as the ApiUtils twins do, then returns its Data.
    /// </summary>
    private static T Data<T>(Response response) => Assert.IsAssignableFrom<ResponseObject<T>>(response).Data;

    [Fact]
    public async Task System_parameters_are_created_found_listed_paged_updated_and_deleted()
    {
        var app = Guid.NewGuid();
        var user = Guid.NewGuid();
        var ids = new List<Guid>();
        // The first scope creates and updates the rows; the second must see those saved changes
        // and deletes them.
        using (var scope = TestServices.Scope())
        {
            var handler = scope.Get<ISystemParameterHandler>();
            foreach (var name in new[] { "b-mail", "a-host" })
                ids.Add(Data<ParameterModel>(await handler.CreateAsync(
                    new ParameterCreateModel { Code = name.ToUpper(), Name = name, Value = "v", Description = "SMTP " + name }, app, user)).Id);
            Assert.Equal("b-mail", Data<ParameterModel>(await handler.FindAsync(ids[0])).Name);
            // FindByCodeAsync is keyed by application and code and returns the model itself, not a
            // Response; for another application it gives null.
            var byCode = await handler.FindByCodeAsync(app, "A-HOST");
            Assert.Equal((ids[1], user), (byCode.Id, byCode.CreatedByUserId));
            Assert.Null(await handler.FindByCodeAsync(Guid.NewGuid(), "A-HOST"));
            Assert.Equal(200, (await handler.UpdateAsync(ids[0], new ParameterUpdateModel { Code = "B-MAIL", Name = "b-mail", Value = "w", Description = "SMTP" }, app, user)).Code);

            // Searching for lower-case smtp matches the SMTP descriptions, so the search is
            // expected to ignore case; -Name puts b-mail first.
            var sorted = Data<List<ParameterModel>>(await handler.GetAllAsync(new ParameterQueryModel { ApplicationId = app, FullTextSearch = "smtp", Sort = "-Name" }));
            Assert.Equal(["b-mail", "a-host"], sorted.Select(x => x.Name));
            // Other tests' rows appear here too, so only containment is checked; GetAll is the
            // synchronous twin of GetAllAsync.
            Assert.Subset(Data<List<ParameterModel>>(await handler.GetAllAsync()).Select(x => x.Id).ToHashSet(), ids.ToHashSet());
            Assert.Subset(Data<List<ParameterModel>>(handler.GetAll()).Select(x => x.Id).ToHashSet(), ids.ToHashSet());
            // With one row per page and Name ascending, page 2 holds b-mail; 2 records at page
            // size 1 give 2 pages.
            var page = Data<Pagination<ParameterModel>>(await handler.GetPageAsync(new ParameterQueryModel { ApplicationId = app, PageSize = 1, CurrentPage = 2, Sort = "Name" }));
            Assert.Equal((2, 2, "b-mail"), (page.TotalRecords, page.TotalPages, page.Content.Single().Name));
        }
        using (var scope = TestServices.Scope())
        {
            // The same handler by its twin interface, on a fresh unit of work.
            var handler = scope.Get<IParameterHandler>();
            // Value w shows the update from the first scope was saved.
            Assert.Equal("w", Data<ParameterModel>(await handler.FindAsync(ids[0])).Value);
            Assert.Equal(200, (await handler.DeleteAsync(ids[0])).Code);
            Assert.Equal(200, (await handler.DeleteRangeAsync([ids[1]])).Code);
            Assert.Empty(Data<List<ParameterModel>>(await handler.GetAllAsync(new ParameterQueryModel { ApplicationId = app })));
        }
    }

    [Fact]
    public async Task Api_catalogue_is_created_listed_paged_grouped_updated_and_deleted()
    {
        using var scope = TestServices.Scope();
        var handler = scope.Get<IApiHandler>();
        var (url, group) = ("/api/" + TestServices.Unique("u"), TestServices.Unique("g"));
        var id = Data<ApiModel>(await handler.CreateAsync(new ApiCreateModel { Name = "List", ApiUrl = url, HttpMethod = "GET", GroupApi = group }, null, null)).Id;
        // The test expects " get" to count as the GET already stored for this URL, so one api is
        // skipped and POST is added; the message gives both counts.
        var many = await handler.CreateManyAsync([new ApiCreateModel { Name = "List", ApiUrl = url, HttpMethod = " get" },
            new ApiCreateModel { Name = "Add", ApiUrl = url, HttpMethod = "post", GroupApi = group }], null, null);
        Assert.Equal((200, "Thêm 1 api thành công, 1 api đã tồn tại"), ((int)many.Code, many.Message));

        Assert.Equal(200, (await handler.UpdateAsync(id, new ApiUpdateModel { Name = "Read", ApiUrl = url, HttpMethod = "GET", GroupApi = group, ListRoleId = [] }, null, null)).Code);
        Assert.Equal("Read", Data<ApiModel>(await handler.FindAsync(id)).Name);
        // GetDetail also takes a second id, here a new one, and still finds the api.
        Assert.Equal(url, Data<ApiDetailModel>(await handler.GetDetail(id, Guid.NewGuid())).ApiUrl);
        var apis = Data<List<ApiModel>>(await handler.GetAllAsync(new ApiQueryModel { ApiUrl = url, Sort = "-HttpMethod" }));
        // Descending method order puts POST before GET; the lower-case post comes back
        // upper-cased.
        Assert.Equal(["POST", "GET"], apis.Select(x => x.HttpMethod));
        Assert.Contains(Data<List<ApiModel>>(await handler.GetAllAsync()), x => x.Id == id);
        Assert.Contains(Data<List<ApiModel>>(handler.GetAll()), x => x.Id == id);
        // Two apis share the URL, so TotalRecords is 2 even with one row per page.
        Assert.Equal(2, Data<Pagination<ApiModel>>(await handler.GetPageAsync(new ApiQueryModel { ApiUrl = url, PageSize = 1 })).TotalRecords);
        // Two apis carry this group, but it is listed once.
        Assert.Single(Data<List<string>>(handler.GetAllGroupApi()), group);

        // The delete answer is a ResponseDelete naming the api as renamed, Read.
        Assert.Equal("Read", Assert.IsType<ResponseDelete>(await handler.DeleteAsync(id)).Name);
        // apis[0] is the POST api. The unknown id beside it does not turn the answer into an
        // error, and only the deleted id is listed.
        var deleted = await handler.DeleteRangeAsync([apis[0].Id, Guid.NewGuid()]);
        Assert.Equal(200, (int)deleted.Code);
        Assert.Equal([apis[0].Id], Assert.IsType<ResponseDeleteMulti>(deleted).Data.Select(x => x.Id));
        Assert.Empty(Data<List<ApiModel>>(await handler.GetAllAsync(new ApiQueryModel { ApiUrl = url })));
    }

    [Fact]
    public async Task Apis_are_mapped_to_roles()
    {
        using var scope = TestServices.Scope();
        var handler = scope.Get<IApiHandler>();
        var context = scope.Get<UsersManagementDataContext>();
        var app = Guid.NewGuid();
        var role = new IdmRole { Id = Guid.NewGuid(), Code = TestServices.Unique("r"), Name = "Reader", ApplicationId = app };
        context.Roles.Add(role);
        await context.SaveChangesAsync();
        var closed = Data<ApiModel>(await handler.CreateAsync(new ApiCreateModel
            { Name = "Closed", ApiUrl = "/api/" + TestServices.Unique("c"), HttpMethod = "GET", ApplicationId = app, ListRoleId = [role.Id] }, app, null)).Id;
        var other = Data<ApiModel>(await handler.CreateAsync(new ApiCreateModel { Name = "Other", ApiUrl = "/api/" + TestServices.Unique("o"), HttpMethod = "GET" }, app, null)).Id;

        Assert.Equal([role.Id], Data<List<Guid>>(await handler.GetRoleByApi(closed, app)));
        Assert.Contains(Data<List<ApiRoleModel>>(handler.GetAllApiRole()), x => x.ApiId == closed && x.RoleId == role.Id && x.ApplicationId == app);
        // One update moves the role's mapping: closed is removed and other is added.
        var update = new ApiRoleUpdateModel { RoleId = role.Id, ApplicationId = app, ListDeleteApiId = [closed], ListAddApiId = [other] };
        Assert.Equal(200, (await handler.UpdateApiMapRole(update, null)).Code);
        // After the update only other is mapped to the role.
        Assert.Equal([other], Data<List<Guid>>(await handler.GetApiByRole(role.Id, app)));
    }

    [Fact]
    public async Task Tracked_events_are_recorded_and_paged()
    {
        using var scope = TestServices.Scope();
        var handler = scope.Get<ILogHandler>();
        var (app, user) = (Guid.NewGuid(), Guid.NewGuid());
        foreach (var action in new[] { "Login", "Logout" })
            Assert.True(handler.EventTracking(new LogModel { ApplicationId = app, UserId = user, Action = action }).Data);
        // -Action puts Logout before Login, so the single row on the first page is Logout.
        var page = Data<Pagination<LogModel>>(await handler.GetPageAsync(new LogQueryModel { ApplicationId = app, PageSize = 1, Sort = "-Action" }));
        Assert.Equal((2, "Logout", user), (page.TotalRecords, page.Content.Single().Action, page.Content[0].UserId));
    }

    [Fact]
    public async Task Applications_are_created_listed_paged_updated_deleted_and_looked_up_by_user()
    {
        using var scope = TestServices.Scope();
        var handler = scope.Get<IApplicationHandler>();
        var name = TestServices.Unique("app");
        // No code is given; FindAsync below shows the code is expected to equal the name.
        var first = Data<ApplicationModel>(await handler.CreateAsync(new ApplicationCreateModel { Name = name })).Id;
        var second = Guid.NewGuid();
        // This overload keeps the given id for the new application.
        Assert.Equal(second, Data<ApplicationModel>(await handler.CreateAsync(second, new ApplicationCreateModel { Name = name + "-two" })).Id);
        Assert.Equal(name, Data<ApplicationModel>(await handler.FindAsync(first)).Code);
        Assert.Equal(200, (await handler.UpdateAsync(first, new ApplicationUpdateModel { Name = name, Description = "changed" })).Code);

        var sorted = Data<List<ApplicationModel>>(await handler.GetAllAsync(new ApplicationQueryModel { FullTextSearch = name, Sort = "-Name" }));
        // Descending by name, name + "-two" sorts before the bare name, so second comes first.
        Assert.Equal([second, first], sorted.Select(x => x.Id));
        Assert.Equal("changed", sorted[1].Description);
        Assert.Contains(Data<List<ApplicationModel>>(await handler.GetAllAsync()), x => x.Id == second);
        Assert.Contains(Data<List<ApplicationModel>>(handler.GetAll()), x => x.Id == second);
        // The lower-case sort field -name is expected to work like -Name.
        var page = Data<Pagination<ApplicationModel>>(await handler.GetPageAsync(new ApplicationQueryModel { FullTextSearch = name, PageSize = 1, Sort = "-name" }));
        Assert.Equal((2, second), (page.TotalRecords, page.Content.Single().Id));

        var user = Guid.NewGuid();
        var context = scope.Get<UsersManagementDataContext>();
        // The user reaches first through the enabled default-app right and second through a role
        // mapping. Both count for GetAllByUserIdAsync, and the default-app right makes first the
        // user's default.
        context.RightMapUser.Add(new IdmRightMapUser { UserId = user, ApplicationId = first, RightId = RightConstants.DefaultAppId, Enable = true });
        context.UserMapRole.Add(new IdmUserMapRole { UserId = user, ApplicationId = second, RoleId = Guid.NewGuid() });
        await context.SaveChangesAsync();
        Assert.Equal(new[] { first, second }.Order(), Data<List<ApplicationModel>>(await handler.GetAllByUserIdAsync(user)).Select(x => x.Id).Order());
        Assert.Equal(first, Data<ApplicationModel>(await handler.GetDefautByUserIdAsync(user)).Id);

        // A role-right mapping on first, to see whether copying the template brings it over.
        context.RightMapRole.Add(new IdmRightMapRole { RightId = Guid.NewGuid(), RoleId = Guid.NewGuid(), ApplicationId = first });
        await context.SaveChangesAsync();
        // With TemplateApp set, the answer is a ResponseUpdate whose Id is the new application.
        // The mapping is copied, leaving one row on first and one on the copy.
        var copy = Assert.IsType<ResponseUpdate>(await handler.CreateAsync(new ApplicationCreateModel { Name = name + "-copy", TemplateApp = first })).Id;
        Assert.Equal((1, 1), (await context.RightMapRole.CountAsync(x => x.ApplicationId == first), await context.RightMapRole.CountAsync(x => x.ApplicationId == copy)));

        Assert.Equal(200, (await handler.DeleteAsync(first)).Code);
        // DeleteRangeAsync removes second and the copy in one call, after which the name search
        // finds nothing.
        Assert.Equal(200, (await handler.DeleteRangeAsync([second, copy])).Code);
        Assert.Empty(Data<List<ApplicationModel>>(await handler.GetAllAsync(new ApplicationQueryModel { FullTextSearch = name })));
    }

    [Fact]
    public async Task Seeding_writes_the_rights_roles_and_users_that_the_library_reads()
    {
        using var scope = TestServices.Scope();
        var handler = scope.Get<ISeedDataHandler>();
        var context = scope.Get<UsersManagementDataContext>();
        var app = new SystemApplication { Id = Guid.NewGuid(), Code = TestServices.Unique("seed"), Name = "Seed" };
        context.Applications.Add(app);
        await context.SaveChangesAsync();

        // Each seeding call answers 200; SeedDataRole with an application id also maps the seeded
        // roles within that application.
        Assert.Equal(200, (await handler.SeedDataRight()).Code);
        Assert.Equal(200, (await handler.SeedDataRole()).Code);
        Assert.Equal(200, (await handler.SeedDataRole(app.Id)).Code);
        // Users are written once: a later run finds them and their mappings and writes nothing.
        var seededBefore = await context.Users.AnyAsync(u => u.UserName == "bootstrap");
        // Another test or an earlier run may already have seeded the users, in which case the
        // first call gets 400 as well.
        Assert.Equal(seededBefore ? 400 : 200, (await handler.SeedDataUser()).Code);
        var again = await handler.SeedDataUser();
        Assert.Equal((400, "The sql statement is not executed."), ((int)again.Code, again.Message));

        // The seeded rows are found by the fixed ids in RightConstants and RoleConstants.
        Assert.Equal("System.DefaultApp", (await context.Rights.SingleAsync(r => r.Id == RightConstants.DefaultAppId)).Name);
        Assert.Equal("ADMIN", (await context.Roles.SingleAsync(r => r.Id == RoleConstants.AdminRole.Id)).Code);
        Assert.True(await context.RightMapRole.AnyAsync(m => m.RoleId == RoleConstants.AdminRole.Id && m.ApplicationId == app.Id));
        var bootstrap = await context.Users.SingleAsync(u => u.UserName == "bootstrap");
        // The bootstrap user belongs to the root application and holds the super-admin role.
        Assert.Equal(AppConstants.RootAppId, bootstrap.ApplicationId);
        Assert.True(await context.UserMapRole.AnyAsync(m => m.UserId == bootstrap.Id && m.RoleId == RoleConstants.SuperAdminRole.Id));
        // Signing in as admin1 with an empty password is refused with 401.
        Assert.Equal(401, (int)(await scope.Get<IUserHandler>().AuthenticateAsync(AppConstants.RootAppId, "admin1", "")).Code);
        // The seed handler also runs on a UnitOfWork of its own, outside the scope; once saved,
        // exactly three applications carry these names.
        using (var uow = new UnitOfWork(new DatabaseFactory()))
        {
            new IdmSeedDataHandler().Seed(uow);
            await uow.SaveAsync();
        }
        Assert.Equal(3, await context.Applications.CountAsync(a => new[] { "S-MRP", "S-IoT", "S-filenet" }.Contains(a.Name)));
    }

    [Fact]
    public async Task Older_caches_load_parameters_apis_and_applications()
    {
        using var scope = TestServices.Scope();
        var app = Guid.NewGuid();
        var url = "/api/" + TestServices.Unique("cache");
        await scope.Get<ISystemParameterHandler>().CreateAsync(new ParameterCreateModel { Code = "HOST", Name = "host", Value = "mail.test" }, app, Guid.NewGuid());
        await scope.Get<IApiHandler>().CreateAsync(new ApiCreateModel { Name = "Cached", ApiUrl = url, HttpMethod = "GET" }, null, null);
        var appId = Data<ApplicationModel>(await scope.Get<IApplicationHandler>().CreateAsync(new ApplicationCreateModel { Name = TestServices.Unique("cache") })).Id;

        // Each collection is a singleton filled from the database by LoadToHashSet; the rows
        // created above must be found after the load.
        ParameterCollection.Instance.LoadToHashSet();
        ApiCollection.Instance.LoadToHashSet();
        ApplicationCollection.Instance.LoadToHashSet();
        Assert.Equal("mail.test", ParameterCollection.Instance.GetByCode(app, "HOST").Value);
        // The api named Cached is looked up as cached, and its URL comes back in lower case.
        Assert.Equal(url.ToLower(), ApiCollection.Instance.GetModel("cached").ApiUrl);
        Assert.NotNull(ApplicationCollection.Instance.GetModel(appId));
        // A reload keeps what readers see whole until the new data is in.
        var reload = Task.Run(() => { for (var i = 0; i < 20; i++) { ParameterCollection.Instance.LoadToHashSet(); ApiCollection.Instance.LoadToHashSet(); ApplicationCollection.Instance.LoadToHashSet(); } });
        while (!reload.IsCompleted)
            Assert.True(ParameterCollection.Instance.GetByCode(app, "HOST") != null && ApiCollection.Instance.GetModel("cached") != null && ApplicationCollection.Instance.GetModel(appId) != null);
        await reload;
    }

    [Fact]
    public async Task Unknown_ids_used_urls_empty_pages_and_unknown_applications_are_answered()
    {
        using var scope = TestServices.Scope();
        // An unknown id gives 404 in the answer rather than an exception.
        Assert.Equal(404, (await scope.Get<ISystemParameterHandler>().FindAsync(Guid.NewGuid())).Code);
        var apis = scope.Get<IApiHandler>();
        Assert.Equal(404, (await apis.GetDetail(Guid.NewGuid(), Guid.NewGuid())).Code);
        var url = "/api/" + TestServices.Unique("d");
        Assert.Equal(200, (await apis.CreateAsync(new ApiCreateModel { Name = "A", ApiUrl = url, HttpMethod = "GET" }, null, null)).Code);
        // A second api on a URL already in use is refused with 400, even with another method.
        Assert.Equal(400, (await apis.CreateAsync(new ApiCreateModel { Name = "B", ApiUrl = url, HttpMethod = "POST" }, null, null)).Code);

        // A page for an application with no rows has zero records and an empty, not null, content
        // list.
        var page = Data<Pagination<ParameterModel>>(await scope.Get<IParameterHandler>().GetPageAsync(new ParameterQueryModel { ApplicationId = Guid.NewGuid() }));
        Assert.Equal((0, 0), (page.TotalRecords, page.Content.Count));
        var seed = await scope.Get<ISeedDataHandler>().SeedDataRole(Guid.NewGuid());
        // Seeding roles for an application that does not exist gives 400 and this message.
        Assert.Equal((400, "Application not found."), ((int)seed.Code, seed.Message));
    }
}
