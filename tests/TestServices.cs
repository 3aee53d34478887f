/*
 * Holds the single service provider that all tests share, built on first use. Building it drops
 * and recreates the database named in UserDbSettings, registers the library on a new
 * ServiceCollection, and creates the schema before any test gets a scope. Tests take scopes from
 * Scope and services through Get, and use Unique to keep codes distinct in the shared database.
 */
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GALREVAN.Identity.Business.Tests;

/// <summary>
/// The caller's side: configuration from appsettings.json (and environment variables), the
/// library's registration, and one fresh PostgreSQL database per test run.
/// </summary>
public static class TestServices
{
    /// <summary>
    /// Environment variables are added after the JSON file, so they override its keys.
    /// </summary>
    public static IConfiguration Configuration { get; } = new ConfigurationBuilder()
        .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
        .AddEnvironmentVariables()
        .Build();

    /// <summary>
    /// Lazy runs this body once, the first time Provider is read.
    /// </summary>
    private static readonly Lazy<IServiceProvider> _provider = new(() =>
    {
        RecreateDatabase(Configuration["UserDbSettings:ConnectionString"]);
        var provider = Build(Configuration);
        using var scope = provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<UsersManagementDataContext>().EnsureSchemaCreated();
        return provider;
    });

    public static IServiceProvider Provider => _provider.Value;

    public static IServiceScope Scope() => Provider.CreateScope();

    /// <summary>
    /// GetRequiredService throws when T is not registered, so a missing service fails the test at
    /// this call.
    /// </summary>
    public static T Get<T>(this IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    public static IServiceProvider Build(IConfiguration configuration) =>
        new ServiceCollection().AddLogging().AddSingleton(configuration)
            .RegisterUserManagementDbServices(configuration).BuildServiceProvider();

    /// <summary>A short unique text for codes and names, so tests never collide.</summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    private static void RecreateDatabase(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        var name = builder.Database;
        // The connection goes to the postgres database because the target database cannot be
        // dropped while connected to it. FORCE ends any other sessions on the target.
        builder.Database = "postgres";
        using var connection = new NpgsqlConnection(builder.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)";
        command.ExecuteNonQuery();
        command.CommandText = $"CREATE DATABASE \"{name}\"";
        command.ExecuteNonQuery();
    }
}
