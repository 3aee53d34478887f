// Stand-in for the outside framework's generic CRUD handler (GALREVAN.Framework.DB.DbHandler): EF Core work on the
// unit of work's DbContext, rows mapped to TModel by AutoMapperUtils, answers wrapped in responses.

using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Models;
using Microsoft.EntityFrameworkCore;
using Response = GALREVAN.Framework.Common.Responses.Response;
using ResponseError = GALREVAN.Framework.Common.Responses.ResponseError;

namespace GALREVAN.Framework.DB
{
    /// <summary>Works on entities whose primary key is the Guid property "Id".</summary>
    public class DbHandler<TEntity, TModel, TQuery> where TEntity : class where TQuery : PaginationRequest
    {
        private readonly IUnitOfWork _unitOfWork;

        public DbHandler(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

        private IRepository<TEntity> Repository => _unitOfWork.GetRepository<TEntity>();

        /// <summary>Every row, as ResponseList&lt;TModel&gt;.</summary>
        public Response GetAll() => new ResponseList<TModel>(Repository.GetAll().ToList().AutoMap<TEntity, TModel>());

        /// <summary>Matching rows sorted by orderByProperty (see Sorting), as ResponseList&lt;TModel&gt;.</summary>
        public async Task<Response> GetAllAsync(Expression<Func<TEntity, bool>> predicate, string orderByProperty = null) =>
            new ResponseList<TModel>((await Repository.Get(predicate).ApplySort(orderByProperty).ToListAsync()).AutoMap<TEntity, TModel>());

        /// <summary>One page of matching rows (query.CurrentPage 1-based, default 1; PageSize default 20; Sort), as ResponseObject&lt;Pagination&lt;TModel&gt;&gt;.</summary>
        public async Task<Response> GetPageAsync(Expression<Func<TEntity, bool>> predicate, TQuery query)
        {
            var page = await Repository.Get(predicate).GetPagedAsync(query.CurrentPage ?? 1, query.PageSize ?? 20, query.Sort);
            return new ResponseObject<Pagination<TModel>>(page.AutoMap<TEntity, TModel>());
        }

        /// <summary>ResponseObject&lt;TModel&gt;, or NotFound.</summary>
        public async Task<Response> FindAsync(Guid id)
        {
            var entity = await Repository.FindAsync(id);
            return entity == null ? new ResponseError(Code.NotFound, "Not found") : new ResponseObject<TModel>(entity.AutoMap<TEntity, TModel>());
        }

        /// <summary>ResponseObject&lt;TModel&gt; of the first match, or null when nothing matches.</summary>
        public async Task<Response> FindAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var entity = await Repository.FindAsync(predicate);
            return entity == null ? null : new ResponseObject<TModel>(entity.AutoMap<TEntity, TModel>());
        }

        /// <summary>Adds the row; with uniqueProperty, a row holding the same value there gives BadRequest.</summary>
        public async Task<Response> CreateAsync(TEntity entity, string uniqueProperty = null)
        {
            var repository = Repository;
            if (uniqueProperty != null && await repository.GetAll().AnyAsync(SameValue(entity, uniqueProperty)))
                return new ResponseError(Code.BadRequest, uniqueProperty + " already exists");
            repository.Add(entity);
            return await SaveAsync(() => new ResponseObject<TModel>(entity.AutoMap<TEntity, TModel>(), "Created"));
        }

        /// <summary>Writes all values of entity to the row with this id; NotFound when there is none.</summary>
        public async Task<Response> UpdateAsync(Guid id, TEntity entity)
        {
            var repository = Repository;
            if (!await repository.GetAll().AnyAsync(e => EF.Property<Guid>(e, "Id") == id))
                return new ResponseError(Code.NotFound, "Not found");
            repository.Update(entity);
            return await SaveAsync(() => new ResponseUpdate(id));
        }

        /// <summary>As UpdateAsync, recording the application and the actor on the row (ApplicationId, LastModifiedByUserId, LastModifiedOnDate where the entity has them).</summary>
        public Task<Response> UpdateAsync(Guid id, TEntity entity, Guid applicationId, Guid actorId)
        {
            typeof(TEntity).GetProperty("ApplicationId")?.SetValue(entity, applicationId);
            typeof(TEntity).GetProperty("LastModifiedByUserId")?.SetValue(entity, actorId);
            typeof(TEntity).GetProperty("LastModifiedOnDate")?.SetValue(entity, DateTime.Now);
            return UpdateAsync(id, entity);
        }

        public async Task<Response> DeleteAsync(Guid id)
        {
            var repository = Repository;
            var entity = await repository.FindAsync(id);
            if (entity == null) return new ResponseError(Code.NotFound, "Not found");
            repository.Delete(entity);
            return await SaveAsync(() => new ResponseDelete(id, typeof(TEntity).GetProperty("Name")?.GetValue(entity) as string));
        }

        /// <summary>Deletes the rows whose keyProperty (a Guid) is one of ids.</summary>
        public async Task<Response> DeleteRangeAsync(IList<Guid> ids, string keyProperty = "Id")
        {
            var list = ids.ToList();
            Repository.DeleteRange(e => list.Contains(EF.Property<Guid>(e, keyProperty)));
            return await SaveAsync(() => new ResponseDeleteMulti(list.Select(x => new ResponseDeleteModel(x)).ToList()));
        }

        private async Task<Response> SaveAsync(Func<Response> success)
        {
            try
            {
                await _unitOfWork.SaveAsync();
                return success();
            }
            catch (DbUpdateException e)
            {
                return new ResponseError(Code.InternalServerError, e.InnerException?.Message ?? e.Message);
            }
        }

        // row => row.<property> == <value of entity.property>, the value passed as a query parameter.
        private static Expression<Func<TEntity, bool>> SameValue(TEntity entity, string property)
        {
            var info = typeof(TEntity).GetProperty(property)!;
            var holder = Activator.CreateInstance(typeof(StrongBox<>).MakeGenericType(info.PropertyType), info.GetValue(entity));
            var row = Expression.Parameter(typeof(TEntity), "x");
            return Expression.Lambda<Func<TEntity, bool>>(
                Expression.Equal(Expression.Property(row, info), Expression.Field(Expression.Constant(holder), "Value")), row);
        }
    }
}
