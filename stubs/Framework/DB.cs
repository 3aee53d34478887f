// Stand-in for the outside framework's data access (GALREVAN.Framework.DB, .DB.Repositories, .DB.Extensions,
// .DB.Utils): unit of work and generic repository over an EF Core DbContext, paging and stored procedure calls.
//
// Hook: DatabaseFactory gets its DbContext from the static DatabaseFactory.ContextFactory, which the library's
// registration sets, e.g. DatabaseFactory.ContextFactory = () => new MyDbContext(options).
// Each DatabaseFactory calls it once, on first use; UnitOfWork.Dispose disposes that context.

using System.Data.Common;
using System.Linq.Expressions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Repositories;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Framework.DB
{
    public interface IRepository<T> where T : class
    {
        void Add(T entity);
        void AddRange(IEnumerable<T> entities);
        void Update(T entity);
        void Delete(T entity);
        void Delete(Expression<Func<T, bool>> where);
        void DeleteRange(IEnumerable<T> entities);
        void DeleteRange(Expression<Func<T, bool>> where);
        T Find(params object[] keyValues);
        Task<T> FindAsync(params object[] keyValues);
        Task<T> FindAsync(Expression<Func<T, bool>> where);
        IQueryable<T> Get(Expression<Func<T, bool>> where);
        IQueryable<T> GetAll();
        Task<List<T>> GetListAsync(Expression<Func<T, bool>> where);
    }

    public interface IUnitOfWork
    {
        IRepository<T> GetRepository<T>() where T : class;
        Task<int> SaveAsync();
    }

    public class DatabaseFactory : IDisposable
    {
        /// <summary>Creates the DbContext every DatabaseFactory works on; set by the library's registration.</summary>
        public static Func<DbContext> ContextFactory { get; set; }

        private DbContext _context;

        public DbContext Get() =>
            _context ??= (ContextFactory ?? throw new InvalidOperationException("DatabaseFactory.ContextFactory is not set.")).Invoke();

        public void Dispose() => _context?.Dispose();
    }

    public class UnitOfWork : ILegacyUnitOfWork, IDisposable
    {
        private readonly DatabaseFactory _databaseFactory;

        public UnitOfWork(DatabaseFactory databaseFactory) => _databaseFactory = databaseFactory;

        public ILegacyRepository<T> GetRepository<T>() where T : class => new EfRepository<T>(_databaseFactory.Get());

        IRepository<T> IUnitOfWork.GetRepository<T>() => GetRepository<T>();

        public int Save() => _databaseFactory.Get().SaveChanges();

        public Task<int> SaveAsync() => _databaseFactory.Get().SaveChangesAsync();

        public void Dispose() => _databaseFactory.Dispose();
    }

    public class EfRepository<T> : ILegacyRepository<T> where T : class
    {
        private readonly DbSet<T> _set;

        public EfRepository(DbContext context) => _set = context.Set<T>();

        public void Add(T entity) => _set.Add(entity);
        public void AddRange(IEnumerable<T> entities) => _set.AddRange(entities);

        /// <summary>A detached copy of a row this context already tracks updates the tracked one.</summary>
        public void Update(T entity)
        {
            var entry = _set.Entry(entity);
            if (entry.State == EntityState.Detached)
            {
                var key = entry.Metadata.FindPrimaryKey()!.Properties.Select(p => entry.Property(p.Name).CurrentValue);
                var tracked = _set.Local.FindEntryUntyped(key);
                if (tracked != null)
                {
                    tracked.CurrentValues.SetValues(entity);
                    return;
                }
            }
            _set.Update(entity);
        }

        public void Delete(T entity) => _set.Remove(entity);
        public void Delete(Expression<Func<T, bool>> where) => _set.RemoveRange(_set.Where(where));
        public void DeleteRange(IEnumerable<T> entities) => _set.RemoveRange(entities);
        public void DeleteRange(Expression<Func<T, bool>> where) => _set.RemoveRange(_set.Where(where));
        public T Find(params object[] keyValues) => _set.Find(keyValues);
        public Task<T> FindAsync(params object[] keyValues) => _set.FindAsync(keyValues).AsTask();
        public Task<T> FindAsync(Expression<Func<T, bool>> where) => _set.FirstOrDefaultAsync(where);
        public IQueryable<T> Get(Expression<Func<T, bool>> where) => _set.Where(where);

        /// <summary>includeProperties: navigation names separated by commas, loaded with the rows.</summary>
        public IQueryable<T> Get(Expression<Func<T, bool>> where, string includeProperties) =>
            includeProperties.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Aggregate(_set.Where(where), (query, path) => query.Include(path));

        public IQueryable<T> GetAll() => _set;
        public Task<List<T>> GetListAsync(Expression<Func<T, bool>> where) => _set.Where(where).ToListAsync();
        public IQueryable<T> GetMany(Expression<Func<T, bool>> where) => _set.Where(where);
    }
}

namespace GALREVAN.Framework.DB.Repositories
{
    public interface ILegacyUnitOfWork : IUnitOfWork
    {
        new ILegacyRepository<T> GetRepository<T>() where T : class;
    }

    public interface ILegacyRepository<T> : IRepository<T> where T : class
    {
        IQueryable<T> Get(Expression<Func<T, bool>> where, string includeProperties);
        IQueryable<T> GetMany(Expression<Func<T, bool>> where);
    }
}

namespace GALREVAN.Framework.DB.Utils
{
    /// <summary>Marks the namespace, which the callers import; nothing in it is used.</summary>
    public static class DbUtilsNamespace { }
}

namespace GALREVAN.Framework.DB.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>One page (currentPage is 1-based) of the rows, sorted as <see cref="Sorting.ApplySort{T}"/> reads the sort text.</summary>
        public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> source, int currentPage, int pageSize, string sort)
        {
            var total = await source.CountAsync();
            return new Pagination<T>
            {
                CurrentPage = currentPage,
                PageSize = pageSize,
                TotalRecords = total,
                TotalPages = pageSize > 0 ? (int)Math.Ceiling(total / (double)pageSize) : 0,
                Content = await source.ApplySort(sort).Skip((currentPage - 1) * pageSize).Take(pageSize).ToListAsync()
            };
        }

        /// <summary>
        /// Runs a stored procedure (a name from code) with the given DbParameters (e.g. SqlParameter):
        /// EXEC on SQL Server, CALL with the parameters' values in order elsewhere (PostgreSQL).
        /// </summary>
        public static Task ExecuteCommand(this DbContext context, string storedProcedure, IEnumerable<object> parameters = null)
        {
            var values = parameters?.ToArray() ?? [];
            if (context.Database.ProviderName?.Contains("SqlServer") == true)
            {
                var names = string.Join(", ", values.Cast<DbParameter>().Select(p => p.ParameterName));
                return context.Database.ExecuteSqlRawAsync("EXEC " + storedProcedure + " " + names, values);
            }
            var args = values.Cast<DbParameter>().Select(p => p.Value).ToArray();
            var placeholders = string.Join(", ", args.Select((_, i) => "{" + i + "}"));
            return context.Database.ExecuteSqlRawAsync("CALL " + storedProcedure + "(" + placeholders + ")", args);
        }
    }

    public static class Sorting
    {
        /// <summary>
        /// Orders by the sort text: property names separated by commas, each descending when written "-Name"
        /// or "Name desc" and ascending for "Name", "+Name" or "Name asc". Unknown names are skipped.
        /// </summary>
        public static IQueryable<T> ApplySort<T>(this IQueryable<T> query, string sort)
        {
            var first = true;
            foreach (var part in (sort ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var desc = words[0].StartsWith('-') || (words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase));
                var name = words[0].TrimStart('-', '+');
                var property = typeof(T).GetProperties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (property == null) continue;
                var row = Expression.Parameter(typeof(T), "x");
                var method = first ? (desc ? "OrderByDescending" : "OrderBy") : (desc ? "ThenByDescending" : "ThenBy");
                query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), property.PropertyType],
                    query.Expression, Expression.Quote(Expression.Lambda(Expression.Property(row, property), row))));
                first = false;
            }
            return query;
        }
    }
}
