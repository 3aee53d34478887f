/*
 * Declares how IdmRole records are stored. Every member takes an applicationId, so roles are read,
 * saved, deleted, reordered and uncached per application. Reads cover single ids, codes, id lists,
 * queries, pages, and ancestor or descendant chains. Saves carry an actorId.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models.Models;

namespace GALREVAN.Identity.Business
{
    public interface IRoleRepository
    {
        Task<IdmRole> FindAsync(Guid applicationId, Guid roleId);
        Task<IdmRole> FindByCodeAsync(Guid applicationId, string code);
        Task<IEnumerable<IdmRole>> ListAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        Task<IEnumerable<IdmRole>> ListAllAsync(Guid applicationId);
        Task<IList<IdmRole>> ListAutoAssignmentRolesAsync(Guid applicationId);
        Task<IList<IdmRole>> ListAllAsync(Guid applicationId, RoleQueryModel query);
        Task<Pagination<IdmRole>> GetAllPageAsync(Guid applicationId, RoleQueryModel query);
        /// <summary>
        /// Ancestors are looked up from a child role id and descendents from a parent role id, and
        /// both come back as IList results.
        /// </summary>
        Task<IList<IdmRole>> GetAncestors(Guid applicationId, Guid childRoleId);
        Task<IList<IdmRole>> GetDescendents(Guid applicationId, Guid parentRoleId);
        Task<IdmRole> SaveAsync(Guid applicationId, IdmRole role, Guid actorId);
        Task<IEnumerable<IdmRole>> SaveAsync(Guid applicationId, IEnumerable<IdmRole> roles, Guid actorId);
        /// <summary>
        /// The delete overloads return IdmRole values rather than nothing, giving the caller role
        /// data after the call.
        /// </summary>
        Task<IdmRole> DeleteAsync(Guid applicationId, Guid roleId);
        Task<IEnumerable<IdmRole>> DeleteAsync(Guid applicationId, IEnumerable<Guid> roleIds);
        /// <summary>
        /// ReorderRoles and InvalidCache act on a whole application rather than on single roles.
        /// InvalidCache is synchronous, while every other member returns a Task.
        /// </summary>
        Task ReorderRoles(Guid applicationId);
        void InvalidCache(Guid applicationId);
    }
}
