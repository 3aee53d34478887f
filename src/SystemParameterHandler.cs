/*
 * Performs create, update, delete and query operations on SysParameter records, mostly by
 * delegating to a DbHandler built on the injected unit of work. Creates and updates map the
 * incoming model to the entity, stamp it with the application and user ids, and then set the Id.
 * Filtered listing and paging share BuildQuery, a LinqKit predicate that starts as true and is
 * narrowed by each query field that is set. FindByCodeAsync goes to the repository directly and
 * returns the entity itself.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Constants;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Identity.DB;
using LinqKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business
{
public class SystemParameterHandler : ISystemParameterHandler, IParameterHandler
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly DbHandler<SysParameter, ParameterModel, ParameterQueryModel> _dbHandler;

        public SystemParameterHandler(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
            // The DbHandler receives the same unit of work instance that FindByCodeAsync reads
            // through.
            _dbHandler = new DbHandler<SysParameter, ParameterModel, ParameterQueryModel>(_unitOfWork);
        }

        #region Find

        public async Task<Response> FindAsync(Guid id)
        {
            return await _dbHandler.FindAsync(id);
        }

        public async Task<SysParameter> FindByCodeAsync(Guid applicationId, string paramCode)
        {
            // Returns the entity rather than a Response, and a row matches only when both the
            // application id and the code are equal.
            return await _unitOfWork.GetRepository<SysParameter>().FindAsync(x => x.ApplicationId == applicationId && x.Code == paramCode);
        }

        #endregion Find

        #region CRUD

        /// <summary>
        /// Tạo mới
        /// </summary>
        /// <param name="model"></param>
        /// <param name="applicationId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<Response> CreateAsync(ParameterCreateModel model, Guid applicationId, Guid userId)
        {
            var data = model.AutoMap<ParameterCreateModel, SysParameter>();
            data = data.InitCreate(applicationId, userId);
            // The Id is set after InitCreate, so a fresh Guid replaces any Id produced by mapping
            // or initialization.
            data.Id = Guid.NewGuid();

            return await _dbHandler.CreateAsync(data);
        }

        /// <summary>
        /// Sửa
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <param name="applicationId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<Response> UpdateAsync(Guid id, ParameterUpdateModel model, Guid applicationId, Guid userId)
        {
            var data = model.AutoMap<ParameterUpdateModel, SysParameter>();
            data = data.InitUpdate(applicationId, userId);
            // The route id overrides any Id mapped from the model, so the stored record and the
            // update target agree.
            data.Id = id;
            return await _dbHandler.UpdateAsync(id, data);
        }

        /// <summary>
        /// Xóa theo key
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task<Response> DeleteAsync(Guid id)
        {
            return await _dbHandler.DeleteAsync(id);
        }

        /// <summary>
        /// Xóa nhiều bản ghi theo key
        /// </summary>
        /// <param name="listId"></param>
        /// <returns></returns>
        public async Task<Response> DeleteRangeAsync(IList<Guid> listId)
        {
            // The second argument names the key property that the ids are matched against.
            return await _dbHandler.DeleteRangeAsync(listId, "Id");
        }

        /// <summary>
        /// Lấy tất cả theo bộ lọc, phân trang
        /// </summary>
        /// <returns></returns>
        public Response GetAll()
        {
            return _dbHandler.GetAll();
        }

        public async Task<Response> GetAllAsync()
        {
            // A predicate started with true matches every row, so this call lists all parameters
            // and applies no sort.
            var predicate = PredicateBuilder.New<SysParameter>(true);

            return await _dbHandler.GetAllAsync(predicate);
        }


        /// <summary>
        /// Lấy tất cả theo bộ lọc, phân trang
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public async Task<Response> GetAllAsync(ParameterQueryModel query)
        {
            var predicate = BuildQuery(query);
            // Unlike GetPageAsync, this returns every matching row, passing query.Sort as the
            // ordering.
            return await _dbHandler.GetAllAsync(predicate, query.Sort);
        }

        /// <summary>
        /// Lấy theo bộ lọc, phân trang
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public async Task<Response> GetPageAsync(ParameterQueryModel query)
        {
            var predicate = BuildQuery(query);

            return await _dbHandler.GetPageAsync(predicate, query);
        }

        #endregion CRUD

        private Expression<Func<SysParameter, bool>> BuildQuery(ParameterQueryModel query)
        {
            var predicate = PredicateBuilder.New<SysParameter>(true);
            // Each filter is added only when its field is set, so an empty query keeps the
            // starting true predicate and returns everything. LinqKit's ExpressionStarter stores
            // the combined expression internally, which is why the And results need not be
            // reassigned.
            if (query.ApplicationId != null)
            {
                predicate.And(s => s.ApplicationId == query.ApplicationId);
            }
            if (!string.IsNullOrEmpty(query.Name))
            {
                // Name is compared for equality, unlike the substring match used by the full-text
                // search below.
                predicate.And(s => s.Name == query.Name);
            }

            // A null or empty ListId adds no restriction rather than matching nothing.
            if (query.ListId != null && query.ListId.Count > 0)
            {
                predicate.And(s => query.ListId.Contains(s.Id));
            }

            if (!string.IsNullOrEmpty(query.FullTextSearch))
            {
                // Lower-casing both sides makes the match case-insensitive. A row passes when
                // either Name or Description contains the text; for example, "mail" matches a Name
                // of "SMTP Mail Host".
                predicate.And(s => s.Name.ToLower().Contains(query.FullTextSearch.ToLower())
                        || s.Description.ToLower().Contains(query.FullTextSearch.ToLower()));
            }

            return predicate;
        }
    }
}
