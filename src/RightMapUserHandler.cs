using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Repositories;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Handles rights given directly to users (IdmRightMapUser). A direct grant is marked by the
    /// MakeIndependentPermission id in InheritedFromRoles, next to the ids of the roles the right
    /// also comes from, so that taking a role away keeps the user's own grant and revoking the
    /// grant keeps what the roles give. Every write method stages its changes in one unit of work
    /// and saves once at the end.
    /// </summary>
    public class RightMapUserHandler : IRightMapUserHandler
    {
        public const string Message_Success = "Success";
        public const string ErrorMessage_UnitOfWorkSaveFailed = "Error when saving data";
        public const string ErrorMessage_RightsNotExist = "RightsNotExist";
        public const string ErrorMessage_UsersNotExist = "UsersNotExist";
        public const string ErrorMessage_RightNotGranted = "RightNotGranted";
        private readonly ILegacyUnitOfWork _unitOfWork;

        public RightMapUserHandler(ILegacyUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public virtual Task<Response> DeleteRightMapUserAsync(Guid userId, Guid rightId, Guid applicationId)
        {
            return DeleteRightMapUserAsync(new List<Guid> { userId }, new List<Guid> { rightId }, applicationId);
        }

        public virtual Task<Response> DeleteRightMapUserAsync(Guid userId, List<Guid> listRightId, Guid applicationId)
        {
            return DeleteRightMapUserAsync(new List<Guid> { userId }, listRightId, applicationId);
        }

        public virtual Task<Response> DeleteRightMapUserAsync(List<Guid> listUserId, Guid rightId, Guid applicationId)
        {
            return DeleteRightMapUserAsync(listUserId, new List<Guid> { rightId }, applicationId);
        }

        public virtual Task<Response> AddRightMapUserAsync(Guid userId, Guid rightId, Guid applicationId, Guid? appId, Guid? actorId)
        {
            return AddRightMapUserAsync(new List<Guid> { userId }, new List<Guid> { rightId }, applicationId, actorId);
        }

        public virtual Task<Response> AddRightMapUserAsync(Guid userId, List<Guid> listRightId, Guid applicationId, Guid? appId, Guid? actorId)
        {
            return AddRightMapUserAsync(new List<Guid> { userId }, listRightId, applicationId, actorId);
        }

        public virtual Task<Response> AddRightMapUserAsync(List<Guid> listUserId, Guid rightId, Guid applicationId, Guid? appId, Guid? actorId)
        {
            return AddRightMapUserAsync(listUserId, new List<Guid> { rightId }, applicationId, actorId);
        }

        public virtual Task<Response> ToggleRightMapUserAsync(Guid userId, Guid rightId, Guid applicationId, bool enable, Guid? appId, Guid? actorId)
        {
            return ToggleRightMapUserAsync(new List<Guid> { userId }, new List<Guid> { rightId }, applicationId, enable, appId, actorId);
        }

        /// <summary>
        /// Grants (enable) or revokes the rights for the users. Unlike delete, revoking keeps the
        /// rows and turns them off, so a right that a role gives can be withheld from one user.
        /// </summary>
        public virtual async Task<Response> ToggleRightMapUserAsync(List<Guid> listUserId, List<Guid> listRightId, Guid applicationId, bool enable, Guid? appId, Guid? actorId)
        {
            try
            {
                if (enable)
                {
                    return await AddRightMapUserAsync(listUserId, listRightId, applicationId, actorId);
                }
                List<IdmRightMapUser> rows = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetListAsync(s => listUserId.Contains(s.UserId) && listRightId.Contains(s.RightId) && s.ApplicationId == applicationId && s.Enable);
                foreach (IdmRightMapUser row in rows)
                {
                    row.Enable = false;
                    _unitOfWork.GetRepository<IdmRightMapUser>().Update(row.InitUpdate(applicationId, actorId));
                }
                return await SaveAsync(rows.Count);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// The enabled rights the user holds in the application, directly or through roles.
        /// </summary>
        public virtual async Task<Response> GetRightMapUserAsync(Guid userId, Guid applicationId)
        {
            try
            {
                List<IdmRight> rights = await _unitOfWork.GetRepository<IdmRightMapUser>().GetAll()
                    .Join(_unitOfWork.GetRepository<IdmRight>().GetAll(), rmu => rmu.RightId, r => r.Id, (rmu, r) => new { rmu, r })
                    .Where(x => x.rmu.UserId == userId && x.rmu.ApplicationId == applicationId && x.rmu.Enable)
                    .Select(x => x.r).Distinct().ToListAsync();
                return new ResponseObject<List<BaseRightModelOfUser>>(rights.AutoMap<IdmRight, BaseRightModelOfUser>());
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// The reverse of GetRightMapUserAsync: the users that hold one right in the application.
        /// </summary>
        public virtual async Task<Response> GetUserMapRightAsync(Guid rightId, Guid applicationId)
        {
            try
            {
                List<IdmUser> users = await _unitOfWork.GetRepository<IdmRightMapUser>().GetAll()
                    .Join(_unitOfWork.GetRepository<IdmUser>().GetAll(), rmu => rmu.UserId, u => u.Id, (rmu, u) => new { rmu, u })
                    .Where(x => x.rmu.RightId == rightId && x.rmu.ApplicationId == applicationId && x.rmu.Enable)
                    .Select(x => x.u).ToListAsync();
                return new ResponseObject<List<UserBaseModel>>(users.AutoMap<IdmUser, UserBaseModel>());
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Whether the user holds the right, enabled, in the application: true or false as a
        /// successful result.
        /// </summary>
        public virtual async Task<Response> CheckRightMapUserAsync(Guid userId, Guid rightId, Guid applicationId)
        {
            try
            {
                IdmRightMapUser row = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .FindAsync(s => s.UserId == userId && s.RightId == rightId && s.ApplicationId == applicationId && s.Enable);
                return new ResponseObject<bool>(row != null);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// As above, in any application.
        /// </summary>
        public virtual async Task<Response> CheckRightMapUserAsync(Guid userId, Guid rightId)
        {
            try
            {
                IdmRightMapUser row = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .FindAsync(s => s.UserId == userId && s.RightId == rightId && s.Enable);
                return new ResponseObject<bool>(row != null);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the user's rows for the listed rights in every application with direct grants
        /// of each right in each listed application (2 applications and 3 rights give 6 rows).
        /// </summary>
        public virtual async Task<Response> UpdateSystemRightMapAppsAsync(Guid userId, List<Guid> listApplicationId, List<Guid> listRighId)
        {
            try
            {
                _unitOfWork.GetRepository<IdmRightMapUser>().DeleteRange(s => s.UserId == userId && listRighId.Contains(s.RightId));
                List<IdmRightMapUser> listToAdd = new List<IdmRightMapUser>();
                foreach (Guid appId in listApplicationId)
                {
                    foreach (Guid rightId in listRighId)
                    {
                        listToAdd.Add(NewDirectGrant(userId, rightId, appId, null));
                    }
                }
                _unitOfWork.GetRepository<IdmRightMapUser>().AddRange(listToAdd);
                return await SaveAsync(1);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Grants every listed right that exists in the application to every listed user that
        /// exists there. A row the user already has (from a role, or turned off) gets the direct
        /// mark and is turned on; other pairs get a new row.
        /// </summary>
        private async Task<Response> AddRightMapUserAsync(List<Guid> listUserId, List<Guid> listRightId, Guid applicationId, Guid? actorId)
        {
            try
            {
                List<Guid> rightIds = await _unitOfWork.GetRepository<IdmRight>().GetAll()
                    .Where(s => listRightId.Contains(s.Id) && s.ApplicationId == applicationId).Select(s => s.Id).ToListAsync();
                if (!rightIds.Any())
                {
                    return new ResponseError(Code.BadRequest, ErrorMessage_RightsNotExist);
                }
                List<Guid> userIds = await _unitOfWork.GetRepository<IdmUser>().GetAll()
                    .Where(s => listUserId.Contains(s.Id)).Select(s => s.Id).ToListAsync();
                if (!userIds.Any())
                {
                    return new ResponseError(Code.BadRequest, ErrorMessage_UsersNotExist);
                }

                List<IdmRightMapUser> existing = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetListAsync(s => userIds.Contains(s.UserId) && rightIds.Contains(s.RightId) && s.ApplicationId == applicationId);
                foreach (IdmRightMapUser row in existing)
                {
                    row.InheritedFromRoles = row.InheritedFromRoles.AddRolesInherited(IdmHelper.MakeIndependentPermission());
                    row.Enable = true;
                    _unitOfWork.GetRepository<IdmRightMapUser>().Update(row.InitUpdate(applicationId, actorId));
                }

                List<IdmRightMapUser> listToAdd = new List<IdmRightMapUser>();
                foreach (Guid userId in userIds)
                {
                    foreach (Guid rightId in rightIds.Where(r => !existing.Any(s => s.UserId == userId && s.RightId == r)))
                    {
                        listToAdd.Add(NewDirectGrant(userId, rightId, applicationId, actorId));
                    }
                }
                if (listToAdd.Any())
                {
                    _unitOfWork.GetRepository<IdmRightMapUser>().AddRange(listToAdd);
                }
                return await SaveAsync(existing.Count + listToAdd.Count);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        /// <summary>
        /// Revokes the direct grants: the direct mark leaves each row, and a row that no role still
        /// gives is deleted. Rows that come from roles only stay. BadRequest when none of the users
        /// holds any of the rights directly.
        /// </summary>
        private async Task<Response> DeleteRightMapUserAsync(List<Guid> listUserId, List<Guid> listRightId, Guid applicationId)
        {
            try
            {
                List<IdmRightMapUser> rows = await _unitOfWork.GetRepository<IdmRightMapUser>()
                    .GetListAsync(s => listUserId.Contains(s.UserId) && listRightId.Contains(s.RightId) && s.ApplicationId == applicationId);
                List<IdmRightMapUser> direct = rows.Where(s => !s.Inherited || s.InheritedFromRoles.LoadRolesInherited().Contains(IdmHelper.MakeIndependentPermission())).ToList();
                if (direct.Count == 0)
                {
                    return new ResponseError(Code.BadRequest, ErrorMessage_RightNotGranted);
                }
                foreach (IdmRightMapUser row in direct)
                {
                    row.InheritedFromRoles = row.InheritedFromRoles.RemoveRolesInherited(IdmHelper.MakeIndependentPermission());
                    if (row.InheritedFromRoles.Length == 0)
                    {
                        _unitOfWork.GetRepository<IdmRightMapUser>().Delete(row);
                    }
                    else
                    {
                        row.Inherited = true;
                        _unitOfWork.GetRepository<IdmRightMapUser>().Update(row.InitUpdate(applicationId));
                    }
                }
                return await SaveAsync(direct.Count);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "");
                return new ResponseError(Code.InternalServerError, "An error was occur, read this message for more details: " + e.Message);
            }
        }

        private static IdmRightMapUser NewDirectGrant(Guid userId, Guid rightId, Guid applicationId, Guid? actorId)
        {
            return new IdmRightMapUser
            {
                Enable = true,
                Inherited = false,
                InheritedFromRoles = IdmHelper.GenRolesInherited(IdmHelper.MakeIndependentPermission()),
                RightId = rightId,
                UserId = userId,
                ApplicationId = applicationId
            }.InitCreate(applicationId, actorId);
        }

        /// <summary>
        /// Nothing staged is success; otherwise a save that writes no row is BadRequest.
        /// </summary>
        private async Task<Response> SaveAsync(int staged)
        {
            if (staged == 0 || await _unitOfWork.SaveAsync() > 0)
            {
                return new Response(Code.OK, Message_Success);
            }
            Serilog.Log.Error("The sql statement is not executed!");
            return new ResponseError(Code.BadRequest, ErrorMessage_UnitOfWorkSaveFailed);
        }
    }
}
