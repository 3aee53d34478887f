/*
 * Checks that the library's registration connects to PostgreSQL and that an application saved in
 * one scope can be read back in another. Also checks that a configuration without UserDbSettings
 * falls back to DbSettings.
 */
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Configs;
using GALREVAN.Identity.DB.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.Identity.Business.Tests;

public class StartTests
{
    [Fact]
    public async Task Registration_reaches_PostgreSQL_and_keeps_what_is_saved()
    {
        var id = Guid.NewGuid();
        var code = TestServices.Unique("app");
        // Separate scopes get separate context instances, so the read goes to the database rather
        // than to an entity the first context tracks.
        using (var scope = TestServices.Scope())
        {
            var context = scope.Get<UsersManagementDataContext>();
            Assert.True(context.Database.IsNpgsql());
            context.Applications.Add(new SystemApplication { Id = id, Code = code, Name = "Start" });
            await context.SaveChangesAsync();
        }
        using (var scope = TestServices.Scope())
        {
            var saved = await scope.Get<UsersManagementDataContext>().Applications.SingleAsync(a => a.Id == id);
            Assert.Equal(code, saved.Code);
        }
    }

    [Fact]
    public void Missing_UserDbSettings_falls_back_to_DbSettings()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DbSettings:DbType"] = "Postgres",
            ["DbSettings:ConnectionString"] = TestServices.Configuration["UserDbSettings:ConnectionString"],
            ["AppSettings:ForgotPasswordEmailTemplate"] = "ForgotPassword.html",
            ["Authentication:Jwt:Key"] = "fallback-key",
        }).Build();
        // Build makes a second provider without recreating the database or creating the schema.
        // Only the settings and the choice of database provider are checked.
        var provider = TestServices.Build(configuration);

        Assert.Equal("Postgres", provider.GetRequiredService<UserDbSettings>().DbType);
        using var scope = provider.CreateScope();
        Assert.True(scope.Get<UsersManagementDataContext>().Database.IsNpgsql());
    }
}
