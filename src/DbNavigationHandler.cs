/*
 * Reads, builds and edits a tree of navigation items per application, along with the role rows
 * that decide which user sees which item. Trees are loaded flat from the database and linked in
 * memory by the recursive GetNav overloads, through either ParentId or ParentCode and Code. Each
 * item stores its ancestry twice, as an IdPath of ids and a Path of names, plus a Level; create
 * and update recompute these, and UpdateNavChilds pushes them down to every descendant. A role
 * given to an item is also copied onto each of its ancestors, with the source item kept in
 * FromSubNavigation, and the update, delete and role methods keep these copies in step. Most
 * helpers open their own UnitOfWork and so see only saved data, which is why MoveRole and
 * UpdateRoleInNavigations are called only after the main save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.DB;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using Serilog;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Every public method except GetByRightCodesAsync and GetByUserIdAsync catches exceptions,
    /// logs them and returns a server error response instead.
    /// </summary>
    public class DbNavigationHandler : INavigationHanlder
    {
        /// <summary>
        /// Builds one node and then, recursively, every descendant found in navs by ParentId.
        /// Children keep the order they have in navs, so callers sort navs by Order first. A
        /// UnitOfWork is opened for each node. When isGetRoles is set, RoleList gets the distinct
        /// role ids on the item, and these include copies placed there from descendants. SubChild
        /// and RoleList are never null; they stay empty for a leaf, or when roles are not
        /// requested.
        /// </summary>
        private static NavigationModel GetNav(List<BsdNavigation> navs, BsdNavigation nav, bool isGetRoles)
        {
            var response = new NavigationModel
            {
                Id = nav.Id,
                ApplicationId = nav.ApplicationId,
                ParentId = nav.ParentId,
                IconClass = nav.IconClass,
                Code = nav.Code,
                Name = nav.Name,
                Order = nav.Order,
                Status = nav.Status,
                UrlRewrite = nav.UrlRewrite,
                IdPath = nav.IdPath,
                Path = nav.Path,
                Level = nav.Level,
                SubUrl = nav.SubUrl,
                SubChild = new List<NavigationModel>(),
                RoleList = new List<Guid>()
            };
            using var unitOfWork = new UnitOfWork(new DatabaseFactory());
            if (isGetRoles)
            {
                var roleList = unitOfWork.GetRepository<BsdNavigationMapRole>().Get(s => s.NavigationId == nav.Id)
                    .Select(s => s.RoleId).Distinct().ToList();
                var data = new List<Guid>();
                foreach (var role in roleList) data.Add(role);

                response.RoleList = data;
            }

            // An item whose ParentId points to an item missing from navs is never reached from a
            // root, so it drops out of the tree together with its subtree.
            foreach (var item in navs.Where(s => s.ParentId == nav.Id)) response.SubChild.Add(GetNav(navs, item, isGetRoles));

            return response;
        }

        /// <summary>
        /// Returns the tree of items whose RightCode is in rightCodes. Roots are items with a blank
        /// ParentCode, taken in Order, and children are linked through the ParentCode overload of
        /// GetNav. An item whose parent lacks a listed right code is left out with its subtree.
        /// Failures are logged and rethrown rather than wrapped in a response.
        /// </summary>
        public async Task<IList<NavigationModel>> GetByRightCodesAsync(Guid applicationId, IList<string> rightCodes)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
                {
                    // The list is materialised once here, and GetNav then links it in memory
                    // without further queries.
                    var navs = await unitOfWork.GetRepository<BsdNavigation>()
                        .GetListAsync(x => x.ApplicationId == applicationId && rightCodes.Contains(x.RightCode));

                    var response = new List<NavigationModel>();
                    foreach (var item in navs.Where(nav => string.IsNullOrWhiteSpace(nav.ParentCode))
                        .OrderBy(n => n.Order)) 
                    {
                        response.Add(GetNav(navs, item));
                    }

                    return response;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                throw ex;
            }
        }

        /// <summary>
        /// Builds the tree a user may see in one application. roleIds and navIds are not
        /// materialised before use, so both filters are evaluated as part of the item query run by
        /// ToListAsync. Exceptions are not caught in this method.
        /// </summary>
        public async Task<Response> GetByUserIdAsync(Guid userId, Guid applicationId)
        {
            var navigations = new List<NavigationModel>();
            using var unitOfWork = new UnitOfWork(new DatabaseFactory());
            // Only items that one of the user's roles reaches; a role given to an item is also on
            // its ancestors, so the items found still form whole branches.
            var roleIds = unitOfWork.GetRepository<IdmUserMapRole>().Get(s => s.UserId == userId).Select(s => s.RoleId);
            var navIds = unitOfWork.GetRepository<BsdNavigationMapRole>().Get(s => roleIds.Contains(s.RoleId)).Select(s => s.NavigationId);
            var listNav = await unitOfWork.GetRepository<BsdNavigation>()
                .Get(s => s.ApplicationId == applicationId && navIds.Contains(s.Id)).OrderBy(s => s.Order).ToListAsync();
            // No item that the user reaches yields a list response wrapping null, not an empty list.
            if (listNav == null || listNav.Count <= 0) return new ResponseList<NavigationModel>(null);

            // Only items with no parent start a branch. Because listNav is sorted by Order, roots
            // and children both come out in Order.
            foreach (var model in listNav)
                if (model.ParentId == null)
                    navigations.Add(GetNav(listNav, model, false));

            return new ResponseList<NavigationModel>(navigations);
        }


        /// <summary>
        /// Loads one item of the application and maps it with AutoMapperUtils. RoleList then gets
        /// every role id mapped to it, direct or copied from a descendant. Unlike GetNav, it does
        /// not remove duplicates, so a role held both ways appears twice.
        /// </summary>
        public async Task<Response> GetAsync(Guid applicationId, Guid id)
        {
            try
            {
                using var unitOfWork = new UnitOfWork(new DatabaseFactory());
                var navigation = await unitOfWork.GetRepository<BsdNavigation>()
                    .FindAsync(x => x.ApplicationId == applicationId && x.Id == id);
                var model = AutoMapperUtils.AutoMap<BsdNavigation, NavigationModel>(navigation);
                model.RoleList = await unitOfWork.GetRepository<BsdNavigationMapRole>().GetAll()
                    .Where(navrole => navrole.NavigationId == navigation.Id)
                    .Select(navrole => navrole.RoleId).ToListAsync();
                return new ResponseObject<NavigationModel>(model);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the whole tree of an application, and with isGetRoles each node also carries its
        /// role ids. An application with no items yields a list response wrapping null, not an
        /// empty list.
        /// </summary>
        public async Task<Response> GetTreeAsync(Guid applicationId, bool isGetRoles)
        {
            try
            {
                using var unitOfWork = new UnitOfWork(new DatabaseFactory());
                var navigations = new List<NavigationModel>();
                var listNav = await unitOfWork.GetRepository<BsdNavigation>().Get(s => s.ApplicationId == applicationId)
                    .OrderBy(s => s.Order).ToListAsync();
                if (listNav != null && listNav.Count > 0)
                {
                    foreach (var model in listNav)
                        if (model.ParentId == null)
                            navigations.Add(GetNav(listNav, model, isGetRoles));

                    return new ResponseList<NavigationModel>(navigations);
                }

                return new ResponseList<NavigationModel>(null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates an item under request.ParentModel, or as a root when that is null. IdPath, Path
        /// and Level are taken from the parent model sent in the request, not from the stored
        /// parent row.
        /// </summary>
        public async Task<Response> CreateAsync(NavigationCreateModel request, Guid applicationId, Guid userId)
        {
            try
            {
                using var unitOfWork = new UnitOfWork(new DatabaseFactory());
                // The id is generated up front so that IdPath can contain it before the row is
                // saved.
                var newId = Guid.NewGuid();
                // IdPath and Path append the new id or the name, plus a slash, to the parent's
                // value. For a parent with IdPath "P/" and Level 1, the new item gets "P/<newId>/"
                // and Level 2, while a root gets "<newId>/" and Level 0. A parent whose IdPath or
                // Path is null counts as no parent for that field only; Level still uses the
                // parent's Level plus one.
                var model = new BsdNavigation
                {
                    Id = newId,
                    Name = request.Name,
                    Code = request.Code,
                    Status = request.Status,
                    UrlRewrite = request.UrlRewrite,
                    IconClass = request.IconClass,
                    Order = request.Order,
                    SubUrl = request.SubUrl,
                    IdPath = request.ParentModel == null
                        ? newId + "/"
                        : request.ParentModel.IdPath == null
                            ? newId + "/"
                            : request.ParentModel.IdPath + newId + "/",
                    Path = request.ParentModel == null
                        ? request.Name + "/"
                        : request.ParentModel.Path == null
                            ? request.Name + "/"
                            : request.ParentModel.Path + request.Name + "/",
                    Level = request.ParentModel == null ? 0 : request.ParentModel.Level + 1
                }.InitCreate(
                    applicationId, userId);
                // For a root ParentId stays null, so the parent lookup below matches nothing and
                // no HasChild flag is set.
                if (request.ParentModel != null) model.ParentId = request.ParentModel.Id;

                // UrlRewrite must be unique among saved items, ignoring case. Empty values and the
                // value "#/" are not checked and may repeat.
                if (!string.IsNullOrEmpty(model.UrlRewrite) && model.UrlRewrite != "#/")
                {
                    var isCheck = CheckUrlRewrite(model.UrlRewrite);
                    if (isCheck)
                        return new ResponseError(Code.BadRequest, "Đường dẫn: " + model.UrlRewrite + " đã tồn tại");
                }

                // Code is checked the same way, ignoring case, and an empty code skips the check.
                if (!string.IsNullOrEmpty(model.Code))
                {
                    var isCheck = CheckCode(model.Code);
                    if (isCheck)
                        return new ResponseError(Code.BadRequest, "Mã: " + model.Code + " đã tồn tại");
                }

                unitOfWork.GetRepository<BsdNavigation>().Add(model);
                var parentNav = await unitOfWork.GetRepository<BsdNavigation>().FindAsync(s => s.Id == model.ParentId);

                // The parent is loaded through this same unit of work, so its HasChild flag is
                // saved with the new item. The ParentCode overload of GetNav walks an item's
                // children only when HasChild is set.
                if (parentNav != null)
                {
                    parentNav.HasChild = true;
                    unitOfWork.GetRepository<BsdNavigation>().Update(parentNav);
                }

                // Roles are written only after the save, because UpdateRoleInNavigations opens its
                // own UnitOfWork and rejects an id it cannot find. Its response is ignored, so a
                // failure there still returns the created item.
                if (await unitOfWork.SaveAsync() > 0)
                {
                    if (request.RoleList != null && request.RoleList.Any())
                        await UpdateRoleInNavigations(model.Id, request.RoleList.ToList());

                    // The returned model holds only some of the saved fields; IdPath, Path and
                    // Level are not included.
                    return new ResponseObject<NavigationModel>(new NavigationModel
                    {
                        Id = model.Id,
                        Name = model.Name,
                        ParentId = model.ParentId,
                        Code = model.Code,
                        UrlRewrite = model.UrlRewrite,
                        Order = model.Order,
                        Status = model.Status,
                        SubUrl = model.SubUrl
                    });
                }

                Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }


        /// <summary>
        /// Updates an item's fields and its place in the tree, rebuilds the paths of all its
        /// descendants, and moves role copies from the old ancestors to the new ones. Choosing the
        /// item itself or one of its descendants as parent is refused. Such a cycle would make
        /// GetListParentNav and UpdateNavChilds recurse without end.
        /// </summary>
        public async Task<Response> UpdateAsync(Guid navigationId, NavigationUpdateModel request, Guid applicationId, Guid userId)
        {
            try
            {
                using var unitOfWork = new UnitOfWork(new DatabaseFactory());
                // The item is looked up by id alone; applicationId is not used to find it.
                var model = await unitOfWork.GetRepository<BsdNavigation>().FindAsync(navigationId);
                if (model == null)
                {
                    Log.Error(string.Format("{0} is not found", navigationId));
                    return new ResponseError(Code.BadRequest, "Id không tồn tại");
                }

                var datas = unitOfWork.GetRepository<BsdNavigation>();
                // check navigation's parent id request is child navigation of navigation before update
                var childNavIds = GetListChildNav(navigationId); 
                // Adding the item's own id makes choosing itself as its own parent fail the same
                // check.
                childNavIds.Add(navigationId); 
                foreach(var childNavId in childNavIds)
                {
                    if (request.ParentModel != null && childNavId == request.ParentModel.Id)
                        return new ResponseError(Code.BadRequest, "Không được chọn điều hướng cha là điều hướng con của điều hướng hiện tại");
                }
                
                // The uniqueness checks pass the item's own id, so its current values do not count
                // as duplicates.
                if (!string.IsNullOrEmpty(request.UrlRewrite) && request.UrlRewrite != "#/")
                {
                    var isCheck = CheckUrlRewrite(request.UrlRewrite,
                        navigationId); // kiểm tra tồn tại urlRewrite (urlRewrite không được phép trùng) 
                    if (isCheck)
                        return new ResponseError(Code.BadRequest, "Đường dẫn: " + request.UrlRewrite + " đã tồn tại");
                }

                if (!string.IsNullOrEmpty(request.Code))
                {
                    var isCheck =
                        CheckCode(request.Code, navigationId); // kiểm tra tồn tại code (code không được phép trùng) 
                    if (isCheck)
                        return new ResponseError(Code.BadRequest, "Mã: " + request.Code + " đã tồn tại");
                }
                model.Name = request.Name;
                model.UrlRewrite = request.UrlRewrite;
                model.IconClass = request.IconClass;
                model.Status = request.Status;
                model.Order = request.Order;
                model.Code = request.Code;
                model.SubUrl = request.SubUrl;
                // A null ParentModel detaches the item and makes it a root at Level 0, even if it
                // had a parent before.
                if (request.ParentModel == null)
                {
                    model.ParentId = null;
                    model.IdPath = model.Id.ToString() + "/";
                    model.Path = request.Name + "/";
                    model.Level = 0;
                }
                else
                {
                    var parentNavId = request.ParentModel.Id;
                    // IdPath and level change only when the parent changes; Path also takes a new
                    // name under the same parent, and children below are rebuilt from it.
                    var parentNav = await unitOfWork.GetRepository<BsdNavigation>().FindAsync(s => s.Id == parentNavId);
                    // If the requested parent differs but is not found, the hierarchy is left
                    // alone: the item stays under its old parent and keeps its old Path. Under the
                    // same parent only Path is rebuilt. If that parent is not found,
                    // parentNav?.Path is null and Path becomes just the name plus a slash.
                    if (parentNavId != model.ParentId) // update parent nav
                    {
                        if (parentNav != null)
                        {
                            parentNav.HasChild = true;
                            unitOfWork.GetRepository<BsdNavigation>().Update(parentNav);

                            model.ParentId = request.ParentModel.Id; 
                            model.IdPath = parentNav.IdPath + model.Id.ToString() + "/";
                            model.Path = parentNav.Path + request.Name + "/";
                            model.Level = parentNav.Level + 1;
                        }
                    }
                    else model.Path = parentNav?.Path + request.Name + "/";
                }

                datas.Update(model.InitUpdate(applicationId, userId));

                // update child, path, level, idPath
                UpdateNavChilds(model, datas); 

                // update role
                var navigationMapRoleRepo = unitOfWork.GetRepository<BsdNavigationMapRole>();
                // sourceNavIds holds the descendants whose roles were copied onto this item.
                var sourceNavIds = unitOfWork.GetRepository<BsdNavigationMapRole>().GetAll()
                            .Where(d => d.NavigationId == navigationId && d.FromSubNavigation != null)
                            .Select(d => d.FromSubNavigation).Distinct().ToList();

                // staleCopies starts with the copies this item placed on its ancestors.
                var staleCopies = unitOfWork.GetRepository<BsdNavigationMapRole>().GetAll()
                                    .Where(d => d.FromSubNavigation == navigationId).ToList();
                // For each descendant whose roles were copied onto this item, that descendant's
                // copies on every ancestor of this item are also marked stale. GetListParentNav
                // opens its own UnitOfWork, so before the save it still returns the old ancestors,
                // which are the ones holding these copies. For example, with C under B under A and
                // a copy (C, R, from D), the rows (B, R, from D) and (A, R, from D) are deleted.
                if (sourceNavIds.Any())
                {
                    var listParentNavIds = GetListParentNav(navigationId);
                    if (listParentNavIds.Count > 0)
                    {
                        foreach (Guid? sourceNavId in sourceNavIds)
                        {
                            foreach (Guid parentId in listParentNavIds)
                            {
                                var ancestorCopies = unitOfWork.GetRepository<BsdNavigationMapRole>()
                                                           .GetAll()
                                                           .Where(d => d.FromSubNavigation == sourceNavId
                                                                        && d.NavigationId == parentId)
                                                           .ToList();
                                staleCopies = staleCopies.Concat(ancestorCopies).ToList();
                            }
                        }
                    }
                }

                // The copies are deleted before the save and recreated by MoveRole afterwards.
                // This moves them onto the new ancestors, or simply recreates them on the same
                // ones when the parent did not change.
                foreach (var item in staleCopies)
                    navigationMapRoleRepo.Delete(item);
                
                // MoveRole runs after the save so that its own UnitOfWork sees the new parent
                // chain. If the save reports no affected rows, the error response is returned and
                // roles are left as they are.
                if (unitOfWork.Save() >= 1)
                {
                    //Move role vs navId cha
                    MoveRole(model.Id);

                    // A null RoleList leaves the item's roles untouched. An empty list removes all
                    // of them through UpdateRoleInNavigations.
                    if (request.RoleList != null)
                        await UpdateRoleInNavigations(navigationId, request.RoleList.ToList());

                    return new ResponseUpdate(model.Id);
                }

                Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes one item, together with its own role rows and the copies it placed on ancestors,
        /// matched through NavigationId or FromSubNavigation. An unknown id saves nothing and falls
        /// through to the error response.
        /// </summary>
        public async Task<Response> DeleteAsync(Guid navigationId)
        {
            try
            {
                using var unitOfWork = new UnitOfWork(new DatabaseFactory());
                var datas = unitOfWork.GetRepository<BsdNavigation>();
                var dNav = await unitOfWork.GetRepository<BsdNavigation>().FindAsync(navigationId);
                if (dNav != null) // delete nav and its navRoles
                {
                    unitOfWork.GetRepository<BsdNavigationMapRole>()
                        .DeleteRange(s => s.NavigationId == dNav.Id || s.FromSubNavigation == dNav.Id);
                    datas.Delete(dNav);
                }

                if (await unitOfWork.SaveAsync() >= 1 && dNav != null)
                    return new ResponseDelete(dNav.Id, dNav.Name);

                Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Xoá toàn bộ each navigationItems chứa navigationId và gán role ẩn (là parentrole)
        /// </summary>
        /// <param name="navigationId"></param>
        /// <returns></returns>
        public async Task<Response> UpdateRoleInNavigations(Guid navigationId, IList<Guid> listRoleId)
        {
            try
            {
                // Makes the item's roles match listRoleId by comparing them with the roles stored
                // on it. Stored roles include copies from descendants, so a copied role missing
                // from the request is removed too, along with its source row.
                using var unitOfWork = new UnitOfWork(new DatabaseFactory());


                if ( await unitOfWork.GetRepository<BsdNavigation>().FindAsync(sp => (sp.Id == navigationId)) == null) // nav cần insert role phải tồn tại
                {
                    Log.Error(string.Format("{0} is not found", navigationId));
                    return new ResponseError(Code.BadRequest, "Id không tồn tại");
                }

                var navigationMapRoleRepo = unitOfWork.GetRepository<BsdNavigationMapRole>();

                // listRole holds every distinct role on the item, whether direct or copied from a
                // descendant.
                var listRole = unitOfWork.GetRepository<BsdNavigationMapRole>().Get(o => o.NavigationId == navigationId)
                    .Select(s => s.RoleId).Distinct().ToList();

                // newAddNavRole is the same list object as listRoleId, so the removals below
                // change the caller's list. Both callers in this class pass a fresh ToList copy.
                var newAddNavRole = listRoleId;

                // keptRoleIds holds roles present both in the database and in the request.
                var keptRoleIds = new List<Guid>();

                // keptRoleIds is the intersection of stored and requested roles. Distinct and the
                // break keep each stored role in it at most once.
                foreach (var item in listRole)
                {
                    foreach (var newTemp in newAddNavRole)
                        if (item == newTemp)
                        {
                            keptRoleIds.Add(item);
                            break;
                        }
                }

                // When the stored and requested roles are the same set, the method returns without
                // saving. For stored {A, B} and request {B, A}, kept is {A, B} and all three
                // counts are 2.
                if (keptRoleIds.Count == newAddNavRole.Count && newAddNavRole.Count == listRole.Count)
                {
                    return new ResponseUpdate(navigationId);
                }


                // After these removals, listRole holds the roles to drop and newAddNavRole the
                // roles to add.
                foreach (var item in keptRoleIds)
                {
                    listRole.Remove(item);
                    newAddNavRole.Remove(item);
                }

                // A row copied from descendant D is deleted along with every copy of the same role
                // that this item or D placed elsewhere, D's own row for that role, and the row
                // itself. A direct row is deleted along with the copies of that role this item
                // placed on its ancestors.
                foreach (var oItem in listRole)
                    foreach (var item in unitOfWork.GetRepository<BsdNavigationMapRole>()
                        .Get(g => g.NavigationId == navigationId && g.RoleId == oItem).ToList())
                        if(!string.IsNullOrEmpty(item.FromSubNavigation+""))
                            unitOfWork.GetRepository<BsdNavigationMapRole>().Delete(rr => (rr.FromSubNavigation == item.NavigationId && rr.RoleId == item.RoleId) 
                                                                                                || (rr.NavigationId == item.FromSubNavigation && rr.RoleId == item.RoleId)
                                                                                                    || (rr.FromSubNavigation == item.FromSubNavigation && rr.RoleId == item.RoleId)
                                                                                                        || rr.Id == item.Id); // xoá các navigationMapRoleRepo con nếu là parentRole
                        else
                            unitOfWork.GetRepository<BsdNavigationMapRole>().Delete(rr => (rr.FromSubNavigation == item.NavigationId && rr.RoleId == item.RoleId)
                                                                                                || rr.Id == item.Id); // xoá các navigationMapRoleRepo con nếu là parentRole

                // Each new role is written to the item and copied to every ancestor, with
                // FromSubNavigation set to this item. For C under B under A, role R gives rows (B,
                // R, from C), (A, R, from C) and (C, R) with no source. Ancestors are read from
                // saved data.
                if (newAddNavRole.Count > 0)
                {
                    var listParentNavIds = GetListParentNav(navigationId); // all ids của các navigation cha

                    foreach (var item in newAddNavRole)
                    {
                        // tuỳ chỉnh parentNav navigationMapRoleRepo
                        BsdNavigationMapRole model = null;
                       

                        foreach (var parentNav in listParentNavIds)
                        {
                            model = new BsdNavigationMapRole
                            {
                                NavigationId = parentNav,
                                RoleId = item,
                                FromSubNavigation = navigationId
                            };

                            navigationMapRoleRepo.Add(model);
                        }

                        model = new BsdNavigationMapRole
                        {
                            RoleId = item,
                            NavigationId = navigationId
                        };

                        navigationMapRoleRepo.Add(model);
                    }
                }

                // If the save reports no affected rows, the error response is returned.
                if (unitOfWork.Save() >= 1) return new ResponseUpdate(navigationId);

                Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return new ResponseError(Code.ServerError, "Có lỗi trong quá trình xử lý: " + ex.Message);
            }
        }

        /// <summary>
        /// Recursively sets Level, Path and IdPath of every descendant from its parent's new
        /// values, depth first, and stamps LastModifiedOnDate with local time. Changes are only
        /// staged in navRepo, and the caller saves them. Children are found by ParentId, which this
        /// walk does not change. For example, parent Path "Menu/" with a child named "Users" gives
        /// "Menu/Users/", and that child's own children build on this value.
        /// </summary>
        private static void UpdateNavChilds(BsdNavigation parentNav, IRepository<BsdNavigation> navRepo)
        {
            try
            {
                var parentNavId = parentNav.Id;
                var childs =
                    navRepo.GetAll().Where(navs => navs.ParentId == parentNavId).ToList();

                foreach (var item in childs)
                {
                    item.ParentId = parentNav.Id;
                    item.Level = parentNav.Level + 1;
                    item.Path = parentNav.Path + item.Name + "/";
                    item.IdPath = parentNav.IdPath + item.Id + "/";
                    item.LastModifiedOnDate = DateTime.Now;
                    navRepo.Update(item);
                    UpdateNavChilds(item, navRepo);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                // throw; keeps the original stack trace for UpdateAsync's catch, which turns it
                // into an error response.
                throw;
            }
        }

        /// <summary>
        /// Copies each role row on the item, direct or itself a copy, to every ancestor found in
        /// saved data. A copy keeps its original source in FromSubNavigation, and a direct row
        /// becomes a copy whose source is this item. It saves on its own UnitOfWork and only logs
        /// errors, so UpdateAsync still reports success if this step fails.
        /// </summary>
        private static void MoveRole(Guid navigationId)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
                {
                    var navigationMapRoleRepo = unitOfWork.GetRepository<BsdNavigationMapRole>();
                    var listParentNavIds = GetListParentNav(navigationId);

                    foreach (var navRole in unitOfWork.GetRepository<BsdNavigationMapRole>()
                        .Get(u => u.NavigationId == navigationId))
                        foreach (var parentNav in listParentNavIds)
                        {
                            var model = new BsdNavigationMapRole
                            {
                                RoleId = navRole.RoleId,
                                NavigationId = parentNav,
                                FromSubNavigation = navRole.FromSubNavigation ?? navRole.NavigationId
                            };
                            navigationMapRoleRepo.Add(model);
                        }

                    Log.Debug(unitOfWork.Save() >= 1 ? "Move role success!" : "Move role Error!");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
            }
        }

        /// <summary>
        /// Reports whether any saved item, other than navigationId when given, has the same
        /// UrlRewrite, comparing lowercased values inside the query. The search covers every
        /// application. An exception is logged and reported as no duplicate.
        /// </summary>
        private static bool CheckUrlRewrite(string url, Guid? navigationId = null)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
                {
                    var navs = unitOfWork.GetRepository<BsdNavigation>().GetAll().Where(nav =>
                        nav.UrlRewrite.ToLower() == url.ToLower());
                    if (navigationId != null) navs = navs.Where(dt => dt.Id != navigationId);

                    if (navs.Any()) return true;

                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return false;
            }
        }

        /// <summary>
        /// Works like CheckUrlRewrite but compares Code. It also covers every application and
        /// answers false on error.
        /// </summary>
        private static bool CheckCode(string code, Guid? navigationId = null)
        {
            try
            {
                using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
                {
                    var navs = unitOfWork.GetRepository<BsdNavigation>().GetAll().Where(nav =>
                        nav.Code.ToLower() == code.ToLower());
                    if (navigationId != null) navs = navs.Where(dt => dt.Id != navigationId);

                    if (navs.Any()) return true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "");
                return false;
            }
        }

        /// <summary>
        /// get all ids of the navigation items that are parent of current navigation item
        /// </summary>  
        /// <param name="navId">The current navigation item id</param>
        /// <returns>
        ///     A list of guid ids of the navigation items that are parent of this current navigation item
        /// </returns>
        private static List<Guid> GetListParentNav(Guid? navId)
        {
            // Walks up through ParentId with one query and one UnitOfWork per level. It returns
            // the nearest parent first and the root last, so C under B under A gives [B, A]. A
            // root, an unknown id or a null id gives an empty list. It reads saved data only and
            // ends only because the parent chain has no cycle.
            using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
            {
                var listParentNavIds = new List<Guid>();
                var parentNav = unitOfWork.GetRepository<BsdNavigation>().Get(sp => (sp.Id == navId)).FirstOrDefault();
                if (parentNav != null && parentNav.ParentId != null)
                {
                    listParentNavIds.Add((Guid)parentNav.ParentId);
                    var ancestorIds = GetListParentNav(parentNav.ParentId);
                    if (ancestorIds.Count > 0)
                        foreach (var parentId in ancestorIds)
                            listParentNavIds.Add(parentId);
                }

                return listParentNavIds;
            }
        }

        /// <summary>
        /// get all ids of the navigation items that are child of current navigation item
        /// </summary>  
        /// <param name="navId">The current navigation item id</param>
        /// <returns>
        ///     A list of guid ids of the navigation items that are child of this current navigation item
        /// </returns>
        private static List<Guid> GetListChildNav(Guid? navId)
        {
            // Collects all descendants depth first, each child followed by its own subtree, using
            // one query per item. It reads saved data only, so UpdateAsync checks a requested
            // parent against the tree as it is stored.
            using (var unitOfWork = new UnitOfWork(new DatabaseFactory()))
            {
                var listChildNavIds = new List<Guid>();
                var childNav = unitOfWork.GetRepository<BsdNavigation>().Get(sp => (sp.ParentId == navId));
                if (childNav != null && childNav.Any())
                {
                    foreach (var item in childNav)
                    {
                        listChildNavIds.Add(item.Id);
                        var descendantIds = GetListChildNav(item.Id);
                        if (descendantIds.Count > 0)
                            foreach (var childId in descendantIds)
                                listChildNavIds.Add(childId);
                    }
                 }

                return listChildNavIds;
            }
        }

        /// <summary>
        /// Builds a node for GetByRightCodesAsync. Children are linked where their ParentCode
        /// equals this item's Code, not by ParentId, and only when HasChild is set. A leaf keeps
        /// SubChild null rather than an empty list, and RoleList, Level and the path fields are not
        /// filled. Children keep their order in navs and are not re-sorted by Order.
        /// </summary>
        private static NavigationModel GetNav(IList<BsdNavigation> navs, BsdNavigation nav)
        {
            var response = new NavigationModel
            {
                Id = nav.Id,
                ParentId = nav.ParentId,
                ParentCode = nav.ParentCode,
                Code = nav.Code,
                Name = nav.Name,
                UrlRewrite = nav.UrlRewrite,
                IconClass = nav.IconClass,
                Order = nav.Order
            };

            if (nav.HasChild)
            {
                response.SubChild = new List<NavigationModel>();
                foreach (var item in navs.Where(n => n.ParentCode == nav.Code))
                {
                    response.SubChild.Add(GetNav(navs, item));
                }
            }
            return response;
        }
    }
}
