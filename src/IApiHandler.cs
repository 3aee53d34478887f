/*
 * Declares operations over API records and their links to roles: create, update, delete, lookup
 * and paging, role-by-API and API-by-role queries, and role mapping updates, each returning a
 * framework Response.
 */
using GALREVAN.Framework.ApiUtils.Responses;

namespace GALREVAN.Identity.Business;

public interface IApiHandler
{
    Task<Response> CreateAsync(ApiCreateModel model, Guid? appId, Guid? actorId);
    Task<Response> CreateManyAsync(List<ApiCreateModel> list, Guid? appId, Guid? actorId);
    Task<Response> UpdateAsync(Guid id, ApiUpdateModel model, Guid? appId, Guid? actorId);
    Task<Response> DeleteAsync(Guid id);
    Task<Response> DeleteRangeAsync(IList<Guid> listId);
    Task<Response> FindAsync(Guid id);
    Task<Response> GetDetail(Guid id, Guid applicationId);
    Task<Response> GetPageAsync(ApiQueryModel query);

    Task<Response> GetAllAsync(ApiQueryModel query);
    Task<Response> GetAllAsync();
    Task<Response> GetRoleByApi(Guid apiId, Guid applicationId);
    Task<Response> GetApiByRole(Guid roleId, Guid applicationId);
    /// <summary>
    /// These three return a plain Response rather than a Task, so callers get the result
    /// synchronously.
    /// </summary>
    Response GetAllApiRole();
    Response GetAll();
    Response GetAllGroupApi();
    Task<Response> UpdateApiMapRole(ApiRoleUpdateModel model, Guid? actorId);
}
