// A caller of the library: its own settings, the library's registration, the schema, then the main flow.
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// AddJsonFile without optional throws at startup if appsettings.json is not beside the built
// program; the mail pickup directory read at the end comes from this same file.
var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .Build();
// Logging and this configuration are registered before the library's services, and everything is
// resolved from one provider.
var provider = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration)
    .RegisterUserManagementDbServices(configuration).BuildServiceProvider();

// Every service below is resolved from this one scope, so scoped registrations give one instance
// for the whole run and are disposed when it ends.
using var scope = provider.CreateScope();
var services = scope.ServiceProvider;
// GetRequiredService throws when a type is not registered, so a missing registration stops the run
// at the step that needs it.
T Get<T>() => services.GetRequiredService<T>();

// The schema step comes first because every later step reads or writes these tables.
var created = Get<UsersManagementDataContext>().EnsureSchemaCreated();
Console.WriteLine(created ? "Schema created." : "Schema already there.");

// The seeding result is only printed, so a failing code does not stop the run.
var seeded = await Get<ISeedDataHandler>().SeedDataRight();
Console.WriteLine($"Seed rights: {(int)seeded.Code} {seeded.Message}");

// The yyyyMMddHHmmss suffix gives 14 digits that change every second, so codes, user name, email
// and phone differ between runs against one database.
var run = DateTime.Now.ToString("yyyyMMddHHmmss");
var actor = RequestUserUtils.CreateRequestUser(Guid.Empty, Guid.Empty);
var app = await Get<IApplicationService>().CreateAsync(new ApplicationCreateModel { Code = "demo" + run, Name = "Demo " + run }, actor);
var roles = await Get<IRoleService>().ListAllAsync(app.Id);
var rights = await Get<IRightService>().ListAllAsync(app.Id);
var menus = await Get<INavigationRepository>().ListAllAsync(app.Id);
Console.WriteLine($"Application {app.Code}: roles [{string.Join(", ", roles.Select(r => r.Code))}], {rights.Count()} rights, {menus.Count()} menus, admin user set up.");

var password = "Demo#2026";
// First throws if the new application has no role with code admin.
var user = await Get<IUserService>().CreateAsync(app.Id, new UserCreateModel
{
    UserName = "ann" + run, Name = "Ann", Email = $"ann{run}@example.test", PhoneNumber = run, Password = password, IsActive = true,
    ListRoleIds = [roles.First(r => r.Code == "admin").Id]
}, RequestUserUtils.CreateRequestUser(app.Id, Guid.Empty));
Console.WriteLine($"User {user.UserName} created with role admin.");

var verified = await Get<IUserService>().VerifyPasswordAsync(app.Id, user.UserName, password);
var login = await Get<IAuthenticationResponseService>().BuildTokenModel(verified.IdmUser, false);
Console.WriteLine($"Login {verified.Status}: JWT of {login.Token.Length} characters; roles [{string.Join(", ", login.Roles)}]; " +
    $"rights [{string.Join(", ", login.Rights)}]; menus [{string.Join(", ", login.Navigations)}].");

var sent = await Get<IIdentityEmail>().SendRecoverPasswordEmail(app.Id, new ForgotPasswordModel { Email = user.Email, Language = "en" });
// Path.Combine places the configured directory under the program directory. GetFiles throws if the
// directory is missing, and Last throws if it holds no .eml file.
var mail = new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, configuration["EmailSettings:PickupDirectory"]))
    .GetFiles("*.eml").OrderBy(f => f.LastWriteTimeUtc).Last();
Console.WriteLine($"Recovery mail sent: {sent}, written to {mail.FullName}.");
