using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Identity.DB;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Contract for system parameters scoped by application. Create and update take applicationId
    /// and userId for stamping. FindByCodeAsync looks a code up within one application and returns
    /// the entity, while the other methods return a Response. The synchronous GetAll is marked
    /// obsolete in favour of GetAllAsync.
    /// </summary>
    public interface ISystemParameterHandler
    {
        /// <summary>
        /// Tìm theo Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<Response> FindAsync(Guid id);

        /// <summary>
        /// Tìm theo giá trị code parameter
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="parameterCode"></param>
        /// <returns></returns>
        Task<SysParameter> FindByCodeAsync(Guid applicationId, string parameterCode);

        /// <summary>
        /// Tạo mới
        /// </summary>
        /// <param name="model"></param>
        /// <param name="applicationId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        Task<Response> CreateAsync(ParameterCreateModel model, Guid applicationId, Guid userId);

        /// <summary>
        /// Sửa
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <param name="applicationId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        Task<Response> UpdateAsync(Guid id, ParameterUpdateModel model, Guid applicationId, Guid userId);

        /// <summary>
        /// Xóa theo key
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Task<Response> DeleteAsync(Guid id);

        /// <summary>
        /// Xóa nhiều bản ghi theo key
        /// </summary>
        /// <param name="listId"></param>
        /// <returns></returns>
        Task<Response> DeleteRangeAsync(IList<Guid> listId);

        /// <summary>
        /// No filter, sort or paging. The overload taking ParameterQueryModel applies filters and
        /// sort.
        /// </summary>
        Task<Response> GetAllAsync();

        /// <summary>
        /// Lấy tất cả theo bộ lọc, phân trang
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        Task<Response> GetAllAsync(ParameterQueryModel query);

        /// <summary>
        /// Lấy theo bộ lọc, phân trang
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        Task<Response> GetPageAsync(ParameterQueryModel query);

        /// <summary>
        /// Lấy tất cả theo bộ lọc, phân trang
        /// </summary>
        /// <returns></returns>
        [Obsolete("GetAllAsync")]
        Response GetAll();
    }
}
