/*
 * Drives the application service through a scope from TestServices, acting as one fixed user. One
 * test takes a parent and a child application through every lookup, text search with sorting and
 * paging, code availability checks, update and deletion. The other test checks that a code already
 * in use is refused on create and on update. Codes come from TestServices.Unique, and the searches
 * filter on them, so exact counts such as two matches hold only for the rows this test made.
 */
using GALREVAN.Framework.Business;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

public class ApplicationsTests
{
    /// <summary>
    /// Only UserId is set; the same actor is passed to every create, update and delete.
    /// </summary>
    private static readonly RequestUser Actor = new() { UserId = Guid.NewGuid() };

    [Fact]
    public async Task Applications_are_created_found_listed_paged_updated_and_deleted()
    {
        using var scope = TestServices.Scope();
        var apps = scope.Get<IApplicationService>();
        var code = TestServices.Unique("app");
        // The domain and image are set so that the later FindByDomainAsync and FindByCodeAsync
        // checks have values to match.
        var parent = await apps.CreateAsync(new ApplicationCreateModel { Name = "Parent", Code = code, Domains = code + ".example.org", ImageUrl = "p.png" }, Actor);
        // This overload takes an id first and is given Guid.Empty; afterwards the test relies only
        // on the child.Id that comes back.
        var child = await apps.CreateAsync(Guid.Empty, new ApplicationCreateModel { Name = "Child", Code = code + "c", ParentId = parent.Id }, Actor);
        var rights = scope.Get<IRightService>();
        // Creating the parent is expected to give it a right with code 1001 that maps to a single
        // role with code admin; the right is renamed, saved and its role read back.
        var right = await rights.FindByCodeAsync(parent.Id, "1001");
        right.Name = "Renamed";
        Assert.Equal("Renamed", (await rights.SaveAsync(parent.Id, right, Actor)).Name);
        Assert.Equal("admin", Assert.Single(await rights.ListRolesByRightsAsync(parent.Id, [right.Id])).Code);

        Assert.Equal("Parent", (await apps.FindAsync(parent.Id)).Name);
        Assert.Equal("p.png", (await apps.FindByCodeAsync(code)).ImageUrl);
        Assert.Equal(parent.Id, (await apps.FindByDomainAsync(code + ".example.org")).Id);
        // The child's ParentId leads back to the parent.
        Assert.Equal(parent.Id, (await apps.FindParentByChildIdAsync(child.Id)).Id);
        Assert.Contains(await apps.ListAllAsync(), a => a.Id == child.Id);
        // Only direct children are listed, here the one child.
        Assert.Equal(child.Id, Assert.Single(await apps.ListByParentAsync(parent.Id)).Id);
        // Both codes contain the unique code (the child's is code + "c"), so a list search on it
        // finds exactly two.
        Assert.Equal(2, (await apps.ListAsync(new ApplicationQueryModel { ListTextSearch = [code] })).Count);
        // Sort names a property, and a leading minus reverses it: Name gives Child, Parent, and
        // -Name gives Parent, Child.
        Assert.Equal(["Child", "Parent"], (await apps.ListAsync(new ApplicationQueryModel { ListTextSearch = [code], Sort = "Name" })).Select(a => a.Name));
        Assert.Equal(["Parent", "Child"], (await apps.ListAsync(new ApplicationQueryModel { ListTextSearch = [code], Sort = "-Name" })).Select(a => a.Name));
        // With PageSize 1, TotalRecords still counts both matches while Content holds one row,
        // which the test expects to be Child.
        var page = await apps.GetPageAsync(new ApplicationQueryModel { FullTextSearch = code, PageSize = 1 });
        Assert.Equal((2, "Child"), (page.TotalRecords, Assert.Single(page.Content).Name));
        // The first argument is an id to leave out: with null, the parent's own code counts as
        // taken; with the parent's id, it counts as free.
        Assert.False(await apps.IsCodeAvailableAsync(null, code));
        Assert.True(await apps.IsCodeAvailableAsync(parent.Id, code));
        Assert.True(await scope.Get<Services.IApplicationRepository>().VerifyAppByCodeAsync(parent.Id, code));

        await apps.UpdateAsync(child.Id, new ApplicationUpdateModel { Name = "Renamed", Code = code + "c", ParentId = parent.Id, Domains = "d" }, Actor);
        Assert.Equal(("Renamed", "d"), ((await apps.FindAsync(child.Id)).Name, (await apps.FindAsync(child.Id)).Domains));
        // After deletion FindAsync gives null rather than throwing.
        await apps.DeleteAsync(child.Id, Actor);
        Assert.Null(await apps.FindAsync(child.Id));
        var other = await apps.CreateAsync(new ApplicationCreateModel { Name = "Other", Code = code + "o" }, Actor);
        // One entry per deleted id comes back; afterwards the parent's code no longer resolves and
        // the other code is free again.
        Assert.Equal(2, (await apps.DeleteManyAsync([parent.Id, other.Id], Actor)).Count);
        Assert.Null(await apps.FindByCodeAsync(code));
        Assert.True(await apps.IsCodeAvailableAsync(null, code + "o"));
    }

    [Fact]
    public async Task A_taken_application_code_is_refused_on_create_and_update()
    {
        using var scope = TestServices.Scope();
        var apps = scope.Get<IApplicationService>();
        var code = TestServices.Unique("app");
        await apps.CreateAsync(new ApplicationCreateModel { Name = "First", Code = code }, Actor);
        // Second has a code of its own, so the updates below have a row to move onto the taken
        // code.
        var second = await apps.CreateAsync(new ApplicationCreateModel { Name = "Second", Code = code + "b" }, Actor);

        // Each refusal is an ArgumentException whose message is checked below, and the failed
        // updates must leave Second's code as it was.
        var created = await Assert.ThrowsAsync<ArgumentException>(() => apps.CreateAsync(new ApplicationCreateModel { Name = "Again", Code = code }, Actor));
        var updated = await Assert.ThrowsAsync<ArgumentException>(() => apps.UpdateAsync(second.Id, new ApplicationUpdateModel { Name = "Second", Code = code }, Actor));
        // Without a code, the code built from the name is the one checked.
        var renamed = await Assert.ThrowsAsync<ArgumentException>(() => apps.UpdateAsync(second.Id, new ApplicationUpdateModel { Name = code }, Actor));
        Assert.All(new[] { created, updated, renamed }, e => Assert.Equal(IApplicationService.Message_ApplicationCodeUsed, e.Message));
        Assert.Equal(code + "b", (await apps.FindAsync(second.Id)).Code);
    }
}
