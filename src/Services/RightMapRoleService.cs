/*
 * Applies role-to-right mapping changes for one application by handing them to the mapping
 * repository, and runs after-save hooks for the add operations. AddRightMapRoleAsync and
 * UpdateRightMapRoleAsync first pass the requested mappings through FilterRightMapRole, which
 * drops any whose role or right is not in that application. After each add, the ids of the saved
 * mappings go to every registered saved interceptor in ascending Order. Delete, read and the
 * remaining update methods return the repository's result directly.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Identity.Business.Services
{
    public class RightMapRoleService : IRightMapRoleService
    {
        private readonly IRoleRepository _roleRepository;
        private readonly IRightRepository _rightRepository;
        private readonly IRightMapRoleRepository _rightMapRoleRepository;
        /// <summary>
        /// Injected as collections so any number of hooks can register. When a collection is empty,
        /// the add methods just return the repository result.
        /// </summary>
        private readonly IEnumerable<IRightMapRoleAfterSavedInterceptor> _rightMapRoleAfterSavedInterceptors;
        private readonly IEnumerable<IRightMapRoleAfterDeletedInterceptor> _rightMapRoleAfterDeletedInterceptors;
        public RightMapRoleService(
            IRoleRepository roleRepository,
            IRightRepository rightRepository,
            IRightMapRoleRepository rightMapRoleRepository,
            IEnumerable<IRightMapRoleAfterSavedInterceptor> rightMapRoleAfterSavedInterceptors,
            IEnumerable<IRightMapRoleAfterDeletedInterceptor> rightMapRoleAfterDeletedInterceptors)
        {
            _roleRepository = roleRepository;
            _rightMapRoleRepository = rightMapRoleRepository;
            _rightMapRoleAfterSavedInterceptors = rightMapRoleAfterSavedInterceptors;
            _rightMapRoleAfterDeletedInterceptors = rightMapRoleAfterDeletedInterceptors;
            _rightRepository = rightRepository;
        }

        /// <summary>
        /// The filtered sequence is lazy, so the role and right checks run when the repository
        /// enumerates it. actor must be non-null, because its UserId is read for the repository
        /// call.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRightMapRole>> AddRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, RequestUser actor)
        {
            var filteredRightMapRoles = await FilterRightMapRole(applicationId, rightMapRoles);
            var res = await _rightMapRoleRepository.AddRightMapRoleAsync(applicationId, filteredRightMapRoles, actor.UserId);
            // The message names the operation and the number of saved rows, for example
            // "AddRightMapRole[2]" when two mappings were stored. The ids passed are the mappings'
            // long keys.
            await InterceptAfterRightMapRoleSaved(applicationId, res.Select(x => x.Id), $"AddRightMapRole[{res.Count()}]", actor);
            return res;
        }

        /// <summary>
        /// Unlike AddRightMapRoleAsync, the role and right ids go to the repository unfiltered;
        /// this method makes no check of its own on them.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRightMapRole>> AddRightsToRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, RequestUser actor)
        {
            var res = await _rightMapRoleRepository.AddRightsToRoleAsync(applicationId, roleId, listRightIds, actor.UserId);
            await InterceptAfterRightMapRoleSaved(applicationId, res.Select(x => x.Id), $"AddRightsToRole[{res.Count()}]", actor);
            return res;
        }

        public virtual async Task<IEnumerable<IdmRightMapRole>> AddRoleToRightAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId, RequestUser actor)
        {
            var res = await _rightMapRoleRepository.AddRoleToRightAsync(applicationId, roleIds, rightId, actor.UserId);
            await InterceptAfterRightMapRoleSaved(applicationId, res.Select(x => x.Id), $"AddRoleToRight[{res.Count()}]", actor);
            return res;
        }

        public virtual async Task<IdmRightMapRole> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, Guid rightId)
        {
            return await _rightMapRoleRepository.DeleteRightMapRoleAsync(applicationId, roleId, rightId);
        }

        public virtual async Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> rightIds)
        {
            return await _rightMapRoleRepository.DeleteRightMapRoleAsync(applicationId, roleId, rightIds);
        }

        public virtual async Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId)
        {
            return await _rightMapRoleRepository.DeleteRightMapRoleAsync(applicationId, roleIds, rightId);
        }

        public virtual async Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles)
        {
            return await _rightMapRoleRepository.DeleteRightMapRoleAsync(applicationId, rightMapRoles);
        }

        public virtual async Task<IEnumerable<IdmRightMapRole>> GetAllAsync(Guid applicationId)
        {
            return await _rightMapRoleRepository.GetAllAsync(applicationId);
        }

        public virtual async Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, Guid roleId)
        {
            return await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, roleId);
        }

        public virtual async Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds)
        {
            return await _rightMapRoleRepository.GetRightsByRoleAsync(applicationId, roleIds);
        }

        public virtual async Task<IEnumerable<Guid>> GetRolesByRightsAsync(Guid applicationId, IEnumerable<Guid> rightIds)
        {
            return await _rightMapRoleRepository.GetRolesByRightsAsync(applicationId, rightIds);
        }

        /// <summary>
        /// Uses the same filter as the add path, but the saved result goes straight back to the
        /// caller without calling the interceptors.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRightMapRole>> UpdateRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, RequestUser actor)
        {
            var filteredRightMapRoles = await FilterRightMapRole(applicationId, rightMapRoles);
            return await _rightMapRoleRepository.UpdateRightMapRoleAsync(applicationId, filteredRightMapRoles, actor.UserId);
        }

        public virtual async Task<IEnumerable<IdmRightMapRole>> UpdateRightsOfARoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, RequestUser actor)
        {
            return await _rightMapRoleRepository.UpdateRightsOfARoleAsync(applicationId, roleId, listRightIds, actor.UserId);
        }

        /// <summary>
        /// Loads all roles and all rights of the application and keeps a mapping only if both its
        /// RoleId and RightId are among them. For example, of three mappings where one points to a
        /// right of another application, two are returned. Unknown ids are dropped silently, so the
        /// caller sees fewer rows rather than an error.
        /// </summary>
        private async Task<IEnumerable<IdmRightMapRole>> FilterRightMapRole(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles)
        {
            var allRoles = await _roleRepository.ListAllAsync(applicationId);
            // allRoleIds is a deferred Select, so each Contains in the filter below walks the role
            // list again.
            var allRoleIds = allRoles.Select(x => x.Id);

            var allRights = await _rightRepository.ListAllAsync(applicationId);
            var allRightsIds = allRights.Select(x => x.Id);

            return rightMapRoles.Where(x => allRoleIds.Contains(x.RoleId) && allRightsIds.Contains(x.RightId));
        }

        private async Task InterceptAfterRightMapRoleSaved(Guid applicationId, IEnumerable<long> ids, string message, RequestUser actor)
        {
            // OrderBy is stable, so interceptors with equal Order run in registration order. Each
            // one is awaited before the next starts, and an exception stops the chain while the
            // mappings stay saved.
            var interceptors = _rightMapRoleAfterSavedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, ids, message, actor);
            }
        }

        private async Task InterceptAfterRightMapRoleDeleted(Guid applicationId, IEnumerable<long> ids, string message, RequestUser actor)
        {
            var interceptors = _rightMapRoleAfterDeletedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, ids, message, actor);
            }
        }
    }
}
