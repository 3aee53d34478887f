using Convey.MessageBrokers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.EmailService.Business;
using GALREVAN.EmailService.Client;
using GALREVAN.EmailService.Configuration.Models.EmailModels;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.ApiUtils.Authentication.Providers;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Repositories;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Constants;
using GALREVAN.Identity.Configs;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Configs;
using Scrutor;
using System;

namespace GALREVAN.Identity.Business
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Reads settings, registers them as singletons, and picks the EF Core provider for
        /// UsersManagementDataContext from DbType.
        /// </summary>
        public static IServiceCollection RegisterUserManagementDbServices(this IServiceCollection services, IConfiguration configuration)
        {
            var dbSettings = configuration.GetSection("UserDbSettings").Get<UserDbSettings>(); // getting Option object
            // A missing section or a blank connection string falls back to the shared DbSettings
            // section.
            if (dbSettings == null || string.IsNullOrWhiteSpace(dbSettings.ConnectionString))
            {
                dbSettings = configuration.GetSection("DbSettings").Get<UserDbSettings>();
            }
            services.AddSingleton(typeof(UserDbSettings), dbSettings);


            var appSettings = configuration.GetSection("AppSettings").Get<AppSettings>();
            services.AddSingleton(typeof(AppSettings), appSettings);

            var authenticationSettings = configuration.GetSection("Authentication").Get<AuthenticationSettings>();
            services.AddSingleton(typeof(AuthenticationSettings), authenticationSettings);

            // Exact, case-sensitive match on these enum member names; any other DbType, null
            // included, selects SQL Server.
            if (dbSettings.DbType == nameof(DatabaseType.PostgreDatabase) || 
                dbSettings.DbType == nameof(DatabaseType.PostgresDatabase) || 
                dbSettings.DbType == nameof(DatabaseType.Postgre) || 
                dbSettings.DbType == nameof(DatabaseType.Postgresql) || 
                dbSettings.DbType == nameof(DatabaseType.Postgres))
            {
                // Pool holds up to 1024 context instances; migrations come from the
                // provider-specific assembly.
                services.AddDbContextPool<UsersManagementDataContext>(x => x.UseNpgsql(dbSettings.ConnectionString, b => b.MigrationsAssembly("GALREVAN.Identity.DB.Postgresql")), 1024);
                DatabaseFactory.ContextFactory = () => new UsersManagementDataContext(new DbContextOptionsBuilder<UsersManagementDataContext>().UseNpgsql(dbSettings.ConnectionString).Options);
            }
            else
            {

                services.AddDbContextPool<UsersManagementDataContext>(x => x.UseSqlServer(dbSettings.ConnectionString, b => b.MigrationsAssembly("GALREVAN.Identity.DB.SqlServer")), 1024);
                DatabaseFactory.ContextFactory = () => new UsersManagementDataContext(new DbContextOptionsBuilder<UsersManagementDataContext>().UseSqlServer(dbSettings.ConnectionString).Options);
            }

            services.AddSingleton<JwtAuthProvider, JwtAuthProvider>();

            // The framework's data access and cache that the handlers and repositories take.
            services.AddMemoryCache();
            services.AddSingleton<ICacheService, MemoryCacheService>();
            services.AddScoped<DatabaseFactory>();
            services.AddScoped<UnitOfWork>();
            services.AddScoped<IUnitOfWork>(sp => sp.GetRequiredService<UnitOfWork>());
            services.AddScoped<ILegacyUnitOfWork>(sp => sp.GetRequiredService<UnitOfWork>());

            // Account e-mails: the e-mail service and bus they send through, the builder, the sender, recovery tokens.
            services.AddSingleton(configuration.GetSection("EmailSettings").Get<EmailSettings>() ?? new EmailSettings());
            services.AddScoped<IEmailServiceClient, SmtpEmailServiceClient>();
            services.AddScoped<IEmailService, SmtpEmailService>();
            services.AddSingleton<IBusPublisher, InProcessBusPublisher>();
            services.AddScoped<IIdentityEmailBuilder, DefaultIdentityEmailBuilder>();
            services.AddScoped<IIdentityEmail, IdentityClientServerSendingEmail>();
            services.AddScoped<IPasswordRecoveryTokenProvider, PasswordRecoveryTokenProvider>();

            // Handlers on the framework's data access: parameters, API catalogue, logs, applications, seed data.
            services.AddScoped<ISystemParameterHandler, SystemParameterHandler>();
            services.AddScoped<IParameterHandler, SystemParameterHandler>();
            services.AddScoped<IApiHandler, ApiHandler>();
            services.AddScoped<ILogHandler, LogHandler>();
            services.AddScoped<IApplicationHandler, ApplicationHandler>();
            services.AddScoped<ISeedDataHandler, SeedDataHandler>();

            // Navigation menus: repository, service and the older handler.
            services.AddScoped<INavigationRepository, NavigationRepository>();
            services.AddScoped<Interfaces.INavigationService, NavigationService>();
            services.AddScoped<INavigationHanlder, DbNavigationHandler>();

            // Users' store.
            services.AddScoped<Services.IUserRepository, Services.UserRepository>();

            // Applications, rights, roles and the right-to-role and user-to-role mappings.
            services.AddScoped<IApplicationRepository, ApplicationRepository>();
            services.AddScoped<Services.IApplicationRepository, Services.ApplicationRepository>();
            services.AddScoped<IApplicationService, ApplicationService>();
            services.AddScoped<IRightRepository, Services.RightRepository>();
            services.AddScoped<IRightService, RightService>();
            services.AddScoped<IRoleRepository, RoleRepository>();
            services.AddScoped<IRoleService, Services.RoleService>();
            services.AddScoped<IRoleHandler, RoleHandler>();
            services.AddScoped<IRightMapRoleRepository, RightMapRoleRepository>();
            services.AddScoped<IRightMapRoleService, Services.RightMapRoleService>();
            services.AddScoped<IRightMapRoleHandler, RightMapRoleHandler>();
            services.AddScoped<IUserMapRoleRepository, UserMapRoleRepository>();
            services.AddScoped<IUserMapRoleService, UserMapRoleService>();

            // Users: accounts, 2FA, external logins, user-to-role and right-to-user mappings, users' applications, login checks.
            services.AddScoped<IUserService, Services.UserService>();
            services.AddScoped<IUserHandler, UserHandler>();
            services.AddScoped<IUserMapRoleHandler, UserMapRoleHandler>();
            services.AddScoped<IRightMapUserHandler, RightMapUserHandler>();
            services.AddScoped<Services.IUserAppService, Services.UserAppService>();
            services.AddScoped<Services.IUserManageAppService, Services.UserManageAppService>();
            services.AddScoped<AspNetUserLogins.IAspNetUserLoginRepository, AspNetUserLogins.AspNetUserLoginRepository>();
            services.AddSingleton<Identity._2FA.ITwoFactorAuthenticationResolver, Identity._2FA.TwoFactorAuthenticationResolver>();
            ScanType(services, typeof(Services.UserPrivilegeCheck.IUserPrivilegeCheck));
            foreach (var interceptor in new[] { typeof(Services.IUserBeforeSaveInterceptor), typeof(Services.IUserAfterSavedInterceptor), typeof(Services.IUserAfterDeletedInterceptor),
                typeof(Services.IUserRoleAfterSavedInterceptor), typeof(Services.IUserRoleAfterDeletedInterceptor), typeof(Services.IUserManageAppAfterSavedInterceptor), typeof(Services.IUserManageAppAfterDeletedInterceptor) })
                ScanType(services, interceptor);

            return services;
        }
        /// <summary>
        /// Registers every class assignable to type, from assemblies loaded at call time, as
        /// transient under all its interfaces.
        /// </summary>
        private static IServiceCollection ScanType(IServiceCollection services, Type type)
        {
            services.Scan(s => s
                .FromAssemblies(AppDomain.CurrentDomain.GetAssemblies())
                .AddClasses(c => c.AssignableTo(type))
                .AsImplementedInterfaces()
                .WithTransientLifetime());
            return services;
        }
    }
}
