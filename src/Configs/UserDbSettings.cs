namespace GALREVAN.Identity.DB.Configs
{
    /// <summary>
    /// The "UserDbSettings" (or "DbSettings") configuration section. DbType holds a DatabaseType
    /// member name.
    /// </summary>
    public class UserDbSettings
    {
        public string ConnectionString { get; set; }
        public string DbType { get; set; }
    }

    /// <summary>
    /// Accepted DbType names. Every Postgres spelling selects PostgreSQL; any other value selects
    /// SQL Server.
    /// </summary>
    public enum DatabaseType
    {
        PostgreDatabase,
        PostgresDatabase,
        Postgre,
        Postgresql,
        Postgres
    }
}
