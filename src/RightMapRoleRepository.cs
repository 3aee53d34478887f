/*
 * Stores and queries the links between roles and rights, with each row scoped to one application,
 * through an Entity Framework Core context. Reads filter by application and by role or right, then
 * return either the matching rows or just the ids on the other side. Both add helpers build link
 * rows and pass them to AddRightMapRoleAsync, which stamps the audit fields and saves.
 * UpdateRightsOfARoleAsync either clears a role or passes the wanted set to
 * UpdateRightMapRoleAsync, which compares it with the stored rows. Every write ends in one
 * SaveChangesAsync on the shared context, so anything else that context already tracks is saved
 * with it.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Business
{
    public class RightMapRoleRepository : IRightMapRoleRepository
    {
        /// <summary>
        /// The context comes from the caller and is used by every method; nothing here disposes it.
        /// </summary>
        private readonly UsersManagementDataContext _dbContext;
        public RightMapRoleRepository(UsersManagementDataContext dbContext)
        {
            _dbContext = dbContext;
        }
        public virtual async Task<IEnumerable<IdmRightMapRole>> GetAllAsync(Guid applicationId)
        {
            // The filter runs in the database and the list is loaded before returning, so
            // enumerating the result later does not query again.
            return await _dbContext.RightMapRole.Where(s=>s.ApplicationId == applicationId).ToListAsync();
        }
        public virtual async Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, Guid roleId)
        {
            var listRightMapRole = await _dbContext.RightMapRole.Where(s => s.RoleId == roleId && s.ApplicationId == applicationId).ToListAsync();
            // Rights come from the loaded list; a pair stored twice gives its right id twice, and
            // an unknown role gives an empty sequence.
            return listRightMapRole.Select(x => x.RightId);
        }
        public virtual async Task<IEnumerable<Guid>> GetRightsByRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds)
        {
            // Contains on the id collection becomes an IN condition in the query; an empty roleIds
            // matches nothing and yields an empty result.
            var listRightMapRole = await _dbContext.RightMapRole.Where(s => roleIds.Contains(s.RoleId) && s.ApplicationId == applicationId).ToListAsync();
            return listRightMapRole.Select(x => x.RightId);
        }
        public virtual async Task<IEnumerable<Guid>> GetRolesByRightsAsync(Guid applicationId, IEnumerable<Guid> rightIds)
        {
            var listRightMapRole = await _dbContext.RightMapRole.Where(x => rightIds.Contains(x.RightId) && x.ApplicationId == applicationId).ToListAsync();
            // One role id is returned per matching row, so a role holding two of the given rights
            // appears twice.
            return listRightMapRole.Select(x => x.RoleId);
        }
        public virtual async Task<IEnumerable<IdmRightMapRole>> AddRoleToRightAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId, Guid actorId)
        {
            // Builds one unsaved row per role id, all pointing at the same right; duplicate role
            // ids produce duplicate rows.
            var rightMapRoles = roleIds.Select(x => new IdmRightMapRole
            {
                ApplicationId = applicationId,
                RoleId = x,
                RightId = rightId
            }).ToList();

            return await AddRightMapRoleAsync(applicationId, rightMapRoles, actorId);
        }
        public virtual async Task<IEnumerable<IdmRightMapRole>> AddRightsToRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, Guid actorId)
        {
            var rightMapRoles = listRightIds.Select(x => new IdmRightMapRole
            {
                ApplicationId = applicationId,
                RoleId = roleId,
                RightId = x
            }).ToList();
            return await AddRightMapRoleAsync(applicationId, rightMapRoles, actorId);
        }
        /// <summary>
        /// Every given row is added as new, whether or not the same pair is already stored;
        /// ApplicationId is overwritten with the parameter.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRightMapRole>> AddRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, Guid actorId)
        {
            foreach (var rightMapRole in rightMapRoles)
            {
                rightMapRole.ApplicationId = applicationId;
                rightMapRole.CreatedByUserId = actorId;
                rightMapRole.LastModifiedByUserId = actorId;
                // DateTime.Now is read twice, so the created and modified times are local clock
                // values that can differ by a few ticks.
                rightMapRole.CreatedOnDate = DateTime.Now;
                rightMapRole.LastModifiedOnDate = DateTime.Now;
                _dbContext.RightMapRole.Add(rightMapRole);
            }
            // Nothing is written until all rows are added; the same objects are returned, now
            // carrying any values the save filled in.
            await _dbContext.SaveChangesAsync();
            return rightMapRoles;
        }
        public virtual async Task<IEnumerable<IdmRightMapRole>> UpdateRightsOfARoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> listRightIds, Guid actorId)
        {

            // Specific case - role has no right => RightIds is an empty array
            if (listRightIds == null || !listRightIds.Any())
            {
                // On this path the result is the removed rows, whereas the normal path below
                // returns only the newly added rows.
                return await RemoveAllRightsFromRoleAsync(applicationId, roleId, actorId);
            }
            var rightMapRoles = listRightIds.Select(x => new IdmRightMapRole
            {
                ApplicationId = applicationId,
                RoleId = roleId,
                RightId = x
            }).ToList();
            // Since every row carries roleId, the update touches only this role's links.
            return await UpdateRightMapRoleAsync(applicationId, rightMapRoles, actorId);
        }

        private async Task<IEnumerable<IdmRightMapRole>> RemoveAllRightsFromRoleAsync(Guid applicationId, Guid roleId, Guid actorId)
        {
            // If the role has no stored link, nothing is loaded or saved and an empty sequence
            // comes back.
            var isExists = await _dbContext.RightMapRole.AnyAsync(x => x.ApplicationId == applicationId && x.RoleId == roleId);
            if (!isExists)
            {
                return Enumerable.Empty<IdmRightMapRole>();
            }

            var allExistingRights = await _dbContext.RightMapRole
                .Where(x => x.ApplicationId == applicationId && x.RoleId == roleId)
                .ToListAsync();
            
            _dbContext.RightMapRole.RemoveRange(allExistingRights);
            await _dbContext.SaveChangesAsync();
            return allExistingRights;
        }

        /// <summary>
        /// Makes the stored rights of each role named in rightMapRoles match exactly the pairs
        /// given; roles not named are left alone. For example, if role R holds rights A and B and
        /// the input pairs are (R,B) and (R,C), the row for A is removed, the row for B stays, and
        /// a row for C is added; only the C row is returned.
        /// </summary>
        public virtual async Task<IEnumerable<IdmRightMapRole>> UpdateRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles, Guid actorId)
        {
            var allRoleIds = rightMapRoles.Select(x => x.RoleId);
            var allExistingRights = await _dbContext.RightMapRole
                .Where(x => x.ApplicationId == applicationId && allRoleIds.Contains(x.RoleId))
                .ToListAsync();
            // Matching is by role and right pair only; other fields of the stored rows are not
            // compared.
            var toRemove = allExistingRights.Where(x => !rightMapRoles.Any(e => e.RoleId == x.RoleId && e.RightId == x.RightId)); 
            _dbContext.RightMapRole.RemoveRange(toRemove);
            
            var existMap = allExistingRights.Where(x => x.ApplicationId == applicationId && rightMapRoles.Any(e => e.RoleId == x.RoleId && e.RightId == x.RightId)); 
            // listToAdd is lazy: it is walked in the loop and again by whoever enumerates the
            // result, and each time it is checked against existMap, which reads the rows loaded
            // before the save.
            var listToAdd = rightMapRoles.Where(x => !existMap.Any(e => e.RoleId == x.RoleId && e.RightId == x.RightId));
            foreach (var rightMapRole in listToAdd)
            {
                rightMapRole.ApplicationId = applicationId;
                rightMapRole.CreatedByUserId = actorId;
                rightMapRole.LastModifiedByUserId = actorId;
                rightMapRole.CreatedOnDate = DateTime.Now;
                rightMapRole.LastModifiedOnDate = DateTime.Now;
                _dbContext.RightMapRole.Add(rightMapRole);
            }
            await _dbContext.SaveChangesAsync();
            return listToAdd;
        }
        public virtual async Task<IdmRightMapRole> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, Guid rightId)
        {
            // Only the first matching row in this application is removed, even if the same role
            // and right pair appears more than once. A pair that is not stored gives null.
            var rightMapRole = await _dbContext.RightMapRole.Where(x => x.ApplicationId == applicationId && x.RoleId == roleId && x.RightId == rightId).FirstOrDefaultAsync();
            if (rightMapRole == null) return null;
            _dbContext.RightMapRole.Remove(rightMapRole);
            await _dbContext.SaveChangesAsync();
            return rightMapRole;
        }
        public virtual async Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, Guid roleId, IEnumerable<Guid> rightIds)
        {
            // Rows are matched in the database; right ids with no stored row are ignored, and
            // SaveChangesAsync still runs when nothing matches.
            var listToRemove = await _dbContext.RightMapRole.Where(x => x.ApplicationId == applicationId && x.RoleId == roleId && rightIds.Contains(x.RightId)).ToListAsync();
            _dbContext.RightMapRole.RemoveRange(listToRemove);
            await _dbContext.SaveChangesAsync();
            return listToRemove;
        }
        public virtual async Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<Guid> roleIds, Guid rightId)
        {
            // Same as the previous overload with the fixed side swapped: one right and many roles.
            var listToRemove = await _dbContext.RightMapRole.Where(x => x.ApplicationId == applicationId && x.RightId == rightId && roleIds.Contains(x.RoleId)).ToListAsync();
            _dbContext.RightMapRole.RemoveRange(listToRemove);
            await _dbContext.SaveChangesAsync();
            return listToRemove;
        }
        public virtual async Task<IEnumerable<IdmRightMapRole>> DeleteRightMapRoleAsync(Guid applicationId, IEnumerable<IdmRightMapRole> rightMapRoles)
        {
            // Loads every row of the application, then keeps in memory those whose role and right
            // pair appears in rightMapRoles; given pairs that are not stored are ignored.
            var listToRemove = (await _dbContext.RightMapRole.Where(x => x.ApplicationId == applicationId).ToListAsync()).Where(x => rightMapRoles.Any(e => e.RightId == x.RightId && e.RoleId == x.RoleId)).ToList();
            _dbContext.RightMapRole.RemoveRange(listToRemove);
            await _dbContext.SaveChangesAsync();
            return listToRemove;
        }
    }
}
