/*
 * Declares the contract for reading, listing, paging and changing applications, and returns
 * ApplicationModel values rather than entities. Every create, update and delete takes the
 * RequestUser who is acting.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business;

public interface IApplicationService
{
    /// <summary>
    /// The message keys are constants on the interface, so callers can match them without referring
    /// to an implementation.
    /// </summary>
    public const string Message_ApplicationNotFound = "ApplicationNotFound";
    public const string Message_ApplicationCodeUsed = "ApplicationCodeUsed";

    Task<ApplicationModel?> FindAsync(Guid id);
    Task<ApplicationModel?> FindByCodeAsync(string code);
    Task<ApplicationModel?> FindByDomainAsync(string domain);
    Task<ApplicationModel?> FindParentByChildIdAsync(Guid childId);
    Task<List<ApplicationModel>> ListAllAsync();
    Task<List<ApplicationModel>> ListByParentAsync(Guid parentAppId);
    Task<List<ApplicationModel>> ListAsync(ApplicationQueryModel query);
    Task<Pagination<ApplicationModel>> GetPageAsync(ApplicationQueryModel query);
    Task<bool> IsCodeAvailableAsync(Guid? appId, string code);
    Task<ApplicationModel> CreateAsync(ApplicationCreateModel model, RequestUser actor);
    /// <summary>
    /// Unlike the overload above, this one lets the caller supply the new application's id.
    /// </summary>
    Task<ApplicationModel> CreateAsync(Guid id, ApplicationCreateModel model, RequestUser actor);
    Task<ApplicationModel> UpdateAsync(Guid id, ApplicationUpdateModel model, RequestUser actor);
    Task<ApplicationModel> DeleteAsync(Guid id, RequestUser actor);
    Task<List<ApplicationModel>> DeleteManyAsync(IEnumerable<Guid> listId, RequestUser actor);
}
