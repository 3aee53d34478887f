/*
 * Declares the application operations of the older handler: listing, paging, lookup, creation,
 * update, deletion and per-user queries, each giving a Response instead of a typed result.
 */
namespace GALREVAN.Identity.Business;

/// <summary>
/// Applications through the older Response-based handler.
/// </summary>
public interface IApplicationHandler
{
    Response GetAll();
    Task<Response> GetAllAsync();
    Task<Response> GetAllAsync(ApplicationQueryModel query);
    Task<Response> GetPageAsync(ApplicationQueryModel query);
    Task<Response> FindAsync(Guid id);
    Task<Response> CreateAsync(ApplicationCreateModel model);
    /// <summary>
    /// This overload takes the new application's id from the caller.
    /// </summary>
    Task<Response> CreateAsync(Guid id, ApplicationCreateModel model);
    Task<Response> UpdateAsync(Guid id, ApplicationUpdateModel model);
    Task<Response> DeleteAsync(Guid id);
    Task<Response> DeleteRangeAsync(List<Guid> listId);
    Task<Response> GetAllByUserIdAsync(Guid userId);
    Task<Response> GetDefautByUserIdAsync(Guid userId);
}
