// A caller of the library: its own settings, the library's registration, the schema, then the jobs.
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .Build();
var provider = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration)
    .RegisterUserManagementDbServices(configuration).BuildServiceProvider();

using var scope = provider.CreateScope();
var services = scope.ServiceProvider;
var created = services.GetRequiredService<UsersManagementDataContext>().EnsureSchemaCreated();
Console.WriteLine(created ? "Schema created." : "Schema already there.");
