/*
 * Keeps track of which users belong to which roles in an application, stored as IdmUserMapRole
 * rows keyed by role, user and application. The delete methods and the two add methods that take a
 * single role also keep the user's IdmRightMapUser rows in line with those memberships. Each right
 * row lists in InheritedFromRoles the roles it came from, and IdmHelper parses and edits that
 * list. Adding a role copies the role's IdmRightMapRole rights onto the user, while removing one
 * strips its id or deletes the right row. Every write method queues its changes through the legacy
 * unit of work, calls SaveAsync once and treats a zero result as failure.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Identity.Business.Models;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Repositories;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Constants;
using GALREVAN.Identity.Models.Models;
using Serilog;

namespace GALREVAN.Identity.Business;

/// <summary>
/// Every public method is virtual, so a subclass can replace any single operation. Each one reports
/// its outcome through a Response object rather than by throwing, except GetUserMapRoleAsync.
/// </summary>
public class UserMapRoleHandler : IUserMapRoleHandler
{
    /// <summary>
    /// Returned by UpdateUserMapRoleAsync both when nothing changes and when the save succeeds; the
    /// other methods in this class use their own inline messages.
    /// </summary>
    public const string Message_Success = "Success";
    /// <summary>
    /// Used by UpdateUserMapRoleAsync when SaveAsync returns zero. The other write methods return
    /// BadRequest with a different text in that case.
    /// </summary>
    public const string ErrorMessage_UnitOfWorkSaveFailed = "Error when saving data";

    private readonly IApplicationService _applicationService;
    private readonly IRoleService _roleService;
    private readonly IUserRepository _userRepository;
    private readonly IUserMapRoleService _userMapRoleService;
    /// <summary>
    /// All reads and writes of membership, role-right and user-right rows in this class go through
    /// this unit of work. Changes made through its repositories take effect with the SaveAsync call
    /// at the end of each write method.
    /// </summary>
    private readonly ILegacyUnitOfWork _unitOfWork;
    private readonly UsersManagementDataContext _dbContext;

    /// <summary>
    /// All six dependencies are stored as given, with no null checks, so a missing registration
    /// shows up only when a method first uses that field.
    /// </summary>
    public UserMapRoleHandler(IUserRepository userRepository, ILegacyUnitOfWork unitOfWork,
        IApplicationService applicationService, UsersManagementDataContext dbContext
        , IRoleService roleService, IUserMapRoleService userMapRoleService) : base()
    {
        _userRepository = userRepository;
        _unitOfWork = unitOfWork;
        _applicationService = applicationService;
        _dbContext = dbContext;
        _roleService = roleService;
        _userMapRoleService = userMapRoleService;
    }

    public virtual async Task<Response> DeleteUserMapRoleAsync(Guid roleId, Guid userId, Guid applicationId)
    {
        try
        {
            // The membership is looked up by its full key of role, user and application. A missing
            // row ends the call with BadRequest before anything is queued for deletion.
            var entity = await _unitOfWork.GetRepository<IdmUserMapRole>()
                 .FindAsync(s => s.RoleId == roleId && s.UserId == userId && s.ApplicationId == applicationId);
            if (entity is null)
            {
                return new ResponseError(Framework.Models.Code.BadRequest, "Người dùng không thuộc nhóm người dùng");
            }

            _unitOfWork.GetRepository<IdmUserMapRole>().Delete(entity);

            // The role id is turned into text because InheritedFromRoles is a string column. The
            // query below can then only do a substring match; the exact parsed list is checked per
            // row afterwards.
            var roleIdString = roleId.ToString();
            var listRmuToDelete = new List<IdmRightMapUser>();
            // Only right rows of this user in this application that mention the role are loaded.
            // Right rows for other applications keep their role lists unchanged.
            var listRmu = await _unitOfWork.GetRepository<IdmRightMapUser>().GetAll()
            .Where(rmu => rmu.UserId == userId && rmu.InheritedFromRoles.Contains(roleIdString)
                && rmu.ApplicationId == applicationId).ToListAsync();
            foreach (var rmu in listRmu)
            {
                var listRoleInherited = IdmHelper.LoadRolesInherited(rmu.InheritedFromRoles);
                // A row with more than one source keeps existing with this role stripped from its
                // list. For example, [A, B] minus A leaves [B], while a row listing only [A] goes
                // to the delete list.
                if (listRoleInherited.Count > 1)
                {
                    // When the source list holds the marker returned by MakeIndependentPermission,
                    // the row's Inherited flag is cleared. This is done before the role is
                    // removed, and the marker itself stays in the list.
                    if (listRoleInherited.Contains(IdmHelper.MakeIndependentPermission()))
                    {
                        rmu.Inherited = false;
                    }
                    rmu.InheritedFromRoles = IdmHelper.RemoveRolesInherited(rmu.InheritedFromRoles, roleId);
                    _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu);
                }
                else
                {
                    listRmuToDelete.Add(rmu);
                }
            }
            // The guard skips DeleteRange when no right row had this role as its only source.
            if (listRmuToDelete.Any())
            {
                _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(listRmuToDelete);
            }

            // The membership delete, right-row updates and right-row deletes queued above are all
            // written by this one call. A result of zero is reported as BadRequest, not as a
            // server error.
            var result = await _unitOfWork.SaveAsync();
            if (result > 0)
            {
                return new Response(Framework.Models.Code.OK, "Loại người dùng ra khỏi nhóm thành công");
            }
            else
            {
                Log.Error("The sql statement is not executed!");
                return new ResponseError(Framework.Models.Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
        }
        catch (Exception ex)
        {
            // The exception is logged with an empty message template. The caller gets
            // InternalServerError with the exception's own message appended to a fixed prefix.
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<Response> DeleteUserMapRoleAsync(Guid roleId, IList<Guid> listUserId, Guid applicationId)
    {
        try
        {
            // This works like the single-user overload, with membership rows for any of the listed
            // users loaded at once. The call fails only when none of them is in the role.
            var listEntity = await _unitOfWork.GetRepository<IdmUserMapRole>()
                 .GetListAsync(s => s.RoleId == roleId && listUserId.Contains(s.UserId) && s.ApplicationId == applicationId);
            if (listEntity.Count == 0)
            {
                return new ResponseError(Framework.Models.Code.BadRequest, "Không người dùng nào thuộc nhóm người dùng");
            }

            // Only the membership rows that were found are deleted; ids in listUserId with no
            // membership are ignored here.
            _unitOfWork.GetRepository<IdmUserMapRole>().DeleteRange(listEntity);

            var roleIdString = roleId.ToString();
            var listRmuToDelete = new List<IdmRightMapUser>();
            // Right rows are selected for every id in listUserId, not only for the users whose
            // membership was found above. Each row then gets the same strip-or-delete treatment as
            // in the single-user overload.
            var listRmu = await _unitOfWork.GetRepository<IdmRightMapUser>().GetAll()
               .Where(rmu => listUserId.Contains(rmu.UserId) && rmu.InheritedFromRoles.Contains(roleIdString)
               && rmu.ApplicationId == applicationId).ToListAsync();
            foreach (var rmu in listRmu)
            {
                var listRoleInherited = IdmHelper.LoadRolesInherited(rmu.InheritedFromRoles);
                if (listRoleInherited.Count > 1)
                {
                    if (listRoleInherited.Contains(IdmHelper.MakeIndependentPermission()))
                    {
                        rmu.Inherited = false;
                    }
                    rmu.InheritedFromRoles = IdmHelper.RemoveRolesInherited(rmu.InheritedFromRoles, roleId);
                    _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu);
                }
                else
                {
                    listRmuToDelete.Add(rmu);
                }
            }
            if (listRmuToDelete.Any())
            {
                _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(listRmuToDelete);
            }

            // Membership deletes, right-row updates and right-row deletes for all users are
            // written together here. A zero count is reported as BadRequest.
            var result = await _unitOfWork.SaveAsync();

            if (result > 0)
            {
                return new Response(Framework.Models.Code.OK, "Loại danh sách người dùng ra khỏi nhóm thành công");
            }
            else
            {
                Log.Error("The sql statement is not executed!");
                return new ResponseError(Framework.Models.Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<Response> DeleteUserMapRoleAsync(IList<Guid> listRoleId, Guid userId, Guid applicationId)
    {
        try
        {
            // Memberships of the user in any listed role are loaded. BadRequest comes back only if
            // the user is in none of them, so a partial match still goes ahead.
            var listEntity = await _unitOfWork.GetRepository<IdmUserMapRole>()
                .GetListAsync(s => listRoleId.Contains(s.RoleId) && userId == s.UserId && s.ApplicationId == applicationId);
            if (listEntity.Count == 0)
            {
                return new ResponseError(Framework.Models.Code.BadRequest, "Người dùng không thuộc nhóm người dùng nào");
            }

            _unitOfWork.GetRepository<IdmUserMapRole>().DeleteRange(listEntity);

            // One delete list is shared across all roles, so DeleteRange runs once after the loop.
            List<IdmRightMapUser> listRmuToDelete = new List<IdmRightMapUser>();
            // Right rows are queried once per role, so a list of n roles runs n queries. Each pass
            // strips only the current roleId from rows that still have other sources.
            foreach (var roleId in listRoleId)
            {
                var roleIdString = roleId.ToString();
                var listRmu = await _unitOfWork.GetRepository<IdmRightMapUser>().GetAll()
                    .Where(rmu => rmu.UserId == userId && rmu.InheritedFromRoles.Contains(roleIdString)
                    && rmu.ApplicationId == applicationId).ToListAsync();
                foreach (var rmu in listRmu)
                {
                    var listRoleInherited = IdmHelper.LoadRolesInherited(rmu.InheritedFromRoles);
                    if (listRoleInherited.Count > 1)
                    {
                        if (listRoleInherited.Contains(IdmHelper.MakeIndependentPermission()))
                        {
                            rmu.Inherited = false;
                        }
                        rmu.InheritedFromRoles = IdmHelper.RemoveRolesInherited(rmu.InheritedFromRoles, roleId);
                        _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu);
                    }
                    else
                    {
                        listRmuToDelete.Add(rmu);
                    }
                }
            }
            if (listRmuToDelete.Any())
            {
                _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(listRmuToDelete);
            }

            // All membership and right-row changes across the listed roles are written by this
            // single save.
            var result = await _unitOfWork.SaveAsync();
            if (result > 0)
            {
                return new Response(Framework.Models.Code.OK, "Loại người dùng ra khỏi danh sách nhóm thành công");
            }
            else
            {
                Log.Error("The sql statement is not executed!");
                return new ResponseError(Framework.Models.Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<Response> AddUserMapRoleAsync(Guid roleId, Guid userId, Guid applicationId, Guid? appId, Guid? actorId)
    {
        try
        {
            // A membership that already exists gives BadRequest, so repeating this call cannot
            // create a duplicate row.
            var entity = await _unitOfWork.GetRepository<IdmUserMapRole>()
                 .FindAsync(s => s.RoleId == roleId && s.UserId == userId && s.ApplicationId == applicationId);
            if (entity is not null)
            {
                return new ResponseError(Framework.Models.Code.BadRequest, "Người dùng đã tồn tại trong nhóm");
            }
            var userMapRoleRepository = _unitOfWork.GetRepository<IdmUserMapRole>();
            userMapRoleRepository.Add(new IdmUserMapRole { UserId = userId, RoleId = roleId, ApplicationId = applicationId });

            // childRights is the list of right ids the role grants in this application. These are
            // the rights the user must now hold with this role as a source.
            var childRights = await _unitOfWork.GetRepository<IdmRightMapRole>().Get(s => s.RoleId == roleId
                            && s.ApplicationId == applicationId).Select(s => s.RightId).ToListAsync();

            // The user's existing right rows for those rights get the role appended to their
            // source list. They are also marked inherited and enabled, and InitUpdate is applied
            // with applicationId and actorId.
            var listRmuExisted = await _unitOfWork.GetRepository<IdmRightMapUser>().GetListAsync(s => s.UserId == userId && childRights.Contains(s.RightId)
                && s.ApplicationId == applicationId);
            foreach (var rmu in listRmuExisted)
            {
                rmu.InheritedFromRoles = IdmHelper.AddRolesInherited(rmu.InheritedFromRoles, roleId);
                rmu.Inherited = true;
                rmu.Enable = true;
                _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu.InitUpdate(applicationId, actorId));
            }

            List<IdmRightMapUser> listRmuToAdd = new List<IdmRightMapUser>();
            // Rights the user has no row for get a new row whose source list is built from this
            // role alone. For example, if the role grants R1, R2 and R3 and the user already has
            // R2, then R2 is updated and R1 and R3 are created.
            foreach (var rightId in childRights)
            {
                if (listRmuExisted.All(s => s.RightId != rightId))
                {
                    listRmuToAdd.Add(new IdmRightMapUser
                    {
                        Enable = true,
                        InheritedFromRoles = IdmHelper.GenRolesInherited(roleId),
                        Inherited = true,
                        RightId = rightId,
                        UserId = userId,
                        ApplicationId = applicationId
                    }.InitCreate(applicationId, actorId));
                }
            }
            // AddRange is called even when listRmuToAdd is empty, which happens when the user
            // already had a row for every right of the role.
            _unitOfWork.GetRepository<IdmRightMapUser>().AddRange(listRmuToAdd);

            // The new membership and every right-row insert and update are written in this one
            // save; zero affected rows returns BadRequest.
            var result = await _unitOfWork.SaveAsync();
            if (result > 0)
            {
                return new Response(Framework.Models.Code.OK, "Gán người dùng vào nhóm thành công");
            }
            else
            {
                Log.Error("The sql statement is not executed!");
                return new ResponseError(Framework.Models.Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<Response> AddUserMapRoleAsync(Guid roleId, IList<Guid> listUserId, Guid applicationId,
        Guid? appId, Guid? actorId)
    {
        try
        {
            // The early exit compares counts only. Duplicate ids in listUserId change the result:
            // for [u1, u1] with u1 already a member, 1 is not equal to 2, so the call goes on.
            var listEntityExisted = await _unitOfWork.GetRepository<IdmUserMapRole>()
                 .GetListAsync(s => s.RoleId == roleId && listUserId.Contains(s.UserId) && s.ApplicationId == applicationId);
            if (listEntityExisted.Count == listUserId.Count)
            {
                return new ResponseError(Framework.Models.Code.BadRequest, "Tất cả người dùng đã tồn tại trong nhóm !");
            }

            // Only users that ListUsersAsync finds in this application and that are not members yet
            // get membership rows. Ids it does not return are skipped without an error.
            var listUserExisted = await _userRepository.ListUsersAsync(applicationId, listUserId);
            // A null or empty user list stops the call before anything is queued.
            if (listUserExisted is null || !listUserExisted.Any())
            {
                return new ResponseError(Framework.Models.Code.BadRequest, "Không người dùng nào tồn tại");
            }

            List<IdmUserMapRole> listEntityToAdd = new List<IdmUserMapRole>();
            // Users already in the role are skipped, so only users that are both found and not yet
            // members get a membership row.
            foreach (var user in listUserExisted.Where(u => listEntityExisted.All(e => e.UserId != u.Id)))
            {
                listEntityToAdd.Add(new IdmUserMapRole { UserId = user.Id, RoleId = roleId, ApplicationId = applicationId });
            }
            if (listEntityToAdd.Any())
            {
                _unitOfWork.GetRepository<IdmUserMapRole>().AddRange(listEntityToAdd);
            }

            // These are the role's right ids in this application, as in the single-user overload.
            var childRights = await _unitOfWork.GetRepository<IdmRightMapRole>().Get(s => s.RoleId == roleId && s.ApplicationId == applicationId)
                .Select(s => s.RightId).ToListAsync();

            // Existing right rows are matched against every id in listUserId, including users
            // already in the role and ids ListUsersAsync did not return. All of those rows get the
            // role added, are set to inherited and enabled, and are stamped with InitUpdate.
            var listRmuExisted = await _unitOfWork.GetRepository<IdmRightMapUser>().GetListAsync(s => listUserId.Contains(s.UserId)
                && childRights.Contains(s.RightId) && s.ApplicationId == applicationId);
            foreach (var rmu in listRmuExisted)
            {
                rmu.InheritedFromRoles = IdmHelper.AddRolesInherited(rmu.InheritedFromRoles, roleId);
                rmu.Inherited = true;
                rmu.Enable = true;
                _unitOfWork.GetRepository<IdmRightMapUser>().Update(rmu.InitUpdate(applicationId, actorId));
            }

            List<IdmRightMapUser> listRmuToAdd = new List<IdmRightMapUser>();
            // For each right, every found user without a row for that right gets a new one,
            // including users who were already members. For example, with rights R1 and R2, where
            // u1 has R1 and u2 has neither, the new rows are u1-R2, u2-R1 and u2-R2.
            foreach (var rightId in childRights)
            {
                // The outer Any uses the same test as the inner Where. The inner loop alone
                // decides which rows are created.
                if (listUserExisted.Any(u => !listRmuExisted.Any(s => s.RightId == rightId && s.UserId == u.Id)))
                {
                    foreach (var userId in listUserExisted.Select(u => u.Id).Where(u => !listRmuExisted.Any(s => s.RightId == rightId && s.UserId == u)))
                    {
                        listRmuToAdd.Add(new IdmRightMapUser
                        {
                            Enable = true,
                            InheritedFromRoles = IdmHelper.GenRolesInherited(roleId),
                            Inherited = true,
                            RightId = rightId,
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

            // Membership inserts and right-row changes for all users are written here together. A
            // zero count is reported as BadRequest.
            var result = await _unitOfWork.SaveAsync();
            if (result > 0)
            {
                return new Response(Framework.Models.Code.OK, "Thêm danh sách người dùng vào nhóm thành công");
            }
            else
            {
                Log.Error("The sql statement is not executed!");
                return new ResponseError(Framework.Models.Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<Response> AddUserMapRoleAsync(IList<Guid> listRoleId, Guid userId, Guid applicationId,
        Guid? appId, Guid? actorId)
    {
        try
        {
            // Only memberships of this user in the listed roles are counted. The early exit relies
            // on the counts matching, so duplicate role ids in the input keep the call going.
            var listEntityExisted = await _unitOfWork.GetRepository<IdmUserMapRole>()
                 .GetListAsync(s => s.UserId == userId && listRoleId.Contains(s.RoleId) && s.ApplicationId == applicationId);
            if (listEntityExisted.Count == listRoleId.Count)
            {
                return new ResponseError(Framework.Models.Code.BadRequest, "Người dùng đã tồn tại trong tất cả nhóm !");
            }

            List<IdmUserMapRole> listEntityToAdd = new List<IdmUserMapRole>();
            // Except removes roles the user already has and also drops duplicates from listRoleId.
            // Each missing role therefore gets exactly one new row.
            foreach (var id in listRoleId.Except(listEntityExisted.Select(x => x.RoleId)))
            {
                listEntityToAdd.Add(new IdmUserMapRole { UserId = userId, RoleId = id, ApplicationId = applicationId });
            }
            if (listEntityToAdd.Any())
            {
                _unitOfWork.GetRepository<IdmUserMapRole>().AddRange(listEntityToAdd);
            }

            // Only membership rows are written in this overload; the user's right rows are not
            // touched here.
            var result = await _unitOfWork.SaveAsync();
            if (result > 0)
            {
                return new Response(Framework.Models.Code.OK, "Gán người dùng vào danh sách nhóm thành công");
            }
            else
            {
                Log.Error("The sql statement is not executed!");
                return new ResponseError(Framework.Models.Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<IEnumerable<Guid>> GetUserMapRoleAsync(Guid roleId, Guid applicationId)
    {
        try
        {
            // Returns the ids of all users in the role for this application, or an empty list when
            // there are none.
            return await _unitOfWork.GetRepository<IdmUserMapRole>().GetAll()
                .Where(rmu => rmu.RoleId == roleId && rmu.ApplicationId == applicationId)
                .Select(rmu => rmu.UserId).ToListAsync();
        }
        catch (Exception ex)
        {
            // Unlike the Response-returning methods, this one logs the exception and then lets it
            // reach the caller.
            Log.Error(ex, "");
            throw ex;
        }
    }

    public virtual async Task<Response> GetRoleMapUserAsync(Guid userId, Guid applicationId)
    {
        try
        {
            // Memberships are joined to roles on RoleId, so a membership whose role row is absent
            // is left out. The matching IdmRole entities are then mapped to RoleModel with
            // AutoMap.
            var roles = await _unitOfWork.GetRepository<IdmUserMapRole>().GetAll()
                              .Join(_unitOfWork.GetRepository<IdmRole>().GetAll(), rmu => rmu.RoleId, r => r.Id, (rmu, r) => new { rmu, r })
                              .Where(r => r.rmu.UserId == userId && r.rmu.ApplicationId == applicationId).Select(r => r.r)
                              .ToListAsync();
            return new ResponseObject<List<RoleModel>>(roles.AutoMap<IdmRole, RoleModel>().ToList());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    /// <summary>
    /// Load danh sách quyền lên app parent
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="userId"></param>
    /// <returns></returns>
    public virtual async Task<Response> GetRoleMapUserIncludeParentAppAsync(Guid userId, Guid applicationId)
    {
        try
        {
            // When FindParentByChildIdAsync returns an application, roles are read from that
            // parent instead of applicationId. When it returns null, the given application is
            // used. The role ids come from the membership service and are then expanded into
            // models by the role service.
            Guid parentAppId = applicationId;
            var app = await _applicationService.FindParentByChildIdAsync(applicationId);
            if (app != null)
            {
                parentAppId = app.Id;
            }
            var listRoleId = await _userMapRoleService.GetRolesByUserAsync(parentAppId, userId);
            return new ResponseObject<List<RoleModel>>((await _roleService.ListRoleAsync(parentAppId, listRoleId)).ToList());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    /// <summary>
    /// API check quyền người dùng Id có nhóm người dùng Id hay không.
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="roleId"></param>
    /// <param name="applicationId"></param>
    /// <returns></returns>
    public virtual async Task<Response> CheckRoleMapUserAsync(Guid userId, Guid roleId, Guid applicationId)
    {
        try
        {
            // An existing membership gives a true payload and a missing one gives false. Both are
            // successful responses; only an exception turns into an error response.
            var entity = await _unitOfWork.GetRepository<IdmUserMapRole>()
                   .FindAsync(s => s.UserId == userId && s.RoleId == roleId && s.ApplicationId == applicationId);
            if (entity is not null)
            {
                return new ResponseObject<bool>(true);
            }
            else
            {
                return new ResponseObject<bool>(false);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<Response> UpdateSystemRoleMapAppsAsync(Guid userId, IList<Guid> listApplicationId, IList<Guid> listRoleId)
    {
        try
        {
            // Existing memberships of the user in the listed roles are removed in every
            // application, not only in the ones in listApplicationId. Right rows are not changed
            // here.
            _unitOfWork.GetRepository<IdmUserMapRole>().DeleteRange(s => s.UserId == userId && listRoleId.Contains(s.RoleId
            ));
            List<IdmUserMapRole> listResult = new List<IdmUserMapRole>();
            // One membership is built for each pair of application and role. For example, 2
            // applications and 3 roles give 6 new rows.
            foreach (var appId in listApplicationId)
            {
                foreach (var roleId in listRoleId)
                {
                    var item = new IdmUserMapRole() { ApplicationId = appId, RoleId = roleId, UserId = userId };
                    listResult.Add(item);
                }
            }
            _unitOfWork.GetRepository<IdmUserMapRole>().AddRange(listResult);


            // The deletes and the inserts are both written by this single save; a zero count is
            // reported as BadRequest.
            var result = await _unitOfWork.SaveAsync();
            if (result > 0)
            {
                return new Response(Framework.Models.Code.OK, "Gán quyền cho danh sách người dùng thành công");
            }
            else
            {
                Log.Error("The sql statement is not executed!");
                return new ResponseError(Framework.Models.Code.BadRequest, "Câu lệnh sql không thể thực thi");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }

    public virtual async Task<Response> UpdateUserMapRoleAsync(List<Guid> listRoleId, Guid userId, Guid applicationId, Guid? appId, Guid? actorId)
    {
        try
        {
            // Only role ids are loaded, because the update works purely as a set difference
            // between current and requested roles.
            var currentRoleIds = await _unitOfWork.GetRepository<IdmUserMapRole>()
                 .Get(s => s.UserId == userId && s.ApplicationId == applicationId).Select(s => s.RoleId).ToListAsync();
            // listRoleAdd holds requested roles the user lacks, and listDeleteRoleId holds current
            // roles not requested. For example, current {A, B} and requested {B, C} gives add [C]
            // and delete [A].
            var listRoleAdd = listRoleId.Except(currentRoleIds).ToList();
            List<Guid> listDeleteRoleId = currentRoleIds.Except(listRoleId).ToList();
            // When both differences are empty, Success is returned without calling SaveAsync, so
            // no write happens.
            if (listRoleAdd.Count() == 0 && listDeleteRoleId.Count() == 0)
            {
                return new Response(Framework.Models.Code.OK, Message_Success);
            }
            else
            {
                var userMapRoleRepository = _unitOfWork.GetRepository<IdmUserMapRole>();
                if (listDeleteRoleId.Count > 0)
                {
                    // Memberships are removed only for this user in this application. Right rows
                    // are left as they are, in this step and in the adds below.
                    userMapRoleRepository.DeleteRange(x => x.UserId == userId && x.ApplicationId == applicationId && listDeleteRoleId.Contains(x.RoleId));
                }

                if (listRoleAdd.Count > 0)
                {
                    foreach (var add in listRoleAdd)
                    {
                        userMapRoleRepository.Add(new IdmUserMapRole { RoleId = add, UserId = userId, ApplicationId = applicationId });
                    }
                }

                // Unlike the other write methods, a zero count here gives InternalServerError with
                // the shared save-failed message.
                int result = await _unitOfWork.SaveAsync();
                if (result > 0)
                {
                    return new Response(Framework.Models.Code.OK, Message_Success);
                }
                else
                {
                    return new ResponseError(Framework.Models.Code.InternalServerError, ErrorMessage_UnitOfWorkSaveFailed);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "");
            return new ResponseError(Framework.Models.Code.InternalServerError, "An error was occur, read this message for more details: " + ex.Message);
        }
    }
}
