using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;

namespace GALREVAN.Identity.DB
{
    /// <summary>
    /// The identity database: applications, users and their logins, roles, rights and their
    /// mappings, APIs, navigation, parameters and logs. Works on SQL Server and PostgreSQL.
    /// </summary>
    public class UsersManagementDataContext : DbContext
    {
        public UsersManagementDataContext(DbContextOptions<UsersManagementDataContext> options) : base(options)
        {
        }

        public DbSet<SystemApplication> Applications { get; set; }
        public DbSet<UserApplication> UserApplications { get; set; }
        public DbSet<UserManageApp> UserManageApp { get; set; }
        public DbSet<IdmUser> Users { get; set; }
        public DbSet<AspNetUserLogin> AspNetUserLogins { get; set; }
        public DbSet<IdmRole> Roles { get; set; }
        public DbSet<IdmRight> Rights { get; set; }
        public DbSet<IdmRightMapRole> RightMapRole { get; set; }
        public DbSet<IdmUserMapRole> UserMapRole { get; set; }
        public DbSet<IdmRightMapUser> RightMapUser { get; set; }
        public DbSet<IdmApi> Apis { get; set; }
        public DbSet<IdmApiMapRole> ApiMapRoles { get; set; }
        public DbSet<BsdNavigation> BsdNavigation { get; set; }
        public DbSet<BsdNavigationMapRole> BsdNavigationMapRole { get; set; }
        public DbSet<SysParameter> SysParameters { get; set; }
        public DbSet<SysLog> Logs { get; set; }

        /// <summary>
        /// Creates the tables if the database has none yet (EnsureCreated) and, on PostgreSQL,
        /// (re)creates the procedures the repositories run: ApplicationReorder, RolesReorder and
        /// NavigationReorder. Returns true when the tables were created by this call.
        /// </summary>
        public bool EnsureSchemaCreated()
        {
            var created = Database.EnsureCreated();
            if (Database.IsNpgsql())
            {
                // Applications keep no order columns, so there is nothing to renumber.
                Database.ExecuteSqlRaw("CREATE OR REPLACE PROCEDURE ApplicationReorder() LANGUAGE plpgsql AS $$ BEGIN END $$");
                Database.ExecuteSqlRaw(ReorderProcedure("RolesReorder", "Roles", "p.\"Id\" = r.\"ParentId\"", ""));
                Database.ExecuteSqlRaw(ReorderProcedure("NavigationReorder", "BsdNavigation",
                    "(p.\"Id\" = r.\"ParentId\" OR p.\"Code\" = r.\"ParentCode\")", ", \"c_level\" = n.d"));
            }
            return created;
        }

        /// <summary>
        /// A procedure taking "ApplicationId" that renumbers the nested-set bounds c_left/c_right
        /// of that application's rows of table from their parent links: siblings in "Order" then
        /// "Code" order, each row's bounds enclosing its descendants'. Rows whose parent is missing
        /// are roots; d is the depth, 1 for a root.
        /// </summary>
        private static string ReorderProcedure(string name, string table, string parentJoin, string extraSet) => $"""
            CREATE OR REPLACE PROCEDURE {name}("ApplicationId" uuid) LANGUAGE sql AS $$
            WITH RECURSIVE s AS (
                SELECT r."Id", p."Id" AS pid,
                       row_number() OVER (PARTITION BY p."Id" ORDER BY r."Order", r."Code", r."Id") AS k
                FROM "{table}" r LEFT JOIN "{table}" p ON p."ApplicationId" = $1 AND {parentJoin}
                WHERE r."ApplicationId" = $1),
            t AS (
                SELECT "Id", ARRAY[k] AS path FROM s WHERE pid IS NULL
                UNION ALL
                SELECT s."Id", t.path || s.k FROM s JOIN t ON s.pid = t."Id"),
            n AS (
                SELECT t."Id", cardinality(t.path) AS d,
                       2 * row_number() OVER (ORDER BY t.path) - cardinality(t.path) AS l,
                       (SELECT count(*) FROM t c WHERE c.path[1:cardinality(t.path)] = t.path) AS size
                FROM t)
            UPDATE "{table}" x SET "c_left" = n.l, "c_right" = n.l + 2 * n.size - 1{extraSet}
            FROM n WHERE x."Id" = n."Id";
            $$
            """;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<IdmUser>(user =>
            {
                user.OwnsOne(x => x.UserDetail);
                user.OwnsOne(x => x.SettingValues);
            });
            modelBuilder.Entity<AspNetUserLogin>().HasKey(x => new { x.LoginProvider, x.ProviderKey });
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // The code writes both DateTime.Now and DateTime.UtcNow. PostgreSQL gets them as
            // written, without a time zone, like SQL Server's datetime2.
            if (Database.IsNpgsql())
            {
                configurationBuilder.Properties<DateTime>()
                    .HaveColumnType("timestamp without time zone").HaveConversion<UnspecifiedKindConverter>();
                configurationBuilder.Properties<DateTime?>()
                    .HaveColumnType("timestamp without time zone").HaveConversion<UnspecifiedKindConverter>();
            }
        }

        private class UnspecifiedKindConverter : ValueConverter<DateTime, DateTime>
        {
            public UnspecifiedKindConverter() : base(v => DateTime.SpecifyKind(v, DateTimeKind.Unspecified), v => v)
            {
            }
        }
    }
}
