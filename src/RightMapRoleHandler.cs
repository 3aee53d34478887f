/*
 * Keeps the links between permissions and user groups within one application, and keeps each group
 * member's per-user permission rows in step with them. Every write method stages its changes on
 * the shared unit of work and commits them with a single SaveAsync at the end, so a check that
 * returns early leaves nothing staged by that call. A per-user row stores, in InheritedFromRoles,
 * the ids of the groups it came from. Granting a permission to a group appends that group's id or
 * creates the row; removing it strips the id, or deletes the row when that id was its only entry.
 * Read methods join the mapping table to permissions or groups and return AutoMapper-built models,
 * and one method replaces a group's member list by working out which users to add and which to
 * remove. Errors are logged through Serilog and returned as error responses, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Repositories;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.DB.EntityFramework;
using GALREVAN.Identity.DB.Models;
using GALREVAN.Identity.Models.Models;
namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Each public operation returns a Response. Success, a rejected request, and a caught
    /// exception all come back through that object, so callers check its code rather than catch
    /// exceptions.
    /// </summary>
    public class RightMapRoleHandler : IRightMapRoleHandler
    {
        /// <summary>
        /// Message texts shared by several methods; the rejection messages written inline elsewhere
        /// are not routed through these constants.
        /// </summary>
        public const string Message_Success = "Success";
        public const string ErrorMessage_UnitOfWorkSaveFailed = "Error when saving data";
        public const string ErrorMessage_RoleNotExist = "RoleNotExist";
        public const string ErrorMessage_RightsNotExist = "RightsNotExist";
        /// <summary>
        /// Every mapping table is reached through this unit of work, and its SaveAsync commits
        /// everything a method has staged in one step.
        /// </summary>
        private readonly ILegacyUnitOfWork _unitOfWork;
        /// <summary>
        /// Only the several-groups AddRightMapRoleAsync uses these two repositories, to look up the
        /// permission and the groups by application.
        /// </summary>
        private readonly IRightRepository _rightRepository;
        private readonly IRoleRepository _roleRepository;

        /// <summary>
        /// The handler holds no state beyond these three dependencies, so any per-call data lives
        /// in locals inside each method.
        /// </summary>
        public RightMapRoleHandler(ILegacyUnitOfWork unitOfWork, IRightRepository rightRepository, IRoleRepository roleRepository)
        {
            _unitOfWork = unitOfWork;
            _rightRepository = rightRepository;
            _roleRepository = roleRepository;
        }


        /// <summary>
        /// Removes one permission from one group, then revokes what members inherited from that
        /// group for the same permission. Members who still inherit it from another group keep
        /// their row.
        /// </summary>
        public virtual async Task<Response> DeleteRightMapRoleAsync(Guid roleId, Guid rightId, Guid applicationId)
        {
            try
            {
                // The lookup uses all three keys, so a mapping that exists under another
                // application counts as absent and is rejected below.
                IdmRightMapRole rolePermission = await _unitOfWork.GetRepository<IdmRightMapRole>()
                    .FindAsync(s => s.RoleId == roleId && s.RightId == rightId && s.ApplicationId == applicationId);
                if (rolePermission == null)
                {
                    return new ResponseError(Code.BadRequest, "Nhóm người dùng không có quyền");
                }
                // The deletion is only staged at this point. The member rows are read and adjusted
                // next, and everything is committed together by SaveAsync.
                _unitOfWork.GetRepository<IdmRightMapRole>().Delete(rolePermission);

                //xóa
                string roleIdString = roleId.ToString();
                // The group filter is a text match on the stored InheritedFromRoles string, with
                // the group id written in Guid's default text form.
                List<IdmRightMapUser> rightMapUsers = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetAll().Where(rou => rou.RightId == rightId && rou.InheritedFromRoles.Contains(roleIdString) && rou.ApplicationId == applicationId).ToListAsync();

                List<IdmRightMapUser> listItemDelete = new List<IdmRightMapUser>();
                foreach (IdmRightMapUser rightMapUser in rightMapUsers)
                {
                    // Parses the stored string into its ids. A count above one means at least one
                    // entry remains once this group is removed.
                    List<Guid> roleIds = rightMapUser.InheritedFromRoles.LoadRolesInherited();
                    if (roleIds.Count > 1)
                    // phân quyền cho nhóm người dùng và cho người dùng thuộc nhóm người dùng đó
                    {
                        //Nếu chứa permissionId lập trình viên ngắt quyền kế thừa
                        if (roleIds.Contains(IdmHelper.MakeIndependentPermission()))
                        {
                            // The marker value from MakeIndependentPermission among the ids flags
                            // the row as no longer inherited before this group's id is stripped.
                            rightMapUser.Inherited = false;
                        }

                        // For example, a row listing groups A and B loses A here and keeps B. A
                        // row listing only A goes to the delete list instead.
                        rightMapUser.InheritedFromRoles = rightMapUser.InheritedFromRoles.RemoveRolesInherited(roleId);
                        _unitOfWork.GetRepository<IdmRightMapUser>().Update(rightMapUser);
                    }
                    else
                    {
                        // Rows whose only entry was this group are removed outright, not left with
                        // an empty list.
                        listItemDelete.Add(rightMapUser);
                    }
                }
            
                if (listItemDelete.Count > 0)
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(listItemDelete);
                }
            
                // SaveAsync has to report at least one affected row for success; a result of zero
                // is logged and reported as BadRequest.
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, "Loại quyền của nhóm người dùng thành công");
                }
                Serilog.Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                // Every exception in the method, including database failures during SaveAsync,
                // ends here and is returned as InternalServerError with the exception message
                // attached.
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }
    
        /// <summary>
        /// Same steps as the single-permission overload, but for several permissions of one group.
        /// Only this group's id is removed from member rows across all the listed permissions.
        /// </summary>
        public virtual async Task<Response> DeleteRightMapRoleAsync(Guid roleId, List<Guid> listRightId, Guid applicationId)
        {
            try
            {
                // Listed ids that have no mapping for this group are ignored; the request is
                // rejected only when none of them is mapped.
                List<IdmRightMapRole> rolesPermissions = await _unitOfWork.GetRepository<IdmRightMapRole>()
                    .GetListAsync(
                        s => s.RoleId == roleId && listRightId.Contains(s.RightId) && s.ApplicationId == applicationId);
                if (rolesPermissions.Count == 0)
                {
                    return new ResponseError(Code.BadRequest, "Nhóm người dùng không có quyền nào");
                }

                // Every found mapping is staged for deletion together, and the actual removal
                // happens at SaveAsync below.
                _unitOfWork.GetRepository<IdmRightMapRole>().DeleteRange(rolesPermissions.ToArray());

                //xóa
                string roleIdString = roleId.ToString();
                // One query covers every listed permission. A member can therefore yield several
                // rows here, one per permission, and each is trimmed or deleted on its own.
                List<IdmRightMapUser> rightMapUsers = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetAll().Where(rou =>
                        listRightId.Contains(rou.RightId) && rou.InheritedFromRoles.Contains(roleIdString) &&
                        rou.ApplicationId == applicationId).ToListAsync();

                List<IdmRightMapUser> listItemDelete = new List<IdmRightMapUser>();
                foreach (IdmRightMapUser rightMapUser in rightMapUsers)
                {
                    List<Guid> roleIds = rightMapUser.InheritedFromRoles.LoadRolesInherited();
                    if (roleIds.Count > 1)
                    // phân quyền cho nhóm người dùng và cho người dùng thuộc nhóm người dùng đó
                    {
                        //Nếu chứa permissionId lập trình viên ngắt quyền kế thừa
                        if (roleIds.Contains(IdmHelper.MakeIndependentPermission()))
                        {
                            rightMapUser.Inherited = false;
                        }

                        rightMapUser.InheritedFromRoles = rightMapUser.InheritedFromRoles.RemoveRolesInherited(roleId);
                        _unitOfWork.GetRepository<IdmRightMapUser>().Update(rightMapUser);
                    }
                    else
                    {
                        listItemDelete.Add(rightMapUser);
                    }
                }
            
                if (listItemDelete.Count > 0)
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(listItemDelete);
                }
            
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, "Loại danh sách quyền của nhóm người dùng thành công");
                }
                Serilog.Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }
    
        /// <summary>
        /// Removes one permission from several groups. Member rows are adjusted for each group in
        /// turn.
        /// </summary>
        public virtual async Task<Response> DeleteRightMapRoleAsync(List<Guid> listRoleId, Guid rightId, Guid applicationId)
        {
            try
            {
                // Matches the permission against any of the listed groups; the request fails only
                // when no listed group holds it.
                List<IdmRightMapRole> rolesPermissions = await _unitOfWork.GetRepository<IdmRightMapRole>()
                    .GetListAsync(
                        s => s.RightId == rightId && listRoleId.Contains(s.RoleId) && s.ApplicationId == applicationId);
                if (rolesPermissions.Count == 0)
                {
                    return new ResponseError(Code.BadRequest, "Không nhóm người dùng nào có quyền");
                }

                _unitOfWork.GetRepository<IdmRightMapRole>().DeleteRange(rolesPermissions.ToArray());

                //xóa
                List<IdmRightMapUser> listItemDelete = new List<IdmRightMapUser>();
                // The loop walks every id in listRoleId, including ids that matched no mapping row
                // above, so their members' rows are adjusted as well.
                foreach (Guid roleId in listRoleId)
                {
                    string roleIdString = roleId.ToString();
                    // Each group gets its own query, with its id written as text for the match on
                    // InheritedFromRoles, and its id is the one stripped in the inner loop.
                    List<IdmRightMapUser> rightMapUsers = await _unitOfWork.GetRepository<IdmRightMapUser>()
                        .GetAll().Where(rou =>
                            rou.RightId == rightId && rou.InheritedFromRoles.Contains(roleIdString) &&
                            rou.ApplicationId == applicationId).ToListAsync();

                    foreach (IdmRightMapUser rightMapUser in rightMapUsers)
                    {
                        List<Guid> roleIds = rightMapUser.InheritedFromRoles.LoadRolesInherited();
                        if (roleIds.Count > 1)
                        // phân quyền cho nhóm người dùng và cho người dùng thuộc nhóm người dùng đó
                        {
                            //Nếu chứa permissionId lập trình viên ngắt quyền kế thừa
                            if (roleIds.Contains(IdmHelper.MakeIndependentPermission()))
                            {
                                rightMapUser.Inherited = false;
                            }

                            rightMapUser.InheritedFromRoles =
                                rightMapUser.InheritedFromRoles.RemoveRolesInherited(roleId);
                            _unitOfWork.GetRepository<IdmRightMapUser>().Update(rightMapUser);
                        }
                        else
                        {
                            // Rows to delete are collected across all groups and staged once after
                            // the outer loop.
                            listItemDelete.Add(rightMapUser);
                        }
                    }
                }
            
                if (listItemDelete.Count > 0)
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(listItemDelete);
                }
            
                // One SaveAsync commits the mapping deletions together with every member-row
                // update and deletion.
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, "Loại quyền của danh sách nhóm người dùng thành công");
                }
                Serilog.Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Grants one permission to one group, and then grants it to every current member, either
        /// by extending an existing row or by creating a new one.
        /// </summary>
        public virtual async Task<Response> AddRightMapRoleAsync(Guid roleId, Guid rightId, Guid applicationId,
            Guid? appId, Guid? actorId)
        {
            try
            {
                // The three checks run before anything is staged: duplicate mapping, unknown
                // group, and unknown permission each return BadRequest.
                if (await _unitOfWork.GetRepository<IdmRightMapRole>()
                        .FindAsync(s => s.RoleId == roleId && s.RightId == rightId && s.ApplicationId == applicationId) !=
                    null)
                {
                    return new ResponseError(Code.BadRequest, "Nhóm người dùng đã có quyền");
                }

                // The group and the permission must both belong to the same applicationId as the
                // mapping being created.
                if (await _unitOfWork.GetRepository<IdmRole>()
                        .FindAsync(s => s.Id == roleId && s.ApplicationId == applicationId) ==
                    null)
                {
                    return new ResponseError(Code.BadRequest, "Nhóm người dùng không tồn tại!");
                }

                if (await _unitOfWork.GetRepository<IdmRight>()
                        .FindAsync(s => s.Id == rightId && s.ApplicationId == applicationId) == null)
                {
                    return new ResponseError(Code.BadRequest, "Quyền không tồn tại!");
                }

                //add quyền cho nhóm người dùng
                ILegacyRepository<IdmRightMapRole> roleMapRel = _unitOfWork.GetRepository<IdmRightMapRole>();
                // The new mapping's create fields are filled from applicationId and actorId
                // through InitCreate.
                roleMapRel.Add(new IdmRightMapRole { RightId = rightId, RoleId = roleId, ApplicationId = applicationId }
                    .InitCreate(applicationId,actorId));
                
            
                // lây all người dùng của nhóm người dùng
                List<Guid> childUsers = await _unitOfWork.GetRepository<IdmUserMapRole>()
                    .Get(s => s.RoleId == roleId && s.ApplicationId == applicationId).Select(s => s.UserId).ToListAsync();
                // Fetches the rows members already hold for this permission, whatever groups they
                // came from, so those rows are extended rather than duplicated.
                List<IdmRightMapUser> userMapRights = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetListAsync(s => childUsers.Contains(s.UserId) && s.RightId == rightId && s.ApplicationId == applicationId);
            
                List<IdmRightMapUser> listRmuToAdd = new List<IdmRightMapUser>();
                // For example, with members U1, U2 and U3, where U1 already holds a row listing
                // group X, U1's row becomes X plus this group, and U2 and U3 get new rows in the
                // next loop.
                foreach (IdmRightMapUser userMapRight in userMapRights)
                {
                    userMapRight.InheritedFromRoles = userMapRight.InheritedFromRoles.AddRolesInherited(roleId);
                    userMapRight.Inherited = true;
                    userMapRight.Enable = true;
                    // Existing rows are forced on and marked inherited, and their update fields
                    // come from appId and actorId through InitUpdate.
                    _unitOfWork.GetRepository<IdmRightMapUser>().Update(userMapRight.InitUpdate(appId, actorId));
                }

                //Lặp lại để xác định lần này thêm vào nhóm mới hoặc đã tồn tại 
                foreach (Guid userId in childUsers)
                {
                    // A member gets a new row only when no fetched row belongs to them; since all
                    // fetched rows are for this one permission, that means at most one new row per
                    // member.
                    if (userMapRights.All(s => s.UserId != userId))
                    {
                        listRmuToAdd.Add(new IdmRightMapUser
                        {
                            Enable = true,
                            InheritedFromRoles = IdmHelper.GenRolesInherited(roleId),
                            Inherited = true,
                            RightId = rightId,
                            UserId = userId,
                            ApplicationId = applicationId
                        }.InitCreate(applicationId,actorId));
                    }
                }

                // AddRange is called only when something is staged; an empty list is skipped.
                if (listRmuToAdd.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().AddRange(listRmuToAdd);
                }
            
                // The group mapping, the row updates and the new rows are committed together; if
                // zero rows are affected, the call reports BadRequest.
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, "Gán quyền cho nhóm người dùng thành công");
                }
                Serilog.Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Grants several permissions to one group. It returns early only when the count of
        /// existing mappings equals the count of requested ids. If just some are already mapped, it
        /// goes on and maps every permission found that the group does not hold yet.
        /// </summary>
        public virtual async Task<Response> AddRightsMapRoleAsync(Guid roleId, List<Guid> listRightIds, Guid applicationId, Guid? appId, Guid? actorId)
        {
            // The early return compares counts only. For example, requesting R1, R2 and R3 when
            // only R1 is mapped gives 1 against 3, so the method continues.
            try
            {
                List<IdmRightMapRole> mapped = await _unitOfWork.GetRepository<IdmRightMapRole>().GetListAsync(
                            s => s.RoleId == roleId && listRightIds.Contains(s.RightId) && s.ApplicationId == applicationId);
                if (mapped.Count == listRightIds.Count)
                {
                    return new ResponseError(Code.BadRequest, "Nhóm người dùng đã có danh sách quyền");
                }

                // The group is checked after the mapped-count test, so a fully mapped list is
                // rejected before the group's existence is known.
                IdmRole roleModel = await _unitOfWork.GetRepository<IdmRole>().FindAsync(s => s.Id == roleId && s.ApplicationId == applicationId);
                if (roleModel == null)
                {
                    return new ResponseError(Code.BadRequest, ErrorMessage_RoleNotExist);
                }

                // Ids with no permission in this application simply drop out. The request is
                // rejected only when none of them exists.
                List<IdmRight> rights = await _unitOfWork.GetRepository<IdmRight>().GetListAsync(s => listRightIds.Contains(s.Id) && s.ApplicationId == applicationId);

                if (!rights.Any())
                {
                    return new ResponseError(Code.BadRequest, ErrorMessage_RightsNotExist);
                }
                // From here on only the found permissions that the group does not hold yet are
                // mapped and given to the members.
                rights = rights.Where(r => mapped.All(m => m.RightId != r.Id)).ToList();
                // This rebinds the local parameter to the remaining ids, and the member queries
                // below use this reduced list. The caller's list object is not modified.
                listRightIds = rights.Select(r => r.Id).ToList();

                //add quyền cho nhóm người dùng
                List<IdmRightMapRole> rolePermissions = new List<IdmRightMapRole>();
                // If every found permission is already mapped, nothing is staged in this method,
                // and the result depends on what SaveAsync returns with no pending changes.
                foreach (IdmRight right in rights)
                {
                    rolePermissions.Add(new IdmRightMapRole
                    {
                        RightId = right.Id,
                        RoleId = roleId,ApplicationId = applicationId
                    }.InitCreate(applicationId,actorId));
                }
                if (rolePermissions.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapRole>().AddRange(rolePermissions);
                }

                // lây all người dùng của nhóm người dùng
                List<Guid> childUsers = await _unitOfWork.GetRepository<IdmUserMapRole>()
                    .Get(s => s.RoleId == roleId && s.ApplicationId == applicationId).Select(s => s.UserId).ToListAsync();
                // These are existing member rows for any of the permissions being granted. Each one
                // gets this group's id appended and is turned on.
                List<IdmRightMapUser> rightMapUsers = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetListAsync(s => childUsers.Contains(s.UserId) && listRightIds.Contains(s.RightId) && s.ApplicationId == applicationId);

                List<IdmRightMapUser> listRmuToAdd = new List<IdmRightMapUser>();
                // The loop uses roleModel.Id, which equals roleId because the group was found by
                // that id.
                foreach (IdmRightMapUser rmu in rightMapUsers)
                {
                    string roleIds = rmu.InheritedFromRoles.AddRolesInherited(roleModel.Id);
                    rmu.InheritedFromRoles = roleIds;
                    rmu.Inherited = true;
                    rmu.Enable = true;
                    _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu.InitUpdate(appId, actorId));
                }

                //Lặp lại để xác định lần này thêm vào nhóm mới hoặc đã tồn tại 
                foreach (Guid userId in childUsers)
                {
                    // Each member gets a new row for every granted permission they hold no row
                    // for. For example, 3 granted permissions and a member holding 1 stage 2 rows.
                    List<Guid> missing = listRightIds.Where(r => rightMapUsers.All(s => s.UserId != userId || s.RightId != r)).ToList();
                    if (missing.Any())
                    {
                        // The inherited-groups string is built once per member and shared by all
                        // of that member's new rows.
                        string roleIds = IdmHelper.GenRolesInherited(roleModel.Id);
                        foreach (Guid add in missing)
                        {
                            listRmuToAdd.Add(new IdmRightMapUser
                            {
                                Enable = true,
                                InheritedFromRoles = roleIds,
                                Inherited = true,
                                RightId = add,
                                UserId = userId,
                                ApplicationId = applicationId
                            }.InitCreate(applicationId,actorId));
                        }
                    }
                }

                // All group mappings and member rows are staged before this point and committed by
                // the single SaveAsync below.
                if (listRmuToAdd.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().AddRange(listRmuToAdd);
                }
            
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, "Gán danh sách quyền cho nhóm người dùng thành công");
                }
                Serilog.Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }
    
        /// <summary>
        /// Follows the same steps as AddRightsMapRoleAsync but without the already-mapped check, so
        /// a list the group already holds in full succeeds without changes.
        /// </summary>
        public virtual async Task<Response> UpdateRightsMapRoleAsync(Guid roleId, List<Guid> listRightIds, Guid applicationId, Guid? actorId)
        {
            try
            {
                // The group is checked first; with no count-based early return, an unknown group
                // or an empty list is rejected here or by the permission check below.
                IdmRole roleModel = await _unitOfWork.GetRepository<IdmRole>().FindAsync(s => s.Id == roleId && s.ApplicationId == applicationId);
                if (roleModel == null)
                {
                    return new ResponseError(Code.BadRequest, ErrorMessage_RoleNotExist);
                }

                List<IdmRight> rights = await _unitOfWork.GetRepository<IdmRight>().GetListAsync(s => listRightIds.Contains(s.Id) && s.ApplicationId == applicationId);

                if (!rights.Any())
                {
                    return new ResponseError(Code.BadRequest, ErrorMessage_RightsNotExist);
                }
                // Permissions the group already holds are left as they are. When it holds them
                // all, nothing changes and the call succeeds.
                List<IdmRightMapRole> mapped = await _unitOfWork.GetRepository<IdmRightMapRole>().GetListAsync(s => s.RoleId == roleId && s.ApplicationId == applicationId);
                rights = rights.Where(r => mapped.All(m => m.RightId != r.Id)).ToList();
                listRightIds = rights.Select(r => r.Id).ToList();
                // The group already holding every found permission returns OK before anything is
                // staged, so SaveAsync is never called with an empty batch here.
                if (!rights.Any())
                {
                    return new Response(Code.OK, Message_Success);
                }

                //add quyền cho nhóm người dùng
                List<IdmRightMapRole> rolePermissions = new List<IdmRightMapRole>();
                foreach (IdmRight right in rights)
                {
                    rolePermissions.Add(new IdmRightMapRole
                    {
                        RightId = right.Id,
                        RoleId = roleId,
                        ApplicationId = applicationId
                    }.InitCreate(applicationId, actorId));
                }
                if (rolePermissions.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapRole>().AddRange(rolePermissions);
                }

                // lây all người dùng của nhóm người dùng
                List<Guid> childUsers = await _unitOfWork.GetRepository<IdmUserMapRole>()
                    .Get(s => s.RoleId == roleId && s.ApplicationId == applicationId).Select(s => s.UserId).ToListAsync();
                List<IdmRightMapUser> rightMapUsers = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetListAsync(s => childUsers.Contains(s.UserId) && listRightIds.Contains(s.RightId) && s.ApplicationId == applicationId);

                List<IdmRightMapUser> listRmuToAdd = new List<IdmRightMapUser>();
                foreach (IdmRightMapUser rmu in rightMapUsers)
                {
                    string roleIds = rmu.InheritedFromRoles.AddRolesInherited(roleModel.Id);
                    rmu.InheritedFromRoles = roleIds;
                    rmu.Inherited = true;
                    rmu.Enable = true;
                    // Without an appId parameter, the update fields here come from applicationId
                    // and actorId.
                    _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu.InitUpdate(applicationId, actorId));
                }
            
                //Lặp lại để xác định lần này thêm vào nhóm mới hoặc đã tồn tại 
                foreach (Guid userId in childUsers)
                {
                    // A member holding a row for a permission is skipped for that permission only;
                    // the permissions they lack still get new rows, each listing this group.
                    List<Guid> missing = listRightIds.Where(r => rightMapUsers.All(s => s.UserId != userId || s.RightId != r)).ToList();
                    if (missing.Any())
                    {
                        string roleIds = IdmHelper.GenRolesInherited(roleModel.Id);
                        foreach (Guid add in missing)
                        {
                            listRmuToAdd.Add(new IdmRightMapUser
                            {
                                Enable = true,
                                InheritedFromRoles = roleIds,
                                Inherited = true,
                                RightId = add,
                                UserId = userId,
                                ApplicationId = applicationId
                            }.InitCreate(applicationId, actorId));
                        }
                    }
                }

                if (listRmuToAdd.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().AddRange(listRmuToAdd);
                }
            
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, "Gán danh sách quyền cho nhóm người dùng thành công");
                }
                Serilog.Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Grants one permission to several groups. The early return happens only when the number
        /// of existing mappings equals the number of listed groups. The permission is looked up
        /// through the right repository, and the groups through the role repository.
        /// </summary>
        public virtual async Task<Response> AddRightMapRoleAsync(List<Guid> listRoleId, Guid rightId, Guid applicationId,
            Guid? appId, Guid? actorId)
        {
            try
            {
                //kiểm tra xem tồn tại hết hay không
                List<IdmRightMapRole> mapped = await _unitOfWork.GetRepository<IdmRightMapRole>().GetListAsync(
                            s => s.RightId == rightId && listRoleId.Contains(s.RoleId) && s.ApplicationId == applicationId);
                // The count comparison ignores duplicate ids in listRoleId, so a list that repeats
                // an already-mapped group can still pass this test.
                if (mapped.Count == listRoleId.Count)
                {
                    return new ResponseError(Code.BadRequest, "Các nhóm người dùng đều có quyền");
                }

                // The permission is looked up through the right repository with the application id
                // first and the permission id second.
                IdmRight rightModel = await _rightRepository.FindAsync(applicationId,rightId);
                if (rightModel == null)
                {
                    return new ResponseError(Code.BadRequest, "Quyền không tồn tại");
                }

                //add quyền cho nhóm người dùng
                // Groups that already hold the permission are left as they are.
                IEnumerable<IdmRole> rolesEntities = (await _roleRepository.ListAsync(applicationId,listRoleId)).Where(r => mapped.All(m => m.RoleId != r.Id)).ToList();
                // Listed groups that do not exist, or that already hold the permission, are
                // removed here; if none are left, the request is rejected.
                if (!rolesEntities.Any())
                {
                    return new ResponseError(Code.BadRequest, "Không nhóm người dùng nào tồn tại");
                }
                List<IdmRightMapRole> listRmrToAdd = new List<IdmRightMapRole>();
                foreach (IdmRole roleModel in rolesEntities)
                {
                    listRmrToAdd.Add(new IdmRightMapRole { RightId = rightModel.Id, RoleId = roleModel.Id, ApplicationId = applicationId }
                        .InitCreate(applicationId, actorId));
                }
                if (listRmrToAdd.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapRole>().AddRange(listRmrToAdd);
                }

                // add quyền cho người dùng
                List<IdmRightMapUser> listRmuToAdd = new List<IdmRightMapUser>();
                // lây all người dùng của nhóm người dùng
                foreach (IdmRole roleModel in rolesEntities)
                {
                    // Members are fetched once for each remaining group, so a user in two listed
                    // groups is visited once per group.
                    List<Guid> childUsers = await _unitOfWork.GetRepository<IdmUserMapRole>()
                        .Get(s => s.RoleId == roleModel.Id && s.ApplicationId == applicationId).Select(s => s.UserId).ToListAsync();
                    // Existing rows are read per group from the database, so rows created in this
                    // call are not included; the staged list below covers those.
                    List<IdmRightMapUser> rightMapUsers = await _unitOfWork.GetRepository<IdmRightMapUser>()
                        .GetListAsync(s => childUsers.Contains(s.UserId) && s.RightId == rightId && s.ApplicationId == applicationId);

                    // Each existing member row gets the current group's id appended and is
                    // switched on; a member in two listed groups is visited once for each group.
                    foreach (IdmRightMapUser rmu in rightMapUsers)
                    {
                        string roleIds = rmu.InheritedFromRoles.AddRolesInherited(roleModel.Id);
                        rmu.InheritedFromRoles = roleIds;
                        rmu.Inherited = true;
                        rmu.Enable = true;
                        _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu.InitUpdate(appId, actorId));
                    }

                    //Lặp lại để xác định lần này thêm vào nhóm mới hoặc đã tồn tại 
                    foreach (Guid userId in childUsers)
                    {
                        // Rows from an earlier pass are only staged, so they are not in
                        // rightMapUsers here. A member of two listed groups who had no row gets
                        // one new row, which lists both groups.
                        IdmRightMapUser staged = listRmuToAdd.Find(s => s.UserId == userId);
                        if (staged != null)
                        {
                            staged.InheritedFromRoles = staged.InheritedFromRoles.AddRolesInherited(roleModel.Id);
                        }
                        else if (rightMapUsers.All(s => s.UserId != userId))
                        {
                            string roleIds = IdmHelper.GenRolesInherited(roleModel.Id);
                            listRmuToAdd.Add(new IdmRightMapUser
                            {
                                Enable = true,
                                InheritedFromRoles = roleIds,
                                Inherited = true,
                                RightId = rightId,
                                UserId = userId,
                                ApplicationId = applicationId
                            }.InitCreate(applicationId,actorId));
                        }
                    }
                }

                if (listRmuToAdd.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().AddRange(listRmuToAdd);
                }
            
                // Every new group mapping and member row for all the groups is committed in one
                // SaveAsync call.
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, "Gán quyền cho danh sách nhóm người dùng thành công");
                }
                Serilog.Log.Error("The sql statement is not executed!");
                return new ResponseError(Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Lists the permissions mapped to one group in one application, joined through the mapping
        /// table and returned as RightModel items.
        /// </summary>
        public virtual async Task<Response> GetRightMapRoleAsync(Guid roleId, Guid applicationId)
        {
            Response response;
            try
            {
                // Rows are filtered after the join on role and application; the permission's own
                // application is not checked.
                List<IdmRight> rights = await _unitOfWork.GetRepository<IdmRightMapRole>().GetAll()
                    .Join(_unitOfWork.GetRepository<IdmRight>().GetAll(), rmu => rmu.RightId, r => r.Id,
                        (rmu, r) => new { rmu, r })
                    .Where(pair =>
                        pair.rmu.RoleId == roleId &&
                        pair.rmu.ApplicationId == applicationId)
                    .Select(pair => pair.r).ToListAsync();
                response = new ResponseObject<IList<RightModel>>(AutoMapperUtils.AutoMap<IdmRight, RightModel>(rights));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                response = new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }

            return response;
        }

        /// <summary>
        /// Lists the permissions mapped to any of several groups, returned as BaseRightModel items.
        /// </summary>
        public virtual async Task<Response> GetRightMapRolesAsync(IEnumerable<Guid> roleIds, Guid applicationId)
        {
            Response response;
            try
            {
                // The ids are joined into one text, for example "a;b". Each mapping's group id
                // text is then tested as a substring of that joined text.
                var listRoles = string.Join(";", roleIds);

                // Duplicates are not removed, so a permission held by two of the listed groups
                // appears twice in the result.
                var baseRights = await _unitOfWork.GetRepository<IdmRightMapRole>().GetAll()
                    .Join(_unitOfWork.GetRepository<IdmRight>().GetAll(), rmu => rmu.RightId, r => r.Id,
                        (rmu, r) => new { rmu, r })
                    .Where(pair =>
                        listRoles.Contains(pair.rmu.RoleId.ToString()) &&
                        pair.rmu.ApplicationId == applicationId)
                    .Select(pair => pair.r).ToListAsync();
                response = new ResponseObject<IList<BaseRightModel>>(
                    AutoMapperUtils.AutoMap<IdmRight, BaseRightModel>(baseRights));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                response = new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }

            return response;
        }
        
        /// <summary>
        /// The strings are compared with each mapping's group id as text, so each entry matches
        /// only when it equals the group id's default text form.
        /// </summary>
        public virtual async Task<Response> GetRightMapRolesByCodeAsync(IEnumerable<string> roleCodes,Guid applicationId)
        {
            Response response;
            try
            {
                // Each entry must equal the whole id text, unlike the substring test in
                // GetRightMapRolesAsync; duplicate permissions across groups are likewise kept.
                List<IdmRight> baseRights = await _unitOfWork.GetRepository<IdmRightMapRole>().GetAll()
                    .Join(_unitOfWork.GetRepository<IdmRight>().GetAll(), rmu => rmu.RightId, r => r.Id,
                        (rmu, r) => new {rmu, r})
                    .Where(pair => roleCodes.Contains(pair.rmu.RoleId.ToString()) &&  pair.rmu.ApplicationId == applicationId)
                    .Select(pair => pair.r).ToListAsync();
                response = new ResponseObject<IList<BaseRightModel>>(AutoMapperUtils.AutoMap<IdmRight, BaseRightModel>(baseRights));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                response = new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
            return response;
        }

        /// <summary>
        /// Lists the groups that hold one permission in one application, mapped to BaseRoleModel.
        /// </summary>
        public virtual async Task<Response> GetRoleMapRightAsync(Guid rightId, Guid applicationId)
        {
            Response response;
            try
            {
                List<IdmRole> roles = await _unitOfWork.GetRepository<IdmRightMapRole>()
                    .GetAll()
                    .Join(_unitOfWork.GetRepository<IdmRole>().GetAll(),
                        rmu => rmu.RoleId,
                        r => r.Id,
                        (rmu, r) => new { rmu, r })
                    .Where(pair => pair.rmu.RightId == rightId &&
                                   pair.rmu.ApplicationId == applicationId)
                    .Select(pair => pair.r)
                    .ToListAsync();
                response = new ResponseObject<IList<BaseRoleModel>>(
                    AutoMapperUtils.AutoMap<IdmRole, BaseRoleModel>(roles));
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                response = new ResponseError(Code.InternalServerError,
                    "An error was occur, read this message for more details: " + e.Message);
            }

            return response;
        }

        /// <summary>
        /// Reports whether the group holds the permission in the application as a boolean payload;
        /// a missing mapping yields false, not an error.
        /// </summary>
        public virtual async Task<Response> CheckRightMapRoleAsync(Guid roleId, Guid rightId, Guid applicationId)
        {
            try
            {
                if (await _unitOfWork.GetRepository<IdmRightMapRole>()
                        .FindAsync(s => s.RoleId == roleId && s.RightId == rightId && s.ApplicationId == applicationId) ==
                    null)
                {
                    return new ResponseObject<bool>(false);
                }

                return new ResponseObject<bool>(true);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }


        /// <summary>
        /// Gán 1 nhóm người dùng cho nhiều người dùng
        /// </summary>
        public virtual async Task<Response> AssignRoleToListUserAsync(Guid roleId, List<Guid> listUserId, Guid applicationId, Guid? appId, Guid? actorId)
        {
            // Replaces the group's member list with listUserId. Users not already members are
            // added, members missing from the list are removed, and per-user permission rows are
            // not changed here.
            try
            {
                // Reads the current members synchronously with ToList, limited to this group and
                // application.
                List<Guid> listCurrentUserIdes = _unitOfWork.GetRepository<IdmUserMapRole>().GetAll()
                    .Where(s => s.RoleId == roleId && s.ApplicationId == applicationId)
                    .Select(x => x.UserId).ToList();
            
                // Các users cần thêm mới
                List<Guid> listAddUserId = listUserId.Except(listCurrentUserIdes).ToList();
                //Các users cần xóa
                List<Guid> listDeleteUserId = listCurrentUserIdes.Except(listUserId).ToList();

                // Except returns distinct values, so repeated ids collapse. For example, current
                // U1 and U2 against requested U2 and U3 adds U3 and removes U1.
                if (listAddUserId.Count == 0 && listDeleteUserId.Count == 0)
                {
                    return new Response(Code.OK, Message_Success);
                }
                ILegacyRepository<IdmUserMapRole> userRoleRepository = _unitOfWork.GetRepository<IdmUserMapRole>();
                if (listDeleteUserId.Count > 0)
                {
                    // An empty listUserId removes every current member. The delete predicate
                    // matches on group and user id only.
                    userRoleRepository.DeleteRange(x => x.RoleId == roleId && listDeleteUserId.Contains(x.UserId));
                }

                if (listAddUserId.Count > 0)
                {
                    // New membership rows are built with group, user and application set directly,
                    // without an InitCreate call.
                    foreach (Guid userId in listAddUserId)
                    {
                        userRoleRepository.Add(new IdmUserMapRole { RoleId = roleId, UserId = userId, ApplicationId = applicationId });
                    }
                }
            
                if (await _unitOfWork.SaveAsync() > 0)
                {
                    return new Response(Code.OK, Message_Success);
                }
                // A save that affects no rows is reported here as InternalServerError, whereas the
                // other methods report BadRequest in that case.
                return new ResponseError(Code.InternalServerError, ErrorMessage_UnitOfWorkSaveFailed);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }
    }
}
