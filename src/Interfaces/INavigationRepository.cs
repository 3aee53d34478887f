/*
 * Declares the store for an application's menu entries. Every method takes the application id
 * first, so each lookup, listing, save and delete works inside one application. Saves also take
 * the acting user's id. Deletes give back Guid ids, even the overload that is given codes.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business;

/// <summary>
/// Stored menus (BsdNavigation) of an application, cached per application.
/// </summary>
public interface INavigationRepository
{
    Task<BsdNavigation> FindAsync(Guid applicationId, Guid navigationId);
    Task<BsdNavigation> FindByCodeAsync(Guid applicationId, string code);
    Task<BsdNavigation> FindByUrlRewriteAsync(Guid applicationId, string urlRewrite);
    /// <summary>
    /// Right codes are the upper-case hex text of a right value, so 0x1001 gives "1001"; entries
    /// list such codes in RightCodeObj.
    /// </summary>
    Task<IEnumerable<BsdNavigation>> ListByRightCodesAsync(Guid applicationId, IEnumerable<string> rightCodes);
    Task<IEnumerable<BsdNavigation>> ListAllAsync(Guid applicationId, NavigationQueryModel query);
    Task<IEnumerable<BsdNavigation>> ListAllAsync(Guid applicationId);
    /// <summary>
    /// Unlike the ListAllAsync overloads, this gives one page wrapped in a Pagination.
    /// </summary>
    Task<Pagination<BsdNavigation>> GetAllAsync(Guid applicationId, NavigationQueryModel query);
    Task<IEnumerable<BsdNavigation>> GetDescendents(Guid applicationId, Guid parentNavId);
    Task<BsdNavigation> SaveAsync(Guid applicationId, BsdNavigation navigation, Guid actorId);
    Task<IEnumerable<BsdNavigation>> SaveAsync(Guid applicationId, IEnumerable<BsdNavigation> navigations, Guid actorId);
    Task<Guid> DeleteAsync(Guid applicationId, Guid navId);
    Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<Guid> navIds);
    Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<string> navCodes);
}
