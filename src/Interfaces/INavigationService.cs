/*
 * Declares the menu operations of one application, each taking the application id as its first
 * argument so that every read, write and check names that application. Reads come as flat lists or
 * as trees, selected by a user and an optional position, by a role, or by right codes. Create and
 * update also take the acting user's id, and every delete overload returns Guid ids.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business.Interfaces;

/// <summary>
/// Menus of an application: find, list, tree, by user, role or right codes, create, update, delete.
/// </summary>
public interface INavigationService
{
    Task<IEnumerable<NavigationModel>> ListNavigationOfAnUserAsync(Guid applicationId, PositionEnum? position, RequestUser user);
    Task<IEnumerable<NavigationModel>> ListNavigationOfAnUserAsTreeAsync(Guid applicationId, PositionEnum? position, RequestUser user);
    Task<IEnumerable<NavigationModel>> ListNavigationOfARoleAsync(Guid applicationId, Guid roleId);
    Task<IEnumerable<NavigationModel>> ListByRightCodesAsync(Guid applicationId, IEnumerable<string> rightCodes);
    Task<IEnumerable<NavigationModel>> ListByRightCodesAsTreeAsync(Guid applicationId, IEnumerable<string> rightCodes);
    /// <summary>
    /// GetAllAsync is the paged read returning Pagination; the ListAllAsync overloads return plain
    /// sequences, with or without the same query model.
    /// </summary>
    Task<Pagination<NavigationModel>> GetAllAsync(Guid applicationId, NavigationQueryModel query);
    Task<IEnumerable<NavigationModel>> ListAllAsync(Guid applicationId);
    Task<IEnumerable<NavigationModel>> ListAllAsync(Guid applicationId, NavigationQueryModel query);
    Task<NavigationModel> FindAsync(Guid applicationId, Guid id);
    Task<NavigationModel> CreateAsync(Guid applicationId, NavigationCreateRequestModel request, Guid actorId);
    Task<IEnumerable<NavigationModel>> CreateAsync(Guid applicationId, IEnumerable<NavigationCreateRequestModel> request, Guid actorId);
    Task<NavigationModel> UpdateAsync(Guid applicationId, Guid navigationId, NavigationUpdateRequestModel request, Guid actorId);
    Task<Guid> DeleteAsync(Guid applicationId, Guid navigationId);
    Task<Guid> DeleteAsync(Guid applicationId, string code);
    Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<Guid> navIds);
    Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<string> codes);
    /// <summary>
    /// Both existence checks take an optional navigationId, null by default, and answer with a
    /// bool.
    /// </summary>
    Task<bool> IsUrlRewriteExist(Guid applicationId, string urlRewrite, Guid? navigationId = null);
    Task<bool> IsCodeExist(Guid applicationId, string code, Guid? navigationId = null);
}
