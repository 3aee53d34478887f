/*
 * Manages an application's navigation entries. It lists them for a user or role according to
 * rights, shapes them into nested trees, and creates, updates and deletes them. Reads go through
 * INavigationRepository and are mapped to NavigationModel, either by AutoMapperUtils or by
 * ConvertFromEntity. Tree builders link entries by ParentCode and c_level, ordering children by
 * c_left. Creates and updates first check UrlRewrite and Code uniqueness with IsUrlRewriteExist
 * and IsCodeExist, then call SaveAsync. A second repository taken from the unit of work serves the
 * synchronous recursive walks by ParentId.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.DB.Repositories;
using GALREVAN.Identity.Business.Interfaces;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business;

public class NavigationService : INavigationService
{
    /// <summary>
    /// Only read in the constructor, to obtain _repository.
    /// </summary>
    private readonly ILegacyUnitOfWork _unitOfWork;
    private readonly IRightService _rightService;
    private readonly INavigationRepository _navigationRepository;
    private readonly IRightMapRoleRepository _rightMapRoleRepository;
    private readonly ILogger<NavigationService> _logger;
    /// <summary>
    /// Generic repository queried synchronously by GetListParentNav and GetListChildNav, separate
    /// from the async _navigationRepository.
    /// </summary>
    private readonly ILegacyRepository<BsdNavigation> _repository;

    public NavigationService(
        INavigationRepository navigationRepository,
        IRightService rightService,
        IRightMapRoleRepository rightMapRoleRepository,
        ILegacyUnitOfWork unitOfWork,
        ILogger<NavigationService> logger)
    {
        _rightService = rightService;
        _rightMapRoleRepository = rightMapRoleRepository;
        _navigationRepository = navigationRepository;
        _unitOfWork = unitOfWork;
        _logger = logger;

        // Depends on _unitOfWork having been assigned above.
        _repository = _unitOfWork.GetRepository<BsdNavigation>();
    }

    public virtual async Task<IEnumerable<NavigationModel>> ListNavigationOfAnUserAsync(Guid applicationId, PositionEnum? position, RequestUser user)
    {
        // Returns only active entries the user may see, optionally narrowed to one position.
        var navigations = await GetBsdNavigationOfAnUserAsync(applicationId, position, user);

        return AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>(navigations.ToList());
    }

    public virtual async Task<IEnumerable<NavigationModel>> ListNavigationOfAnUserAsTreeAsync(Guid applicationId, PositionEnum? position, RequestUser user)
    {
        var navigations = await GetBsdNavigationOfAnUserAsync(applicationId, position, user);
        var results = new List<NavigationModel>();
        // Roots here are entries whose ParentCode is null (an empty string does not count),
        // ordered by c_left. Each root then recursively collects its children from the same
        // filtered set, so a child whose parent was filtered out does not appear at all.
        foreach (var nav in navigations.Where(x => x.ParentCode == null).OrderBy(x => x.c_left))
        {
            results.Add(GetChildrenNav(navigations, nav));
        }

        return results;
    }

    public virtual async Task<IEnumerable<NavigationModel>> ListNavigationOfARoleAsync(Guid applicationId, Guid roleId)
    {
        // Resolves role to right ids, right ids to rights, and rights to their codes, then loads
        // the navigations bound to those codes.
        var rightIds = await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, roleId);
        var rights = await _rightService.ListAsync(applicationId, rightIds);
        var navigations = await _navigationRepository.ListByRightCodesAsync(applicationId, rights.Select(x => x.Code));
        return AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>(navigations.ToList());
    }

    public virtual async Task<IEnumerable<NavigationModel>> ListByRightCodesAsync(Guid applicationId, IEnumerable<string> rightCodes)
    {
        return AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>((await _navigationRepository.ListByRightCodesAsync(applicationId, rightCodes)).ToList());
    }

    public virtual async Task<IEnumerable<NavigationModel>> ListByRightCodesAsTreeAsync(Guid applicationId, IEnumerable<string> rightCodes)
    {
        // Materialised once so the recursive GetChildrenNav calls reuse the same list instead of
        // re-enumerating the repository result.
        var navigations = (await _navigationRepository.ListByRightCodesAsync(applicationId, rightCodes)).ToList();
        var results = new List<NavigationModel>();
        // Unlike ListNavigationOfAnUserAsTreeAsync, roots include blank or whitespace ParentCode
        // and are ordered by Order rather than c_left.
        foreach (var nav in navigations.Where(x => string.IsNullOrWhiteSpace(x.ParentCode)).OrderBy(n => n.Order))
        {
            results.Add(GetChildrenNav(navigations, nav));
        }

        return results;
    }

    public virtual async Task<Pagination<NavigationModel>> GetAllAsync(Guid applicationId, NavigationQueryModel query)
    {
        return AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>(await _navigationRepository.GetAllAsync(applicationId, query));
    }

    public virtual async Task<IEnumerable<NavigationModel>> ListAllAsync(Guid applicationId)
    {
        return AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>((await _navigationRepository.ListAllAsync(applicationId)).ToList());
    }

    public virtual async Task<IEnumerable<NavigationModel>> ListAllAsync(Guid applicationId, NavigationQueryModel query)
    {
        return AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>((await _navigationRepository.ListAllAsync(applicationId, query)).ToList());
    }

    public virtual async Task<NavigationModel> FindAsync(Guid applicationId, Guid id)
    {
        return AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>(await _navigationRepository.FindAsync(applicationId, id));
    }

    public virtual async Task<NavigationModel> CreateAsync(Guid applicationId, NavigationCreateRequestModel request, Guid actorId)
    {
        var nav = ConvertFromRequestCreateModel(request);

        // Null, empty and "#/" values skip the uniqueness check, so any number of entries may
        // share "#/".
        if (!string.IsNullOrEmpty(nav.UrlRewrite) && nav.UrlRewrite != "#/")
        {
            // check url rewite used
            if (await IsUrlRewriteExist(applicationId, nav.UrlRewrite))
            {
                throw new ArgumentException("UrlRewriteUsed");
            }
        }

        if (!string.IsNullOrEmpty(nav.Code))
        {
            // No navigationId is passed, so any stored entry with this code counts as a clash.
            if (await IsCodeExist(applicationId, nav.Code))
            {
                throw new ArgumentException("NavigationCodeUsed");
            }
        }


        var newNav = await _navigationRepository.SaveAsync(applicationId, nav, actorId);
        return ConvertFromEntity(newNav);
    }


    /// <summary>
    /// Cho phép paste một cây menu tree
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="request"></param>
    /// <param name="actorId"></param>
    /// <returns></returns>
    public virtual async Task<IEnumerable<NavigationModel>> CreateAsync(Guid applicationId, IEnumerable<NavigationCreateRequestModel> request, Guid actorId)
    {
        // Every entry is converted and checked, against stored entries and the rest of the batch,
        // before anything is saved. The first clash throws and nothing from the batch is written.
        var navs = request.Select(x => ConvertFromRequestCreateModel(x)).ToList();
        // Every entry is checked before anything is saved, so one clash throws and leaves the
        // whole batch unwritten.
        foreach (var nav in navs)
        {
            if (!string.IsNullOrEmpty(nav.UrlRewrite) && nav.UrlRewrite != "#/")
            {
                // check url rewite used
                if (await IsUrlRewriteExist(applicationId, nav.UrlRewrite) || navs.Count(x => x.UrlRewrite == nav.UrlRewrite) > 1)
                {
                    throw new ArgumentException("UrlRewriteUsed");
                }
            }

            // Entries without an application id take the target one, so only entries carrying a
            // different id trigger RecreateIdAndParentAsync below.
            if (nav.ApplicationId == Guid.Empty)
            {
                nav.ApplicationId = applicationId;
            }

            if (!string.IsNullOrEmpty(nav.Code))
            {
                // The Id is derived from the type name, application id and code, so the same code
                // in the same application always yields the same Id. Passing that Id to
                // IsCodeExist means a stored entry with this code and this derived Id is not
                // treated as a clash.
                nav.Id = GuidUtils.GenerateGuidFromString($"{nameof(BsdNavigation)}-{applicationId}-{nav.Code}");

                if (await IsCodeExist(applicationId, nav.Code, nav.Id) || navs.Count(x => nav.Code.Equals(x.Code, StringComparison.OrdinalIgnoreCase)) > 1)
                {
                    throw new ArgumentException("NavigationCodeUsed");
                }
            }
        }

        if (navs.Any(x => x.ApplicationId != applicationId))
        {
            // The returned sequence is ignored because the method changes the entities in the navs
            // list in place.
            await RecreateIdAndParentAsync(applicationId, navs);
        }
        var newNavs = await _navigationRepository.SaveAsync(applicationId, navs, actorId);

        // Select is lazy, so ConvertFromEntity runs when the caller enumerates the result.
        return newNavs.Select(x => ConvertFromEntity(x));
    }

    public virtual async Task<NavigationModel> UpdateAsync(Guid applicationId, Guid navigationId, NavigationUpdateRequestModel request, Guid actorId)
    {
        var currentNav = await _navigationRepository.FindAsync(applicationId, navigationId);

        if (currentNav == null)
        {
            throw new NotFoundException("NavigationNotExist");
        }

        var parentCode = request.ParentCode;
        if (!string.IsNullOrWhiteSpace(parentCode))
        {
            // Prevents a cycle: the new parent may not be one of this entry's own descendants,
            // matched by Code.
            var descendents = await _navigationRepository.GetDescendents(applicationId, currentNav.Id);
            if (descendents.Any(x => x.Code == parentCode))
            {
                throw new Exception("ParentCannotBeItsChildren");
            }
        }

        List<Guid> result = GetListChildNav(navigationId);
        result.Add(navigationId);


        if (!string.IsNullOrEmpty(request.UrlRewrite) && request.UrlRewrite != "#/")
        {
            // Passing navigationId stops the entry's own current UrlRewrite from counting as a
            // clash.
            if (await IsUrlRewriteExist(applicationId, request.UrlRewrite, navigationId))
            {
                throw new ArgumentException("UrlRewriteUsed");
            }
        }

        if (!string.IsNullOrEmpty(request.Code))
        {
            if (await IsCodeExist(applicationId, request.Code, navigationId))
            {
                throw new ArgumentException("NavigationCodeUsed");
            }
        }

        // These fields are overwritten even when the request leaves them null, whereas
        // RightCodeObj is replaced only when supplied.
        currentNav.Name = request.Name;
        currentNav.ParentCode = request.ParentCode;
        currentNav.UrlRewrite = request.UrlRewrite;
        currentNav.IconClass = request.IconClass;
        currentNav.Status = request.Status;
        currentNav.Order = request.Order;
        currentNav.Code = request.Code;
        currentNav.SubUrl = request.SubUrl;
        currentNav.PositionObj = request.PositionObj;
        currentNav.IsActive = request.IsActive;
        if (request.RightCodeObj != null)
        {
            currentNav.RightCodeObj = request.RightCodeObj;
        }

        var newNav = await _navigationRepository.SaveAsync(applicationId, currentNav, actorId);

        return ConvertFromEntity(newNav);
    }

    public virtual async Task<Guid> DeleteAsync(Guid applicationId, Guid navigationId)
    {
        // The existence check makes an unknown id raise NotFoundException before the repository is
        // asked to delete.
        var currentNav = await _navigationRepository.FindAsync(applicationId, navigationId);
        if (currentNav == null)
        {
            throw new NotFoundException("NavigationNotExist");
        }

        return await _navigationRepository.DeleteAsync(applicationId, navigationId);
    }

    public virtual async Task<Guid> DeleteAsync(Guid applicationId, string code)
    {
        // Resolves the code to an Id first, because the repository delete used here takes an Id.
        var currentNav = await _navigationRepository.FindByCodeAsync(applicationId, code);
        if (currentNav == null)
        {
            throw new NotFoundException("NavigationNotExist");
        }

        return await _navigationRepository.DeleteAsync(applicationId, currentNav.Id);
    }

    public virtual async Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<Guid> navIds)
    {
        // Batch deletes pass straight to the repository without an existence check.
        return await _navigationRepository.DeleteAsync(applicationId, navIds);
    }

    public virtual async Task<IEnumerable<Guid>> DeleteAsync(Guid applicationId, IEnumerable<string> codes)
    {
        return await _navigationRepository.DeleteAsync(applicationId, codes);
    }

    /// <summary>
    /// Returns true only when another entry holds the value. For example, if entry X has "/a",
    /// checking "/a" for X gives false, for Y gives true, and with no id gives true.
    /// </summary>
    public virtual async Task<bool> IsUrlRewriteExist(Guid applicationId, string urlRewrite, Guid? navigationId = null)
    {
        var currentNav = await _navigationRepository.FindByUrlRewriteAsync(applicationId, urlRewrite);
        if (currentNav == null)
        {
            return false;
        }

        if (!navigationId.HasValue)
        {
            return true;
        }

        return currentNav.Id != navigationId;
    }

    public virtual async Task<bool> IsCodeExist(Guid applicationId, string code, Guid? navigationId = null)
    {
        var currentNav = await _navigationRepository.FindByCodeAsync(applicationId, code);
        if (currentNav == null)
        {
            return false;
        }

        if (!navigationId.HasValue)
        {
            return true;
        }

        return currentNav.Id != navigationId;
    }

    /// <summary>
    /// Collects ancestor ids, nearest first, by following ParentId with one query per level. If C
    /// is a child of B and B a child of A, calling it with C gives [B, A]. An entry that has no
    /// parent, or that is not found, gives an empty list.
    /// </summary>
    private List<Guid> GetListParentNav(Guid? navId)
    {
        List<Guid> result = new List<Guid>();
        var navParent = _repository.Get(sp => sp.Id == navId, "").FirstOrDefault();
        if (navParent != null)
        {
            if (navParent.ParentId != null)
            {
                result.Add(navParent.ParentId.Value);
                List<Guid> temps = GetListParentNav(navParent.ParentId);
                if (temps.Count > 0)
                {
                    foreach (Guid item in temps)
                    {
                        result.Add(item);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Collects descendant ids depth-first, each child followed by its own subtree, with one query
    /// per node. A leaf gives an empty list.
    /// </summary>
    private List<Guid> GetListChildNav(Guid? navId)
    {
        List<Guid> result = new List<Guid>();
        var children = _repository.Get(sp => sp.ParentId == navId, "");
        if (children != null && children.Any())
        {
            foreach (var child in children)
            {
                result.Add(child.Id);
                List<Guid> temps = GetListChildNav(child.Id);
                if (temps.Count > 0)
                {
                    foreach (Guid item in temps)
                    {
                        result.Add(item);
                    }
                }
            }
        }

        return result;
    }

    private NavigationModel GetChildrenNav(IEnumerable<BsdNavigation> navs, BsdNavigation nav)
    {
        NavigationModel rNav = ConvertFromEntity(nav);
        // A child must both name this entry's Code as its ParentCode and sit exactly one level
        // deeper. Children are ordered by c_left.
        var children = navs.Where(n => n.ParentCode == nav.Code && n.c_level == nav.c_level + 1).OrderBy(x => x.c_left);
        if (children.Any())
        {
            // Assigned only when children exist, so a leaf keeps whatever SubChild a new
            // NavigationModel starts with.
            rNav.SubChild = new List<NavigationModel>();
            foreach (var child in children)
            {
                rNav.SubChild.Add(GetChildrenNav(navs, child));
            }
        }

        return rNav;
    }


    /// <summary>
    /// Copies a subset of fields: Status, IsActive, SubUrl and RightCodeObj are not carried over. A
    /// null c_level becomes Level 0.
    /// </summary>
    private NavigationModel ConvertFromEntity(BsdNavigation nav)
    {
        var n = new NavigationModel();

        n.Id = nav.Id;
        n.ApplicationId = nav.ApplicationId;
        n.ParentId = nav.ParentId;
        n.ParentCode = nav.ParentCode;
        n.Code = nav.Code;
        n.Name = nav.Name;
        n.UrlRewrite = nav.UrlRewrite;
        n.IconClass = nav.IconClass;
        n.Level = nav.c_level.GetValueOrDefault();
        n.Order = nav.Order;
        n.PositionObj = nav.PositionObj;
        return n;
    }

    private BsdNavigation ConvertFromRequestCreateModel(NavigationCreateRequestModel request)
    {
        // Every converted request gets a fresh random Id. ParentId and ApplicationId are not taken
        // from the request.
        var id = Guid.NewGuid();
        var nav = new BsdNavigation
        {
            Id = id,
            ParentCode = request.ParentCode,
            Name = request.Name,
            Code = request.Code,
            Status = request.Status,
            IsActive = request.IsActive,
            UrlRewrite = request.UrlRewrite,
            IconClass = request.IconClass,
            Order = request.Order,

            SubUrl = request.SubUrl,
            RightCodeObj = request.RightCodeObj,
            PositionObj = request.PositionObj
        };

        return nav;
    }

    private async Task<IEnumerable<BsdNavigation>> GetBsdNavigationOfAnUserAsync(Guid applicationId, PositionEnum? position, RequestUser user)
    {
        IEnumerable<BsdNavigation> ents;

        // super user
        if (user.IsSuperUser)
        {
            ents = await _navigationRepository.ListAllAsync(applicationId);
        }
        else
        {
            var rights = await _rightService.ListRightsOfAnUserAsync(applicationId, user);
            ents = await _navigationRepository.ListByRightCodesAsync(applicationId, rights.Select(x => x.Code));
        }

        // Filtering happens in memory after loading, and the returned sequence is lazy.
        if (position != null)
        {
            return ents.Where(x => x.IsActive && x.PositionObj == position.Value);
        }
        else
        {
            return ents.Where(x => x.IsActive);
        }
    }

    /// <summary>
    /// Hàm tạo lại ID và ParentId
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="entities"></param>
    /// <returns></returns>
    private async Task<IEnumerable<BsdNavigation>> RecreateIdAndParentAsync(Guid applicationId, IEnumerable<BsdNavigation> entities)
    {
        // Maps each distinct old ParentId to itself. When the parent entity in the batch receives
        // a new Id, its value is replaced with that Id so children can be relinked afterwards.
        var parentIdsDict = entities.Where(x => x.ParentId != null).Select(x => x.ParentId).Distinct().ToDictionary(t => t, t => t);

        foreach (var entity in entities)
        {
            entity.ApplicationId = applicationId;
            // An entry whose code already exists in the target application keeps the stored Id, so
            // saving it targets that row.
            var dbNav = await _navigationRepository.FindByCodeAsync(applicationId, entity.Code);
            if (dbNav != null)
            {
                // continue  giữ nguyên ID
                entity.Id = dbNav.Id;
            }
            else
            {
                // The old Id is kept because parentIdsDict is keyed by old Ids.
                var id = entity.Id;

                if (!string.IsNullOrEmpty(entity.Code))
                {
                    // Uses the same deterministic Id scheme as the batch CreateAsync; entries
                    // without a code get a random Id.
                    entity.Id = GuidUtils.GenerateGuidFromString($"{nameof(BsdNavigation)}-{applicationId}-{entity.Code}");
                }
                else
                {
                    entity.Id = Guid.NewGuid();
                }

                // check is parentId
                if (parentIdsDict.ContainsKey(id))
                {
                    parentIdsDict[id] = entity.Id;
                }
            }
        }

        // set new parent Id
        foreach (var item in parentIdsDict)
        {
            // Children are found by their old ParentId. For example, if parent P moves from p1 to
            // p2, a child with ParentId p1 gets ParentId p2 and P's Code as its ParentCode. The
            // ParentCode becomes null if no entity in the batch holds the new Id.
            var children = entities.Where(x => x.ParentId == item.Key);
            if (children != null && children.Any())
            {
                foreach (var oldChild in children)
                {
                    oldChild.ParentId = item.Value;
                    oldChild.ParentCode = entities.FirstOrDefault(x => x.Id == oldChild.ParentId)?.Code;
                }
            }
        }


        return entities;
    }
}
