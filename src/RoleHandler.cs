/*
 * Most members wrap IRoleService results in Response objects and add not-found checks before
 * updates, deletes and detail reads. The database context is read directly only to find a role's
 * application and to list roles across applications. Writes pass the service a RequestUser built
 * from the application id and the actor id, or Guid.Empty where no actor is given. Only
 * ArgumentException is turned into a response, in create and update; other exceptions reach the
 * caller. Every context query uses AsNoTracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Models;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business
{
    /// <summary>
    /// Answers the role jobs in Response objects through IRoleService. Queries are answered for
    /// query.ApplicationId; the calls given only role ids read the roles' application from the
    /// database first. A refused create or update (for example RoleCodeUsed) is a BadRequest
    /// carrying the service's message.
    /// </summary>
    public class RoleHandler : IRoleHandler
    {
        private readonly IRoleService _roleService;
        /// <summary>
        /// Used only for reads: finding the application of a role id and listing roles of every
        /// application.
        /// </summary>
        private readonly UsersManagementDataContext _dbContext;

        public RoleHandler(IRoleService roleService, UsersManagementDataContext dbContext)
        {
            _roleService = roleService;
            _dbContext = dbContext;
        }

        public virtual async Task<RoleModel> GetRoleAsync(Guid applicationId, Guid roleId)
        {
            return await _roleService.FindAsync(applicationId, roleId);
        }

        public virtual async Task<IList<RoleModel>> GetAutoAssignmentRolesAsync(Guid applicationId)
        {
            return (await _roleService.ListAutoAssignmentRolesAsync(applicationId)).ToList();
        }

        public virtual async Task<IList<RoleModel>> GetRolesAsync(Guid applicationId)
        {
            return (await _roleService.ListAllAsync(applicationId)).ToList();
        }

        public virtual async Task<Response> CreateAsync(RoleCreateModel model, Guid applicationId, Guid? actorId)
        {
            try
            {
                // A null actorId becomes Guid.Empty, so the service always receives a RequestUser.
                var role = await _roleService.CreateAsync(applicationId, model, RequestUserUtils.CreateRequestUser(applicationId, actorId ?? Guid.Empty));
                return new ResponseObject<RoleModel>(role, "Created");
            }
            catch (ArgumentException e)
            {
                return new ResponseError(Code.BadRequest, e.Message);
            }
        }

        public virtual async Task<Response> UpdateAsync(Guid id, RoleUpdateModel model, Guid applicationId, Guid? actorId)
        {
            // A null from FindAsync gives NotFound before any update is attempted.
            if (await _roleService.FindAsync(applicationId, id) == null)
            {
                return new ResponseError(Code.NotFound, Services.RoleService.ErrorMessage_RoleNotExist);
            }
            // The id passed to this method overwrites any Id in the body, so it is the one handed
            // to the service.
            model.Id = id;
            try
            {
                var role = await _roleService.UpdateAsync(applicationId, model, RequestUserUtils.CreateRequestUser(applicationId, actorId ?? Guid.Empty));
                return new ResponseObject<RoleModel>(role, "Updated");
            }
            catch (ArgumentException e)
            {
                return new ResponseError(Code.BadRequest, e.Message);
            }
        }

        public virtual async Task<Response> DeleteAsync(Guid id)
        {
            // The role's application is looked up from its id alone; an unknown id gives NotFound
            // before the service is called.
            var applicationId = await FindApplicationIdAsync(id);
            if (applicationId == null)
            {
                return new ResponseError(Code.NotFound, Services.RoleService.ErrorMessage_RoleNotExist);
            }
            // No actor is known here, so the RequestUser carries Guid.Empty; the returned role's
            // Name goes into the delete response.
            var role = await _roleService.DeleteAsync(applicationId.Value, id, RequestUserUtils.CreateRequestUser(applicationId.Value, Guid.Empty));
            return new ResponseDelete(id, role.Name);
        }

        /// <summary>
        /// Deletes the roles of each application in one batch; unknown ids are skipped.
        /// </summary>
        public virtual async Task<Response> DeleteRangeAsync(List<Guid> listId)
        {
            // Only roles that exist are fetched, as id and application pairs, so unknown ids drop
            // out here.
            var roles = await _dbContext.Roles.AsNoTracking().Where(x => listId.Contains(x.Id)).Select(x => new { x.Id, x.ApplicationId }).ToListAsync();
            // Grouping lets the service delete each application's roles in one call: ids A1 and A2
            // in application X and B1 in application Y give two calls.
            foreach (var group in roles.GroupBy(x => x.ApplicationId))
            {
                await _roleService.DeleteAsync(group.Key, group.Select(x => x.Id).ToList(), RequestUserUtils.CreateRequestUser(group.Key, Guid.Empty));
            }
            // The response lists the ids found, not the ids requested, so skipped ids do not
            // appear in it.
            return new ResponseDeleteMulti(roles.Select(x => new ResponseDeleteModel(x.Id)).ToList());
        }

        public virtual async Task<Response> FindAsync(Guid id)
        {
            var applicationId = await FindApplicationIdAsync(id);
            // An id with no role row skips the service call, so it and a null from FindAsync give
            // the same NotFound.
            var role = applicationId == null ? null : await _roleService.FindAsync(applicationId.Value, id);
            if (role == null)
            {
                return new ResponseError(Code.NotFound, Services.RoleService.ErrorMessage_RoleNotExist);
            }
            return new ResponseObject<RoleModel>(role);
        }

        public virtual async Task<Response> GetDetail(Guid id, Guid applicationId)
        {
            // GetRoleDetailAsync is called only after FindAsync returns a role for that
            // application.
            if (await _roleService.FindAsync(applicationId, id) == null)
            {
                return new ResponseError(Code.NotFound, Services.RoleService.ErrorMessage_RoleNotExist);
            }
            return new ResponseObject<RoleDetailModel>(await _roleService.GetRoleDetailAsync(applicationId, id));
        }

        public virtual async Task<Response> GetPageAsync(RoleQueryModel query)
        {
            // A null ApplicationId in the query is passed on as Guid.Empty rather than rejected.
            return new ResponseObject<Pagination<RoleModel>>(await _roleService.GetPageAsync(query.ApplicationId ?? Guid.Empty, query));
        }

        public virtual async Task<Response> GetAllAsync(RoleQueryModel query)
        {
            return new ResponseList<RoleModel>((await _roleService.ListAllAsync(query.ApplicationId ?? Guid.Empty, query)).ToList());
        }

        /// <summary>
        /// Every role of every application.
        /// </summary>
        public virtual async Task<Response> GetAllAsync()
        {
            // Reads the context directly, so the list is not limited to any application.
            return new ResponseList<RoleModel>((await _dbContext.Roles.AsNoTracking().ToListAsync()).AutoMap<IdmRole, RoleModel>());
        }

        public Response GetAll()
        {
            // Synchronous form of the parameterless GetAllAsync, with the same result.
            return new ResponseList<RoleModel>(_dbContext.Roles.AsNoTracking().ToList().AutoMap<IdmRole, RoleModel>());
        }

        private async Task<Guid?> FindApplicationIdAsync(Guid roleId)
        {
            // The cast to Guid? makes FirstOrDefaultAsync return null for an unknown id instead of
            // Guid.Empty.
            return await _dbContext.Roles.AsNoTracking().Where(x => x.Id == roleId).Select(x => (Guid?)x.ApplicationId).FirstOrDefaultAsync();
        }
    }
}
